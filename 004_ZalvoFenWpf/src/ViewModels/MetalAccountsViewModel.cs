/*
 * Lets an administrator create a metal account from form fields bound to observable properties,
 * sending a CreateMetalAccountCommand through MediatR. The create command is gated by the current
 * user's admin flag. It rejects a blank name, derives purity from the karat, sends the command,
 * then clears the name and both balances.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.MetalAccounts.Commands;
using ZalvoFen.Domain.Entities;
using MediatR;
using System.Windows;

namespace ZalvoFen.Wpf.ViewModels;

/// <summary>
/// حسابات المعادن الخام (حسابات الذهب المصنعية) — Administrator فقط
/// تمكّن المسؤول من إنشاء حساب ذهب مصنعية
/// </summary>
public partial class MetalAccountsViewModel : ObservableObject
{
    private readonly IMediator             _mediator;
    private readonly ICurrentUserService   _currentUserService;

    [ObservableProperty] private string  _accountName             = string.Empty;
    [ObservableProperty] private string  _accountType             = "Supplier";
    [ObservableProperty] private decimal _initialCurrencyBalance  = decimal.Zero;
    [ObservableProperty] private decimal _initialGoldWeightBalance = decimal.Zero;
    [ObservableProperty] private int     _karat                   = 21;

    public MetalAccountsViewModel(IMediator mediator, ICurrentUserService currentUserService)
    {
        _mediator           = mediator;
        _currentUserService = currentUserService;
    }

    /// <summary>
    /// Serves as CanExecute for the generated CreateMetalAccountCommand, so non-admins get a
    /// disabled command.
    /// </summary>
    private bool CanExecuteAdmin() => _currentUserService.IsAdmin;
    
    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    private async Task CreateMetalAccountAsync()
    {
        if (string.IsNullOrWhiteSpace(AccountName))
        {
            MessageBox.Show("اسم الحساب مطلوب.", "تنبيه",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Purity is derived from the karat and sent alongside it, so the command receives both
            // values.
            decimal purity = ZalvoFen.Domain.Common.GoldHelper.GetPurity(Karat);

            await _mediator.Send(new CreateMetalAccountCommand(
                AccountName, AccountType, InitialCurrencyBalance, InitialGoldWeightBalance, Karat, purity));

            MessageBox.Show("تم إنشاء حساب الذهب بنجاح.", "نجاح",
                MessageBoxButton.OK, MessageBoxImage.Information);

            // Only the name and balances are reset; AccountType and Karat keep their values for
            // the next entry.
            AccountName = string.Empty;
            InitialCurrencyBalance = decimal.Zero;
            InitialGoldWeightBalance = decimal.Zero;
        }
        catch (Exception)
        {
            // Any exception from computing purity or sending the command ends here, and the user
            // sees only this generic message.
            MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
        }
    }
}
