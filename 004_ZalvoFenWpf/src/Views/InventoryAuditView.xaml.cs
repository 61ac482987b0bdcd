/*
 * Hosts the inventory audit screen and forwards its buttons to InventoryAuditViewModel.
 * ShowAuditDialog builds a standalone window, takes the view model from the navigation service,
 * sets it as DataContext before showing, and hooks a close confirmation. Once the view has loaded,
 * it initializes that view model. The review handlers wait for the audit work to finish, then
 * scroll to the review panel if it became visible.
 */
using System.Windows;
using System.Windows.Controls;
using ZalvoFen.Wpf.Services;
using ZalvoFen.Wpf.ViewModels;

namespace ZalvoFen.Wpf.Views;

public partial class InventoryAuditView : UserControl
{
    public InventoryAuditView()
    {
        InitializeComponent();
        // Loaded runs only after DataContext is set, so the view model exists by then. WPF can
        // raise Loaded again if the view is re-added, which runs InitializeAsync again. The
        // barcode box gets focus only after initialization completes.
        Loaded += async (_, _) =>
        {
            if (DataContext is InventoryAuditViewModel vm)
            {
                await vm.InitializeAsync();
                BarcodeTextBox.Focus();
            }
        };
    }

    public static void AttachWindowCloseConfirmation(
        Window window,
        InventoryAuditViewModel viewModel)
    {
        window.Closing += (_, e) =>
        {
            // The view model decides whether closing is allowed; false keeps the window open.
            if (!viewModel.ConfirmClose()) e.Cancel = true;
        };
    }

    /// <summary>
    /// Opens the full inventory audit view in a standalone window.
    /// </summary>
    public static void ShowAuditDialog(INavigationService navigation)
    {
        var view = new InventoryAuditView();
        var window = new Window
        {
            Title = "الجرد الشامل للمخزون",
            Content = view,
            Width = 1000, Height = 700,
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };
        // The window is passed in so the view model is created for this window.
        var vm = navigation.CreateForWindow<InventoryAuditViewModel>(window);
        view.DataContext = vm;
        AttachWindowCloseConfirmation(window, vm);
        window.ShowDialog();
    }

    private async void ResumeAudit_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is InventoryAuditViewModel vm)
            await vm.ResumeSelectedAuditAsync();
    }

    private async void ReviewAndFinish_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not InventoryAuditViewModel vm) return;

        // The handler waits for the command's current run, if any, so IsReviewStageVisible
        // reflects its result before scrolling.
        var executionTask = vm.ReviewAndFinishAuditCommand.ExecutionTask;
        if (executionTask != null)
            await executionTask;
        if (vm.IsReviewStageVisible)
            AuditReviewPanel.BringIntoView();
    }

    private async void ReviewHistoricalAudit_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not InventoryAuditViewModel vm) return;

        await vm.ReviewHistoricalAuditAsync();
        if (vm.IsReviewStageVisible)
            AuditReviewPanel.BringIntoView();
    }

    private void LeaveAudit_Click(object sender, RoutedEventArgs e)
    {
        // Closing through the window raises Closing, so an attached confirmation still applies.
        Window.GetWindow(this)?.Close();
    }

    private async void CancelInvalidAudit_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not InventoryAuditViewModel vm || !vm.CanCancelInvalidAudit)
            return;

        // The default button is No; the audit is cancelled only on an explicit Yes.
        if (MessageBox.Show(
                Window.GetWindow(this),
                "سنعيد التحقق من سبب تعذر استكمال الجرد. إذا تأكد السبب، تُغلق الجلسة ويُحفظ سجلها دون تغيير المخزون أو القيود. هل تريد المتابعة؟",
                "إغلاق الجرد دون اعتماد",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) == MessageBoxResult.Yes)
        {
            await vm.CancelInvalidAuditAsync();
        }
    }
}
