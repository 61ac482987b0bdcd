/*
 * Code-behind for a user control whose constructor only loads the XAML layout, with no other
 * logic.
 */
using System.Windows.Controls;
using ZalvoFen.Wpf.ViewModels;

namespace ZalvoFen.Wpf.Views;

public partial class ReturnsExchangeView : UserControl
{
    public ReturnsExchangeView()
    {
        InitializeComponent();
    }
}
