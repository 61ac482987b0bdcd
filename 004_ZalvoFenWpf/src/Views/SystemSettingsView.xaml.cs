/*
 * Settings user control that fetches services from the application host each time they are needed:
 * it shows the update service's current version, runs an update check off the UI thread, opens the
 * invoice designer with store details and the session username, and opens hyperlinks in the
 * system's default handler.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Extensions.DependencyInjection;
using ZalvoFen.Wpf.ViewModels;
using ZalvoFen.Wpf.Services;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Wpf.Views;

public partial class SystemSettingsView : UserControl
{
    public SystemSettingsView()
    {
        InitializeComponent();
        // With no host or no registered update service, the version text keeps its XAML value.
        var updateService = App.AppHost?.Services.GetService<IOtaUpdateService>();
        if (updateService != null)
        {
            CurrentVersionText.Text = updateService.CurrentVersion;
        }
    }

    private async void CheckUpdatesButton_Click(object sender, RoutedEventArgs e)
    {
        var updateService = App.AppHost?.Services.GetService<IOtaUpdateService>();
        if (updateService == null)
        {
            return;
        }

        // Disabling the button first prevents overlapping checks, and finally re-enables it even
        // when the check throws.
        CheckUpdatesButton.IsEnabled = false;
        try
        {
            await Task.Run(() => updateService.CheckAndPromptAsync(false, default));
        }
        finally
        {
            CheckUpdatesButton.IsEnabled = true;
        }
    }

    private void OpenInvoiceDesignerButton_Click(object sender, RoutedEventArgs e)
    {
        // When either lookup fails, nulls are passed to the designer in place of the store details
        // or username.
        var vm = DataContext as SystemSettingsViewModel;
        var username = App.AppHost?.Services.GetService<IUserSession>()?.Username;

        // Instantiate with store details
        var designer = new VisualInvoiceDesignerView(vm?.StoreName, vm?.InvoiceNote, username, vm?.PhoneNumber, vm?.StoreAddress, vm?.StoreLogoBase64);
        designer.Owner = Window.GetWindow(this);
        designer.ShowDialog();
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute lets the operating system open the URL with its default handler, and
            // Handled is set only when that launch succeeds.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
        catch (Exception)
        {
            // Silent fail on open
        }
    }
}
