/*
 * Dialog window that receives its payment view model through the constructor and binds it as
 * DataContext.
 */
using System.Windows;
using ZalvoFen.Wpf.ViewModels;

namespace ZalvoFen.Wpf.Views;

public partial class SupplierPaymentDialog : Window
{
    public SupplierPaymentDialog(SupplierPaymentViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
