/*
 * Code-behind that only loads the XAML for this view.
 */
using System.Windows.Controls;
using ZalvoFen.Wpf.Services;

namespace ZalvoFen.Wpf.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }
}
