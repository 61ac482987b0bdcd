/*
 * Asks the user to confirm a required upgrade of the named database before the program continues,
 * then awaits the caller-supplied upgrade delegate. A single _isUpdating flag blocks repeat clicks
 * and window closing while the delegate runs. On success, the applied migration count and backup
 * path are logged before the dialog returns DialogResult true. A blocked result or an exception
 * keeps the window open.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Wpf.Views.Windows;

internal sealed class StartupDatabaseUpgradeWindow : Window
{
    /// <summary>
    /// Set for the duration of the awaited upgrade and read by OnClosing.
    /// </summary>
    private bool _isUpdating;

    public StartupDatabaseUpgradeWindow(string databaseName, Func<Task<UpgradeExecutionResult>> upgrade)
    {
        Title = "تحديث قاعدة البيانات"; Width = 535; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterScreen; ResizeMode = ResizeMode.NoResize; FlowDirection = FlowDirection.RightToLeft;
        var root = new StackPanel { Margin = new Thickness(24) };
        root.Children.Add(new TextBlock { Text = $"تحتاج قاعدة «{databaseName}» إلى تحديث قبل فتح البرنامج.", FontSize = 19, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        var status = new TextBlock { Text = "أغلق DravoVex وأدوات SQL على الأجهزة الأخرى. سيأخذ البرنامج نسخة احتياطية ويتحقق منها، ثم يطبق التحديث ويفتح شاشة الدخول.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,12,0,14) };
        AutomationProperties.SetAutomationId(status, "DatabaseUpgradeStatus");
        root.Children.Add(status);
        var progress = new ProgressBar { IsIndeterminate = true, Height = 6, Visibility = Visibility.Collapsed }; root.Children.Add(progress);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0,16,0,0) };
        var confirm = new Button { Content = "تحديث قاعدة البيانات", MinHeight = 38, Padding = new Thickness(12,4,12,4) };
        var close = new Button { Content = "إغلاق", MinHeight = 38, Padding = new Thickness(12,4,12,4), Margin = new Thickness(10,0,0,0) };
        AutomationProperties.SetAutomationId(confirm, "ConfirmDatabaseUpgrade"); AutomationProperties.SetAutomationId(close, "CloseDatabaseUpgrade");
        close.Click += (_, _) => Close();
        confirm.Click += async (_, _) =>
        {
            if (_isUpdating) return;
            // Disabling both buttons before the await keeps the user from starting a second
            // upgrade or leaving partway through.
            _isUpdating = true; confirm.IsEnabled = close.IsEnabled = false; progress.Visibility = Visibility.Visible;
            status.Text = "جارٍ أخذ النسخة الاحتياطية والتحقق منها وتطبيق التحديث. اترك البرنامج مفتوحاً.";
            try
            {
                // Any exception from the delegate lands in the catch below, which shows a fixed
                // message to the user and writes ex.Message only to the startup log.
                var result = await upgrade();
                // The flag is cleared before DialogResult, because assigning DialogResult closes
                // the window and OnClosing would cancel that close while the flag is set.
                if (result.Success) { Helpers.ApplicationDataPaths.AppendLog("startup_log.txt", $"[DATABASE UPGRADE COMPLETE] Migrations={result.MigrationsAppliedCount}; Backup={result.BackupFilePath}\n"); _isUpdating = false; DialogResult = true; }
                else { status.Text = result.Message; Helpers.ApplicationDataPaths.AppendLog("startup_log.txt", $"[DATABASE UPGRADE BLOCKED] {result.Message}\n"); }
            }
            catch (Exception ex) { status.Text = "تعذر إكمال فحص قاعدة البيانات أو تحديثها. أغلق البرنامج واطلب من المسؤول مراجعة حالة التحديث."; Helpers.ApplicationDataPaths.AppendLog("startup_log.txt", $"[DATABASE UPGRADE ERROR] {ex.Message}\n"); }
            finally { _isUpdating = false; progress.Visibility = Visibility.Collapsed; close.IsEnabled = true; }
        };
        actions.Children.Add(confirm); actions.Children.Add(close); root.Children.Add(actions);
        Content = root;
    }
    /// <summary>
    /// While the upgrade runs, every close request is cancelled, so the window stays open until the
    /// delegate finishes.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e) { if (_isUpdating) e.Cancel = true; base.OnClosing(e); }
}
