/*
 * Lets an admin record manual deposits into and withdrawals from named vault accounts, and shows
 * the current IQD, USD and gold totals with today's deposit and withdrawal journal entries. The
 * constructor starts LoadCurrentBalanceAsync, which fetches the totals and then today's log. Every
 * successful deposit, withdrawal or reversal runs that same load again. Each action checks things
 * in a fixed order: the admin role, then the register session, then its inputs, and only then
 * sends a MediatR request. After a successful deposit or withdrawal it sends a Telegram
 * notification, shows a message box and clears the amount and description fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Accounting.Queries;
using ZalvoFen.Application.Features.Reports;
using ZalvoFen.Application.Features.Vault;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Wpf.Services;
using MediatR;

namespace ZalvoFen.Wpf.ViewModels
{
    public partial class VaultManagementViewModel : ObservableObject
    {
        private readonly IMediator _mediator;
        private readonly IRegisterSessionService _registerSession;
        private readonly ITelegramBotService _telegramBotService;
        private readonly ICurrentUserService _currentUserService;
        private readonly IUserSession _userSession;
        /// <summary>
        /// The selected entry is passed unchanged as the account argument of
        /// ProcessManualVaultTransactionCommand. The defaults of SelectedVaultAccount and
        /// SelectedVaultAccountWithdrawal are this list's first entry.
        /// </summary>
        public List<string> VaultAccounts { get; } = new() { "الخزنة الرئيسية", "درج الكاشير", "الحساب البنكي", "كي كارد", "حساب بنكي إضافي 2", "حساب بنكي إضافي 3" };
        public List<string> DepositCategories { get; } = new() { "إيداع رأس مال", "أخرى" };
        public List<string> WithdrawalCategories { get; } = new() { "سحوبات شخصية" };

        /// <summary>
        /// Only the exact string "USD" is treated as dollars; any other value takes the IQD
        /// branches in the description and the balance check.
        /// </summary>
        [ObservableProperty] private string _depositCurrency = "IQD";
        [ObservableProperty] private string _depositDescription = "";
        [ObservableProperty] private string _selectedDepositCategory = "إيداع رأس مال";
        
        [ObservableProperty] private string _withdrawalCurrency = "IQD";
        [ObservableProperty] private string _withdrawalDescription = "";
        [ObservableProperty] private string _selectedWithdrawalCategory = "سحوبات شخصية";

        [ObservableProperty] private string _selectedVaultAccount = "الخزنة الرئيسية";
        [ObservableProperty] private string _selectedVaultAccountWithdrawal = "الخزنة الرئيسية";
        public VaultManagementViewModel(
            IMediator mediator,
            IRegisterSessionService registerSession,
            ITelegramBotService telegramBotService,
            ICurrentUserService currentUserService,
            IUserSession userSession,
            ITransactionReversalService reversalService)
        {
            _mediator = mediator;
            _registerSession = registerSession;
            _telegramBotService = telegramBotService;
            _currentUserService = currentUserService;
            _userSession = userSession;
            _reversalService = reversalService;
            // The load is started without being awaited, so the constructor returns before the
            // totals and the log are filled in.
            LoadCurrentBalanceAsync();
        }
        private async Task LoadCurrentBalanceAsync()
        {
            try
            {
                var balances = await _mediator.Send(new GetCurrentVaultBalancesQuery());
                TotalIQD = balances.TotalIQD;
                TotalUSD = balances.TotalUSD;
                TotalGold = balances.TotalGold;
            }
            catch (Exception)
            {
                // On failure the totals keep their earlier values, yet the log below is still
                // reloaded.
                System.Windows.MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
            }
            // The log is reloaded after every balance load, so one call refreshes both parts of
            // the view.
            await LoadTodayLogAsync();
        }
        private readonly ITransactionReversalService _reversalService;
        [ObservableProperty]
        private ObservableCollection<JournalLogItemDto> _todayTransactions = new();

        /// <summary>
        /// Restricts the journal log to the two source kinds this screen creates.
        /// </summary>
        private static readonly string[] VaultLogSources = { "Deposit", "Withdrawal" };

        private AsyncRelayCommand? _refreshLogCommand;
        private AsyncRelayCommand<JournalLogItemDto>? _cancelTransactionCommand;

        /// <summary>
        /// Both commands are created on first access and reused afterwards, so bindings always see
        /// the same instance.
        /// </summary>
        public IAsyncRelayCommand RefreshLogCommand => _refreshLogCommand ??= new AsyncRelayCommand(LoadTodayLogAsync);

        public IAsyncRelayCommand<JournalLogItemDto> CancelTransactionCommand =>
            _cancelTransactionCommand ??= new AsyncRelayCommand<JournalLogItemDto>(CancelTransactionAsync);

        private async Task LoadTodayLogAsync()
        {
            try
            {
                var log = await _mediator.Send(
                    new GetTodayJournalLogQuery(VaultLogSources, false));
                TodayTransactions = new ObservableCollection<JournalLogItemDto>(log);
            }
            catch (Exception)
            {
                // A failed query leaves an empty list rather than the earlier entries.
                TodayTransactions = new ObservableCollection<JournalLogItemDto>();
            }
        }

        private async Task CancelTransactionAsync(JournalLogItemDto? item)
        {
            // A null item, or one the DTO marks as not reversible, is ignored without any message.
            if (item is null || !item.CanReverse) return;
            if (_userSession.Role != UserRole.Admin)
            {
                System.Windows.MessageBox.Show("عذراً، ليس لديك صلاحية للقيام بهذه العملية.",
                    "صلاحيات غير كافية", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
                return;
            }
            // The register check runs after the role check, so a non-admin sees the permission
            // error even when the register is closed.
            if (_registerSession.BlockIfClosed()) return;

            // The text shows time, type, amount and then description on a second line, e.g. "14:05
            // - type: amount" followed by the entry's own description.
            var reversed = await _reversalService.ReverseAsync(
                item.JournalEntryId,
                $"{item.EntryDate:HH:mm} - {item.TypeDisplay}: {item.AmountDisplay}\n{item.Description}");

            // Balances and log are refreshed only when the reversal service reports success.
            if (reversed)
                await LoadCurrentBalanceAsync();
        }

        [ObservableProperty] private decimal _totalIQD;
        [ObservableProperty] private decimal _totalUSD;
        [ObservableProperty] private decimal _totalGold;
        [ObservableProperty] private decimal _depositAmount;

        /// <summary>
        /// The toolkit generates ExecuteDepositCommand from this method.
        /// </summary>
        [RelayCommand]

        private async Task ExecuteDepositAsync()
        {
            // The same role gate, Admin, guards deposits, withdrawals and reversals.
            if (_userSession.Role != UserRole.Admin)
            {
                System.Windows.MessageBox.Show("عذراً، ليس لديك صلاحية للقيام بهذه العملية.", "صلاحيات غير كافية", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            if (_registerSession.BlockIfClosed()) return;

            try
            {
                // Inputs are checked before settings are fetched, so a zero amount or a blank
                // description never reaches the mediator.
                if (DepositAmount <= 0) { System.Windows.MessageBox.Show("مبلغ الإيداع يجب أن يكون أكبر من الصفر.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); return; }
                if (string.IsNullOrWhiteSpace(DepositDescription)) { System.Windows.MessageBox.Show("يرجى إدخال وصف لعملية الإيداع.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); return; }

                var settings = await _mediator.Send(new ZalvoFen.Application.Features.Settings.GetSystemSettingsQuery());
                // A rate of zero or less falls back to 1500, e.g. 100 USD becomes "150,000" in the
                // IQD note (N0 format).
                decimal rate = settings.UsdToIqdRate > 0 ? settings.UsdToIqdRate : 1500m;
                
                string finalDescription = DepositCurrency == "USD" 
                    ? $"{DepositDescription} (يعادل {DepositAmount * rate:N0} د.ع)" 
                    : DepositDescription;


                // The boolean true marks a deposit; the withdrawal passes false. If the command
                // returns false, no message is shown and the inputs are kept.
                if (await _mediator.Send(new ProcessManualVaultTransactionCommand(DepositAmount, DepositCurrency, true, SelectedDepositCategory, finalDescription, SelectedVaultAccount)))                
                {
                    // The chat text uses the raw description, not the one with the IQD note, and
                    // relies on HTML-style bold and code tags.
                    string tgMsg = $"🏦 <b>إيداع في الخزينة</b>\nالتصنيف: {SelectedDepositCategory}\nالمبلغ: <code>{DepositAmount:N0} {DepositCurrency}</code>\nالبيان: {DepositDescription}";
                    // The chat notification is awaited before the success message; a failure to
                    // send it is ignored because the deposit is already recorded.
                    try { await _telegramBotService.SendMessageAsync(tgMsg); } catch (Exception) { }
                    System.Windows.MessageBox.Show("تم تنفيذ الإيداع بنجاح.", "عملية ناجحة", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    // Only amount and description are cleared; currency, category and account stay
                    // selected for the next entry.
                    DepositAmount = 0; DepositDescription = ""; 
                    await LoadCurrentBalanceAsync();
                }
            }
            catch (Exception)
            {
                // Covers failures of the settings query and of the transaction command; the inputs
                // are left as typed.
                System.Windows.MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
            }

        }

        [ObservableProperty] private decimal _withdrawalAmount;

        [RelayCommand]

        private async Task ExecuteWithdrawalAsync()
        {
            if (_userSession.Role != UserRole.Admin)
            {
                System.Windows.MessageBox.Show("عذراً، ليس لديك صلاحية للقيام بهذه العملية.", "صلاحيات غير كافية", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            if (_registerSession.BlockIfClosed()) return;

            try
            {
                if (WithdrawalAmount <= 0) { System.Windows.MessageBox.Show("مبلغ السحب يجب أن يكون أكبر من الصفر.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); return; }
                if (string.IsNullOrWhiteSpace(WithdrawalDescription)) { System.Windows.MessageBox.Show("يرجى إدخال وصف لعملية السحب.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); return; }

                // Settings are read on each withdrawal, so a changed rate applies without
                // reloading the view.
                var settings = await _mediator.Send(new ZalvoFen.Application.Features.Settings.GetSystemSettingsQuery());
                decimal rate = settings.UsdToIqdRate > 0 ? settings.UsdToIqdRate : 1500m;
                
                string finalDescription = WithdrawalCurrency == "USD" 
                    ? $"{WithdrawalDescription} (يعادل {WithdrawalAmount * rate:N0} د.ع)" 
                    : WithdrawalDescription;

                // Checks against the total from the last balance load, whatever account is
                // selected. E.g. 600,000 IQD against TotalIQD 400,000 is blocked.
                decimal availableBalance = WithdrawalCurrency == "USD" ? TotalUSD : TotalIQD;
                if (WithdrawalAmount > availableBalance)
                {
                    System.Windows.MessageBox.Show("المبلغ المطلوب سحبه يتجاوز الرصيد الحالي المتوفر في الخزنة.", "تحذير أمني", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }

                // Sends the selected withdrawal category and account, which are kept separate from
                // the deposit ones.
                if (await _mediator.Send(new ProcessManualVaultTransactionCommand(WithdrawalAmount, WithdrawalCurrency, false, SelectedWithdrawalCategory, finalDescription, SelectedVaultAccountWithdrawal)))                
                {
                    string tgMsg = $"💸 <b>سحب من الخزينة</b>\nالتصنيف: {SelectedWithdrawalCategory}\nالمبلغ: <code>{WithdrawalAmount:N0} {WithdrawalCurrency}</code>\nالبيان: {WithdrawalDescription}";
                    try
                    {
                        // Amounts at or above 500,000 IQD or 500 USD go out as alerts, e.g.
                        // 499,999 IQD is a plain message and 500,000 IQD is an alert.
                        if ((WithdrawalAmount >= 500_000m && WithdrawalCurrency == "IQD") ||
                            (WithdrawalAmount >= 500m && WithdrawalCurrency == "USD"))
                            await _telegramBotService.SendAlertAsync("⚠️ تنبيه: " + tgMsg);
                        else
                            await _telegramBotService.SendMessageAsync(tgMsg);
                    }
                    catch (Exception) { }
                    // As with deposits, a failed notification does not stop the success message.
                    System.Windows.MessageBox.Show("تم تنفيذ السحب بنجاح.", "عملية ناجحة", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    WithdrawalAmount = 0; WithdrawalDescription = ""; 
                    // Reloading refreshes the totals, so the next balance check uses the reduced
                    // figure.
                    await LoadCurrentBalanceAsync();
                }
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
            }

        }
    }
}
