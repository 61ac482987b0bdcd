/*
 * Code-behind for a user control whose constructor only loads its XAML layout.
 */
using System.Windows.Controls;
using ZalvoFen.Wpf.ViewModels;

namespace ZalvoFen.Wpf.Views;

public partial class VaultTransactionsView : UserControl
{
    public VaultTransactionsView()
    {
        InitializeComponent();
    }
}
