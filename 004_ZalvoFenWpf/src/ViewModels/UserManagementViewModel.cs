/*
 * Shows the system's user accounts with security summary counts, and lets an administrator create
 * users, toggle a user's status and reset a password. Every read and write goes through MediatR:
 * queries fill the counts and the bound user list, and each command, once it succeeds, calls
 * LoadDataAsync again so the view shows current data. The three commands are offered only when the
 * current user is an admin, and each checks that again when it runs. Failures are caught and shown
 * in message boxes rather than passed on.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Application.Features.Security;
using MediatR;
using Microsoft.VisualBasic;

namespace ZalvoFen.Wpf.ViewModels;

public partial class UserManagementViewModel : ObservableObject
{
    /// <summary>
    /// Sends every query and command; this view model has no other data access.
    /// </summary>
    private readonly IMediator _mediator;

    /// <summary>
    /// Bound list whose contents are replaced in place, so bindings keep the same collection
    /// instance across reloads.
    /// </summary>
    public ObservableCollection<ZalvoFen.Application.Features.Security.UserDto> SystemUsersList { get; } = new();

    [ObservableProperty]
    private int _totalActiveUsers;

    [ObservableProperty]
    private int _totalAdmins;

    [ObservableProperty]
    private string _newUsername = "";

    [ObservableProperty]
    private string _newPassword = "";

    [ObservableProperty]
    private UserRole _selectedNewRole = UserRole.Cashier;

    [ObservableProperty]
    private ZalvoFen.Application.Features.Security.UserDto? _selectedUser;

    /// <summary>
    /// Its IsAdmin flag both enables the commands and is checked again inside each of them.
    /// </summary>
    private readonly ZalvoFen.Application.Common.Interfaces.ICurrentUserService _currentUserService;

    /// <summary>
    /// Choices offered for SelectedNewRole; the default selection, Cashier, is one of them.
    /// </summary>
    public List<UserRole> RolesList { get; } = new()
    {
        UserRole.Admin,
        UserRole.Cashier,
        UserRole.VaultManager
    };

    public UserManagementViewModel(IMediator mediator, ZalvoFen.Application.Common.Interfaces.ICurrentUserService currentUserService)
    {
        _mediator = mediator;
        _currentUserService = currentUserService;
        // Started without awaiting; LoadDataAsync catches its own exceptions, so none escape this
        // call.
        _ = LoadDataAsync();
    }

    /// <summary>
    /// CanExecute predicate shared by the three generated commands (CreateUserCommand,
    /// ToggleStatusCommand, ResetPasswordCommand).
    /// </summary>
    private bool CanExecuteAdmin() => _currentUserService.IsAdmin;

    private async Task LoadDataAsync()
    {
        try
        {
            // The counts are set before the user list is fetched, so if the second query throws,
            // the counts are already updated while the list keeps its old rows.
            var summary = await _mediator.Send(new GetSecuritySummaryQuery());
            TotalActiveUsers = summary.TotalActiveUsers;
            TotalAdmins = summary.TotalAdmins;

            var users = await _mediator.Send(new GetSystemUsersQuery());
            // Cleared and refilled rather than reassigned, because the property is get-only and
            // the view binds to this instance.
            SystemUsersList.Clear();
            foreach (var u in users)
            {
                SystemUsersList.Add(u);
            }
        }
        catch (Exception)
        {
            MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
        }
    }

    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    private async Task CreateUserAsync()
    {
        // Repeats the CanExecute check, so the method is still guarded if it is called while the
        // command is enabled.
        if (!_currentUserService.IsAdmin)
        {
            MessageBox.Show("غير مصرح لك بإدارة المستخدمين.", "ممنوع", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        try
        {
            // Both fields are required; whitespace-only values count as empty. Nothing else about
            // the password is checked here.
            if (string.IsNullOrWhiteSpace(NewUsername) || string.IsNullOrWhiteSpace(NewPassword))
            {
                MessageBox.Show("يرجى إدخال اسم المستخدم وكلمة المرور.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var command = new RegisterUserCommand(NewUsername, NewPassword, SelectedNewRole);
            var result = await _mediator.Send(command);

            // A false result shows no message and leaves the entered username and password in
            // place.
            if (result)
            {
                MessageBox.Show("تم إنشاء الحساب بنجاح.", "عملية ناجحة", MessageBoxButton.OK, MessageBoxImage.Information);
                NewUsername = "";
                NewPassword = "";
                // Reloading refreshes both the counts and the list, so the new account appears.
                await LoadDataAsync();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ZalvoFen.Wpf.Helpers.UserErrorMessages.From(ex), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    private async Task ToggleStatusAsync()
    {
        if (!_currentUserService.IsAdmin)
        {
            MessageBox.Show("غير مصرح لك بإدارة المستخدمين.", "ممنوع", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Does nothing, without a message, when no user is selected.
        if (SelectedUser == null) return;
        try
        {
            var command = new ToggleUserStatusCommand(SelectedUser.Id);
            var result = await _mediator.Send(command);
            if (result)
            {
                // Reloads only on success; a false result changes nothing on screen.
                await LoadDataAsync();
            }
        }
        catch (Exception)
        {
            MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    private async Task ResetPasswordAsync()
    {
        if (!_currentUserService.IsAdmin)
        {
            MessageBox.Show("غير مصرح لك بإدارة المستخدمين.", "ممنوع", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        if (SelectedUser == null) return;
        
        // InputBox returns an empty string when cancelled, so a cancel is handled by the
        // whitespace check below.
        string newPass = Interaction.InputBox(
            "أدخل كلمة المرور الجديدة (6 أحرف على الأقل):", 
            "إعادة تعيين كلمة المرور", "");

        if (string.IsNullOrWhiteSpace(newPass)) return;
        try
        {
            var command = new ResetUserPasswordCommand(SelectedUser.Id, newPass);
            var result = await _mediator.Send(command);
            // No reload follows, because a password change does not affect the listed data.
            if (result)
            {
                MessageBox.Show("تم تغيير كلمة المرور بنجاح.", "عملية ناجحة", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception)
        {
            MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
