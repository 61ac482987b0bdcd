/*
 * Settings view code-behind that gets its services from App.AppHost. It shows the update service's
 * current version when it loads, runs an update check on request, opens the invoice designer
 * prefilled from the settings view model and the session username, and opens hyperlinks with the
 * shell. If the host or the update service is missing, the version text stays unchanged and the
 * update click does nothing.
 */
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Extensions.DependencyInjection;
using ZalvoFen.Wpf.Services;

namespace ZalvoFen.Wpf.Views;

public partial class SystemSettingsView : UserControl
{
    public SystemSettingsView()
    {
        InitializeComponent();

        // ── OTA: Display Current Version ──────────────────────────
        var updateService = App.AppHost?.Services.GetService<IOtaUpdateService>();
        if (updateService != null)
        {
            CurrentVersionText.Text = updateService.CurrentVersion;
        }
    }

    private async void CheckUpdatesButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var updateService = App.AppHost?.Services.GetService<IOtaUpdateService>();
        if (updateService == null)
            return;

        // Disabling the button prevents overlapping checks, and the finally block re-enables it
        // even if the check throws.
        CheckUpdatesButton.IsEnabled = false;
        try
        {
            // Run in background to prevent UI freezing
            await System.Threading.Tasks.Task.Run(() => updateService.CheckAndPromptAsync(silent: false));
        }
        finally
        {
            CheckUpdatesButton.IsEnabled = true;
        }
    }

    private void OpenInvoiceDesignerButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Each value passed to the designer is null when the DataContext is not a
        // SystemSettingsViewModel or no session is registered.
        var vm = DataContext as ViewModels.SystemSettingsViewModel;
        var userSession = App.AppHost?.Services.GetService<ZalvoFen.Application.Common.Interfaces.IUserSession>();
        string? currentUsername = userSession?.Username;

        var designerWindow = new VisualInvoiceDesignerView(
            vm?.StoreName,
            vm?.InvoiceNote,
            currentUsername,
            vm?.PhoneNumber,
            vm?.StoreAddress,
            vm?.StoreLogoBase64
        );
        // Setting Owner ties the modal designer to this control's window, and ShowDialog blocks
        // until the designer closes.
        designerWindow.Owner = System.Windows.Window.GetWindow(this);
        designerWindow.ShowDialog();
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute lets the OS open the link with its default handler, and launch
            // errors are swallowed, leaving e.Handled false.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri)
            {
                UseShellExecute = true
            });
            e.Handled = true;
        }
        catch (System.Exception)
        {
            // Safe fallback
        }
    }
}
