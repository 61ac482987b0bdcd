/*
 * Dashboard user control that turns a click on a number text block into the view model's
 * drill-down command, passing the block's string Tag as the category.
 */
using System.Windows.Controls;
using System.Windows.Input;
using ZalvoFen.Wpf.ViewModels;

namespace ZalvoFen.Wpf.Views;

/// <summary>
/// View for the Summary of Assets dashboard report.
/// </summary>
public partial class SummaryOfAssetsView : UserControl
{
    public SummaryOfAssetsView()
    {
        InitializeComponent();
    }

    private void Number_Click(object sender, MouseButtonEventArgs e)
    {
        // A click is ignored when the sender is not a TextBlock, its Tag is not a string, or
        // DataContext is not a SummaryOfAssetsViewModel.
        if (sender is TextBlock textBlock && textBlock.Tag is string categoryTag)
        {
            if (DataContext is SummaryOfAssetsViewModel viewModel)
            {
                viewModel.ShowDrillDownCommand.Execute(categoryTag);
            }
        }
    }
}
