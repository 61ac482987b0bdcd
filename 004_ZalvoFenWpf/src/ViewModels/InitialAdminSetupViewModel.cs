/*
 * Creates the first administrator account. SetupAsync takes the password from the PasswordBox
 * passed as the command parameter and checks that every field is filled and the password has at
 * least six characters. It then sends an InitialSetupCommand through the mediator and reports the
 * outcome in a colored status message.
 */
using System.Windows.Controls;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoFen.Application.Features.Auth;
using MediatR;
using ZalvoFen.Wpf.Helpers;

namespace ZalvoFen.Wpf.ViewModels;

public partial class InitialAdminSetupViewModel : ObservableObject
{
    private readonly MainShellViewModel _shellViewModel;
    private readonly IMediator _mediator;

    [ObservableProperty] private string _fullName = string.Empty;
    [ObservableProperty] private string _username = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;
    /// <summary>
    /// Red by default; it is set green on success and back to red when an exception is caught.
    /// </summary>
    [ObservableProperty] private Brush _statusColor = Brushes.Red;

    public InitialAdminSetupViewModel(MainShellViewModel shellViewModel, IMediator mediator)
    {
        _shellViewModel = shellViewModel;
        _mediator = mediator;
    }

    [RelayCommand]
    private async Task SetupAsync(object parameter)
    {
        if (parameter is not PasswordBox passwordBox || 
            string.IsNullOrWhiteSpace(FullName) || string.IsNullOrWhiteSpace(Username))
        {
            StatusMessage = "يرجى ملء جميع الحقول";
            return;
        }

        if (passwordBox.Password.Length < 6)
        {
            StatusMessage = "يجب أن تكون كلمة المرور 6 أحرف على الأقل";
            return;
        }

        try
        {
            var success = await _mediator.Send(new InitialSetupCommand(FullName, Username, passwordBox.Password));
            if (success)
            {
                StatusColor = Brushes.LightGreen;
                StatusMessage = "تم إنشاء الحساب بنجاح! جاري التوجيه...";
                
                // The two-second pause keeps the success message visible before the shell's
                // emergency lock command runs; a false result changes no status.
                await Task.Delay(2000);
                _shellViewModel.EmergencyLockCommand.Execute(null);
            }
        }
        catch (Exception ex)
        {
            StatusColor = Brushes.Red;
            // The exception is turned into a user-facing message with a context tag instead of
            // being shown raw.
            StatusMessage = UserErrorMessages.From(ex, "InitialAdminSetup");
        }
    }
}
