using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalvoFen.Wpf.ViewModels;

namespace ZalvoFen.Wpf.Views;

/// <summary>UI-only: forward DataGrid selection changes to the view model.</summary>
public partial class InventoryCommandCenterView : UserControl
{
    // Stores the text of the right-clicked cell so the context menu item can copy it.
    private string _lastRightClickedCellText = string.Empty;

    public InventoryCommandCenterView()
    {
        InitializeComponent();
    }

    private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection is forwarded only while the view model is in merge mode; all other selection
        // changes are ignored here.
        if (sender is DataGrid grid &&
            grid.DataContext is InventoryCommandCenterViewModel vm &&
            vm.IsMergeMode)
        {
            vm.SetMergeSelection(grid.SelectedItems);
        }
    }

    /// <summary>
    /// Before the context menu opens, capture the plain text of the right-clicked cell
    /// so that the "Copy Cell/Value" menu item can put it on the clipboard.
    /// </summary>
    private void DataGridCell_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Cells whose content is not a TextBlock leave the previously captured text unchanged.
        if (sender is DataGridCell cell && cell.Content is TextBlock tb)
        {
            _lastRightClickedCellText = tb.Text;
        }
    }

    private void MenuItem_CopyCell_Click(object sender, RoutedEventArgs e)
    {
        // Empty text is skipped, so the clipboard keeps what it already held.
        if (!string.IsNullOrEmpty(_lastRightClickedCellText))
            Clipboard.SetText(_lastRightClickedCellText);
    }
}
