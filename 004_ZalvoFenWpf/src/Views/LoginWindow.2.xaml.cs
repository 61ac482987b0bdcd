using System.Windows;
using System.Windows.Input;
using ZalvoFen.Wpf.ViewModels;
using ZalvoFen.Wpf.Services;

namespace ZalvoFen.Wpf.Views;

public partial class LoginWindow : Window
{
    private readonly LoginViewModel _viewModel;
    private readonly INavigationService _navigationService;

    public LoginWindow(LoginViewModel viewModel, INavigationService navigationService)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _navigationService = navigationService;
        // The view model must be assigned as DataContext before the bindings in the XAML can
        // resolve against it.
        DataContext = _viewModel;

        // Subscribe to ViewModel's request signals (purely for windowing management, 
        // which is UI orchestration and completely allowed in MVVM code-behinds).
        _viewModel.RequestClose += () =>
        {
            Close();
        };

        // Shell and wizard launches open a new window but do not close this one; closing happens
        // only through RequestClose.
        _viewModel.RequestShellLaunch += LaunchMainShell;
        _viewModel.RequestSetupWizardLaunch += LaunchSetupWizard;

        // Mouse drag to move the window
        MouseLeftButtonDown += (s, e) => DragMove();
    }

    private void LaunchMainShell()
    {
        // Windows are created through the navigation service rather than with new, so their
        // dependencies come from that service.
        var shellWindow = _navigationService.CreateWindow<MainShellWindow>();
        shellWindow.Show();
    }

    private void LaunchSetupWizard()
    {
        var wizardWindow = _navigationService.CreateWindow<Views.Windows.SetupWizardWindow>();
        wizardWindow.Show();
    }
}
