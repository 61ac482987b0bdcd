using System;
using System.Threading.Tasks;
using System.Windows;
using ZalvoFen.Wpf.Services;
using ZalvoFen.Wpf.Views.Windows;
using Microsoft.Extensions.DependencyInjection;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Wpf.ViewModels;

namespace ZalvoFen.Wpf.Views;

/// <summary>
/// Login window. Shows the main shell (see <see cref="LaunchMainShell"/>) when the view model raises
/// <see cref="LoginViewModel.RequestShellLaunch"/>.
/// </summary>
public partial class LoginWindow : Window
{
    private readonly LoginViewModel _viewModel;
    private readonly INavigationService _navigationService;

    public LoginWindow(LoginViewModel viewModel, INavigationService navigationService)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _navigationService = navigationService;
        DataContext = _viewModel;

        // Closing and launching the shell or the setup wizard are driven by view model events; the
        // window only reacts to them.
        _viewModel.RequestClose += () => Close();
        _viewModel.RequestShellLaunch += LaunchMainShell;
        _viewModel.RequestSetupWizardLaunch += LaunchSetupWizard;

        // DragMove needs the left button held down, which this event guarantees.
        MouseLeftButtonDown += (_, _) => DragMove();
    }

    /// <summary>
    /// Opens the main shell (fresh instance via INavigationService.CreateWindow)
    /// and starts the on-launch backup.
    /// </summary>
    private void LaunchMainShell()
    {
        var mainShell = _navigationService.CreateWindow<MainShellWindow>();
        mainShell.Show();

        // The backup starts after Show, so it never delays the shell appearing.
        StartupBackup();
    }

    /// <summary>
    /// On-launch safety snapshot. Runs once, fire-and-forget, after the shell is
    /// shown, so a slow disk never delays the UI. A failed backup must never block
    /// startup, so every error is swallowed.
    /// </summary>
    private static bool _startupBackupStarted;

    private static void StartupBackup()
    {
        // The static flag limits the backup to once per process, even if the shell is launched
        // again. Without a host there are no services to resolve.
        if (_startupBackupStarted || App.AppHost == null)
            return;

        // The flag is set before Task.Run, so a second call while the backup runs starts no other
        // backup.
        _startupBackupStarted = true;
        var host = App.AppHost;
        _ = Task.Run(async () =>
        {
            try
            {
                // The backup gets its own scope, so scoped services are disposed when it ends.
                using var scope = host.Services.CreateScope();
                var backups = scope.ServiceProvider.GetService<IAutoBackupService>();
                // If no backup service is registered, the backup is skipped rather than failing.
                if (backups != null)
                    await backups.BackupNowAsync("تشغيل");
            }
            catch
            {
                // Startup backup is best-effort — never block the app.
            }
        });
    }

    /// <summary>
    /// Opens the First-Run Setup Wizard.
    /// </summary>
    private void LaunchSetupWizard()
    {
        var wizard = _navigationService.CreateWindow<SetupWizardWindow>();
        wizard.Show();
    }
}
