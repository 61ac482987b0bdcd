/*
 * Drives the login screen by checking licence state and input, then authenticating through
 * MediatR. On success it starts the user session and raises an event asking the view to open
 * either the setup wizard or the main shell. The view subscribes to the three Request events and
 * carries out the window changes; this class never opens those windows itself. The password
 * arrives as the command parameter, a PasswordBox, not as a bound property.
 */
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Security;
using ZalvoFen.Application.Features.Settings;
using ZalvoFen.Wpf.Helpers;
using ZalvoFen.Wpf.Services;
using ZalvoFen.Wpf.Views;
using MediatR;
using Microsoft.Extensions.DependencyInjection;

namespace ZalvoFen.Wpf.ViewModels
{
    public partial class LoginViewModel : ObservableObject
    {
        /// <summary>
        /// Sends both the authentication command and the system settings query.
        /// </summary>
        private readonly IMediator _mediator;
        private readonly IUserSession _userSession;
        private readonly ICurrentUserService _currentUserService;
        private readonly ILicenseService _licenseService;
        /// <summary>
        /// Used only to resolve ActivationWindow when the activation command runs.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// Computed on each read, so the UI only updates when PropertyChanged is raised for it, as
        /// OpenActivation does after the dialog closes.
        /// </summary>
        public Visibility ActivationButtonVisibility => _licenseService.IsActivated() ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// The toolkit generates the public Username, ErrorMessage and IsLoading properties, with
        /// change notification, from these fields.
        /// </summary>
        [ObservableProperty] private string _username = "";
        [ObservableProperty] private string _errorMessage = "";
        [ObservableProperty] private bool _isLoading;

        /// <summary>
        /// Raised last on a successful login, after one of the two launch events, so subscribers
        /// receive the launch request before the close request.
        /// </summary>
        public event Action? RequestClose;
        public event Action? RequestShellLaunch;
        public event Action? RequestSetupWizardLaunch;

        public LoginViewModel(IMediator mediator, IUserSession userSession, ICurrentUserService currentUserService, ILicenseService licenseService, IServiceProvider serviceProvider)
        {
            _mediator = mediator;
            _userSession = userSession;
            _currentUserService = currentUserService;
            _licenseService = licenseService;
            _serviceProvider = serviceProvider;
        }

        [RelayCommand]
        private async Task LoginAsync(object parameter)
        {
            // Any parameter other than a PasswordBox makes the command do nothing, with no error
            // shown.
            if (parameter is not PasswordBox passwordBox) return;
            // Login is blocked unless the product is activated or the trial is still running, and
            // the activation dialog opens at once in that case.
            if (!_licenseService.IsActivated() && !_licenseService.IsTrialActive())
            {
                ErrorMessage = "النسخة غير مفعلة أو انتهت المهلة التجريبية. يرجى تفعيل النظام.";
                OpenActivation();
                return;
            }

            var password = passwordBox.Password;
            // A whitespace-only username or password counts as empty, and this check runs before
            // IsLoading is set.
            if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(password))
            {
                ErrorMessage = "يرجى إدخال اسم المستخدم وكلمة المرور.";
                return;
            }

            IsLoading = true;
            // Cleared so an error from a previous attempt does not stay visible while
            // authenticating.
            ErrorMessage = "";

            try
            {
                var response = await _mediator.Send(new AuthenticateUserCommand(Username, password));

                if (response.IsSuccess)
                {
                    // The session and current-user details are set before the settings query runs
                    // and before any launch event fires.
                    _userSession.StartSession(response.UserId, response.Username, response.Role);

                    // Populate the WPF ICurrentUserService
                    if (_currentUserService is WpfCurrentUserService wpfCurrentUserService)
                    {
                        wpfCurrentUserService.UserId = response.UserId.ToString();
                        wpfCurrentUserService.UserName = response.Username;
                        wpfCurrentUserService.Role = response.Role.ToString();
                    }

                    // Check if Setup is required
                    var settings = await _mediator.Send(new GetSystemSettingsQuery());
                    // A null settings result is treated as setup already done and leads to the
                    // shell.
                    if (settings is not null && !settings.IsSetupComplete)
                    {
                        RequestSetupWizardLaunch?.Invoke();
                    }
                    else
                    {
                        RequestShellLaunch?.Invoke();
                    }
                    
                    RequestClose?.Invoke();
                }
                else
                {
                    // Falls back to a generic message when the response gives no reason.
                    ErrorMessage = response.ErrorMessage ?? "خطأ في تسجيل الدخول.";
                }
            }
            catch (Exception ex)
            {
                // Exceptions from either the authentication command or the settings query end up
                // here as a user-facing message.
                ErrorMessage = UserErrorMessages.From(ex, "Login");
            }
            finally
            {
                // Runs on every path after loading began, including exceptions.
                IsLoading = false;
            }
        }
        // Opens the activation window as a dialog and refreshes the activation button
        [RelayCommand]
        private void OpenActivation()
        {
            // 👇 This pulls the ActivationWindow out of Dependency Injection
            var activationWindow = _serviceProvider.GetRequiredService<ActivationWindow>();
            activationWindow.ShowDialog();
            OnPropertyChanged(nameof(ActivationButtonVisibility));
        }

        // Exits the application
        [RelayCommand]
        private void Exit()
        {
            // 👇 Terminates the process
            Environment.Exit(0);
        }
    }
}
