/*
 * Copies the tree view's selected node into the view model's SelectedAccount, because
 * TreeView.SelectedItem is read-only and cannot be bound back two-way.
 */
using System.Windows;
using System.Windows.Controls;
using ZalvoFen.Wpf.ViewModels;
using ZalvoFen.Application.Features.Accounting.Queries;

namespace ZalvoFen.Wpf.Views
{
    public partial class ChartOfAccountsView : UserControl
    {
        public ChartOfAccountsView()
        {
            InitializeComponent();
        }

        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (DataContext is ChartOfAccountsViewModel vm)
            {
                // Anything that is not a ChartOfAccountDto, or an empty selection, sets
                // SelectedAccount to null.
                vm.SelectedAccount = e.NewValue as ChartOfAccountDto;
            }
        }
    }
}
