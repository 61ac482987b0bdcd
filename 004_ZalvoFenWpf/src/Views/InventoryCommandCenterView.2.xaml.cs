/*
 * Code-behind for an inventory grid. While the view model is in merge mode, each selection change
 * passes the grid's selected rows to it. Separately, it copies the text of the last right-clicked
 * cell to the clipboard when asked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalvoFen.Wpf.ViewModels;

namespace ZalvoFen.Wpf.Views;

public partial class InventoryCommandCenterView : UserControl
{
    private string _lastRightClickedCellText = string.Empty;

    public InventoryCommandCenterView()
    {
        InitializeComponent();
    }

    private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is DataGrid grid && grid.DataContext is InventoryCommandCenterViewModel viewModel)
        {
            if (viewModel.IsMergeMode)
            {
                viewModel.SetMergeSelection(grid.SelectedItems);
            }
        }
    }

    private void DataGridCell_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGridCell cell)
        {
            // Cells whose content isn't a TextBlock leave the previously stored text unchanged.
            if (cell.Content is TextBlock textBlock)
            {
                _lastRightClickedCellText = textBlock.Text;
            }
        }
    }

    private void MenuItem_CopyCell_Click(object sender, RoutedEventArgs e)
    {
        // Empty text, including before any right-click, copies nothing.
        if (!string.IsNullOrEmpty(_lastRightClickedCellText))
        {
            Clipboard.SetText(_lastRightClickedCellText);
        }
    }
}
