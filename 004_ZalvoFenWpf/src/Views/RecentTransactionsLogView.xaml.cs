/*
 * Code-behind for a user control whose constructor only loads its XAML layout.
 */
using System.Windows.Controls;

namespace ZalvoFen.Wpf.Views;

public partial class RecentTransactionsLogView : UserControl
{
    public RecentTransactionsLogView()
    {
        InitializeComponent();
    }
}
