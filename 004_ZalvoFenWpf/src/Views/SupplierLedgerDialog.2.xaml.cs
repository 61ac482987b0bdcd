/*
 * Dialog that receives its supplier ledger view model through the constructor and binds it as
 * DataContext.
 */
using System.Windows;
using ZalvoFen.Wpf.ViewModels;

namespace ZalvoFen.Wpf.Views;

public partial class SupplierLedgerDialog : Window
{
    public SupplierLedgerDialog(SupplierLedgerViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
