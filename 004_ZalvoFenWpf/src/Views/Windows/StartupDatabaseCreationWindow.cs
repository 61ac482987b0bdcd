/*
 * Shows a modal prompt for a named database that is missing, and runs the caller-supplied creation
 * delegate when the user confirms. The whole layout is built in code, and the only state is
 * _isCreating, which the click handler sets while the delegate is awaited and OnClosing reads to
 * refuse closing during that time. A successful result is logged and ends the dialog with
 * DialogResult true. A blocked result or an exception leaves the window open with the reason in
 * the status text.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Wpf.Views.Windows;

public sealed class StartupDatabaseCreationWindow : Window
{
    /// <summary>
    /// True only while the creation delegate is being awaited; it guards against a second click and
    /// against closing the window mid-creation.
    /// </summary>
    private bool _isCreating;

    /// <summary>
    /// createDatabase is invoked once per confirm click, and its Success, Message and
    /// MigrationsAppliedCount decide what is shown and logged.
    /// </summary>
    public StartupDatabaseCreationWindow(string databaseName, Func<Task<UpgradeExecutionResult>> createDatabase)
    {
        Title = "إنشاء قاعدة بيانات جديدة";
        Width = 540; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterScreen; ResizeMode = ResizeMode.NoResize; FlowDirection = FlowDirection.RightToLeft;
        var root = new StackPanel { Margin = new Thickness(24) };
        root.Children.Add(new TextBlock { Text = $"قاعدة البيانات «{databaseName}» غير موجودة على الخادم.", FontSize = 19, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        var status = new TextBlock { Text = "هل ترغب في إنشاء قاعدة بيانات جديدة فارغة وتطبيق كافة التحديثات اللازمة لتهيئتها للاستخدام لأول مرة؟ سيقوم البرنامج بإنشاء القاعدة وجداولها وتجهيز معالج الإعداد.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,12,0,14) };
        // Automation IDs give UI automation stable handles for the status text, the progress bar
        // and both buttons.
        AutomationProperties.SetAutomationId(status, "DatabaseCreationStatus");
        root.Children.Add(status);
        var progress = new ProgressBar { IsIndeterminate = true, Height = 6, Visibility = Visibility.Collapsed };
        AutomationProperties.SetAutomationId(progress, "DatabaseCreationProgressBar");
        root.Children.Add(progress);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0,16,0,0) };
        var confirm = new Button { Content = "إنشاء قاعدة بيانات جديدة", MinHeight = 38, Padding = new Thickness(14,4,14,4), FontWeight = FontWeights.SemiBold };
        var close = new Button { Content = "إغلاق", MinHeight = 38, Padding = new Thickness(14,4,14,4), Margin = new Thickness(10,0,0,0) };
        AutomationProperties.SetAutomationId(confirm, "ConfirmCreateDatabase");
        AutomationProperties.SetAutomationId(close, "CloseCreateDatabase");
        close.Click += (_, _) => Close();
        confirm.Click += async (_, _) =>
        {
            if (_isCreating) return;
            // Both buttons are disabled before the await, so nothing else can be triggered while
            // the delegate runs.
            _isCreating = true; confirm.IsEnabled = close.IsEnabled = false; progress.Visibility = Visibility.Visible;
            status.Text = "جارٍ إنشاء قاعدة البيانات وتطبيق التحديثات المعتمدة وتهيئة الحسابات. اترك البرنامج مفتوحاً...";
            try
            {
                var result = await createDatabase();
                // _isCreating is cleared before DialogResult is set, because assigning
                // DialogResult closes the window and OnClosing would otherwise cancel that close.
                if (result.Success) { Helpers.ApplicationDataPaths.AppendLog("startup_log.txt", $"[DATABASE CREATION COMPLETE] Database={databaseName}; Migrations={result.MigrationsAppliedCount}\n"); _isCreating = false; DialogResult = true; }
                else { status.Text = result.Message; Helpers.ApplicationDataPaths.AppendLog("startup_log.txt", $"[DATABASE CREATION BLOCKED] {result.Message}\n"); }
            }
            catch (Exception ex) { status.Text = "تعذر إكمال إنشاء وتجهيز قاعدة البيانات: " + ex.Message; Helpers.ApplicationDataPaths.AppendLog("startup_log.txt", $"[DATABASE CREATION ERROR] {ex.Message}\n"); }
            finally { _isCreating = false; progress.Visibility = Visibility.Collapsed; close.IsEnabled = true; }
        };
        actions.Children.Add(confirm); actions.Children.Add(close); root.Children.Add(actions);
        Content = root;
    }

    /// <summary>
    /// Cancelling here blocks every close path, including the title bar, while creation is in
    /// progress.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e) { if (_isCreating) e.Cancel = true; base.OnClosing(e); }
}
