using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalvoFen.Application.Features.Settings;
using ZalvoFen.Wpf.Services;
using ZalvoFen.Wpf.ViewModels;

namespace ZalvoFen.Wpf.Views.Windows;

/// <summary>
/// النافذة الرسمية لمعالج الإعداد والإنشاء الأول (Founder System Initialization)
/// مجهزة بآليات السحب (DragMove)، ربط PasswordBox آمن، وتشغيل الحوار الأصولي عقب النجاح.
/// </summary>
public partial class SetupWizardWindow : Window
{
    private readonly SetupWizardViewModel _viewModel;
    private readonly INavigationService _navigationService;

    public SetupWizardWindow(SetupWizardViewModel viewModel, INavigationService navigationService)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _navigationService = navigationService;
        DataContext = _viewModel;

        // ربط أحداث التنقل لإعادة العمل الصارم
        _viewModel.RequestClose += () => Close();
        _viewModel.RequestShellLaunch += LaunchMainShell;
        _viewModel.RequestAppShutdown += () => global::System.Windows.Application.Current.Shutdown();

        // Closing the wizard before IsSetupCompleted is true ends the whole application.
        // Completion must therefore be recorded before RequestClose is raised, or the login window
        // opened by the shell launch is lost with it.
        this.Closed += (s, e) =>
        {
            if (!_viewModel.IsSetupCompleted)
            {
                global::System.Windows.Application.Current.Shutdown();
            }
        };

        // حل أزمة مزامنة الرمز الأمني السري بأمان متكامل في طبقة الـ View بدون اختراق صارم في طبقة الـ DTO
        AdminPasswordBox.PasswordChanged += (s, e) =>
        {
            // PasswordBox.Password cannot be data-bound, so each change is copied into the view
            // model by hand.
            _viewModel.AdminPassword = AdminPasswordBox.Password;
        };

        this.MouseLeftButtonDown += (s, e) =>
        {
            // DragMove throws unless the left button is down, hence this check before calling it.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        };
    }

    /// <summary>
    /// تشغيل وإظهار واجهة الدخول الرئيسية العملياتية الممتدة العمودي لها والناتجة عن المعالج البرمجي
    /// </summary>
    private void LaunchMainShell()
    {
        // Opened over the shell (first run), the wizard hands back to the shell, which is signed in.
        if (Owner is MainShellWindow) return;
        LoginWindow loginWin = _navigationService.CreateWindow<LoginWindow>();
        loginWin.Show();
    }
}
