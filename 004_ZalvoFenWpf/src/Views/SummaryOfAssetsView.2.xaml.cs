/*
 * Forwards clicks on number text blocks to the view model's drill-down command, passing each
 * block's string Tag as the parameter.
 */
using System.Windows.Controls;
using System.Windows.Input;
using ZalvoFen.Wpf.ViewModels;

namespace ZalvoFen.Wpf.Views;

public partial class SummaryOfAssetsView : UserControl
{
    public SummaryOfAssetsView()
    {
        InitializeComponent();
    }

    private void Number_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicks from non-TextBlocks or blocks without a string Tag are ignored.
        if (sender is TextBlock textBlock && textBlock.Tag is string tag)
        {
            if (this.DataContext is SummaryOfAssetsViewModel vm)
            {
                vm.ShowDrillDownCommand.Execute(tag);
            }
        }
    }
}
