/*
 * Code-behind that only loads the XAML for this view, with no logic.
 */
using System.Windows.Controls;
using ZalvoFen.Wpf.ViewModels;

namespace ZalvoFen.Wpf.Views;

public partial class InitialAdminSetupView : UserControl
{
    public InitialAdminSetupView()
    {
        InitializeComponent();
    }
}
