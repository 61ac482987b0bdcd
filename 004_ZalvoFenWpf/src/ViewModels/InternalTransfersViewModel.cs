/*
 * Backs an internal-transfer screen: it reads vault balances and recent transfers through the
 * mediator, and sends a transfer command built from the form fields. The constructor starts the
 * first load. A successful transfer then sends a notification, resets the form and loads again, so
 * the balances and the list include the new transfer. Failures end in a message box instead of
 * leaving the view model as exceptions. The transfer command is enabled only for admin users.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoFen.Application.Features.Vault;
using ZalvoFen.Wpf.Services;
using MediatR;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;

namespace ZalvoFen.Wpf.ViewModels
{
    using ZalvoFen.Wpf.Services;
    public partial class InternalTransfersViewModel : ObservableObject
    {
        private readonly IMediator _mediator;
        private readonly IRegisterSessionService _registerSession;
        private readonly ZalvoFen.Application.Common.Interfaces.ITelegramBotService _telegramBotService;
        private readonly ZalvoFen.Application.Common.Interfaces.ICurrentUserService _currentUserService;


        // ── Vault Balances ──
        [ObservableProperty] private decimal _mainSafeBalance;   // الخزنة الرئيسية
        [ObservableProperty] private decimal _cashierDrawerBalance; // درج الكاشير
        [ObservableProperty] private decimal _bankAccountBalance; // الحساب البنكي

        // ── Transfer Form ──
        [ObservableProperty] private string _selectedSource = "الخزنة الرئيسية";
        [ObservableProperty] private string _selectedDestination = "درج الكاشير";
        [ObservableProperty] private decimal _transferAmount;
        [ObservableProperty] private string _transferNotes = "";
        [ObservableProperty] private string _selectedCurrency = "IQD";

        /// <summary>
        /// These names fill the source and destination choices and go into the command as they are;
        /// only the first three match the balance keys read in LoadDataAsync.
        /// </summary>
        public List<string> VaultAccounts { get; } = new()
        {
            "الخزنة الرئيسية",
            "درج الكاشير",
            "الحساب البنكي",
            "كي كارد",
            "حساب بنكي إضافي 2",
            "حساب بنكي إضافي 3"
        };

        public List<string> Currencies { get; } = new() { "IQD", "USD" };

        // ── Recent Transfers ──
        public ObservableCollection<VaultTransferDto> RecentTransfers { get; } = new();

        public InternalTransfersViewModel(IMediator mediator, IRegisterSessionService registerSession, ZalvoFen.Application.Common.Interfaces.ITelegramBotService telegramBotService, ZalvoFen.Application.Common.Interfaces.ICurrentUserService currentUserService)
        {
            _mediator = mediator;
            _registerSession = registerSession;
            _telegramBotService = telegramBotService;
            _currentUserService = currentUserService;
            // The returned task is not awaited, so construction finishes before the data arrives;
            // errors are caught inside LoadDataAsync and shown in a message box.
            LoadDataAsync();
        }

        private async Task LoadDataAsync()
        {
            try
            {
                // 1. Load Balances
                var balances = await _mediator.Send(new GetVaultBalancesQuery());
                // A name missing from the result gives 0 instead of throwing. For example, a
                // result with no bank-account entry sets BankAccountBalance to 0.
                MainSafeBalance = balances.GetValueOrDefault("الخزنة الرئيسية", 0m);
                CashierDrawerBalance = balances.GetValueOrDefault("درج الكاشير", 0m);
                BankAccountBalance = balances.GetValueOrDefault("الحساب البنكي", 0m);

                // 2. Load Recent Transfers
                var transfers = await _mediator.Send(new GetRecentTransfersQuery());
                // Cleared before refilling, so a reload after a transfer replaces the list instead
                // of appending duplicate entries.
                RecentTransfers.Clear();
                foreach (var t in transfers)
                {
                    RecentTransfers.Add(t);
                }
            }
            catch (Exception)
            {
                MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
            }
        }

        [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
        public async Task ProcessTransferAsync()
        {
            // Runs before any validation, so when this returns true nothing else in the method
            // runs.
            if (_registerSession.BlockIfClosed()) return;
            bool success = false;
            try
            {

                // The checks run in order, and the first one that fails shows a warning and
                // returns without sending the command. For example, amount 250 with the same
                // source and destination stops at the second check.
                if (TransferAmount <= 0)
                {
                    MessageBox.Show("مبلغ التحويل يجب أن يكون أكبر من الصفر.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (SelectedSource == SelectedDestination)
                {
                    MessageBox.Show("لا يمكن التحويل لنفس الخزنة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (string.IsNullOrWhiteSpace(TransferNotes))
                {
                    MessageBox.Show("يرجى إدخال وصف أو بيان التحويل.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var command = new ExecuteInternalTransferCommand(
                    TransferAmount,
                    SelectedCurrency,
                    SelectedSource,
                    SelectedDestination,
                    TransferNotes);

                // A false result skips the notification, reset and reload without any message. An
                // exception from the handler reaches the outer catch, which shows its message.
                success = await _mediator.Send(command);

                if (success)
                {
                    // Send Telegram notification
                    var tgMsg = $"🔁 <b>تحويل داخلي</b>\nمن: <b>{SelectedSource}</b> ➡\uFE0F إلى: <b>{SelectedDestination}</b>\nالمبلغ: <code>{TransferAmount:N0} {SelectedCurrency}</code>\nالبيان: {TransferNotes}";
                    // Sent only after the transfer is recorded. If sending throws, it is ignored,
                    // so the success message, form reset and reload still follow.
                    try { await _telegramBotService.SendMessageAsync(tgMsg); } catch (Exception) { }

                    MessageBox.Show("تم التحويل بنجاح.", "عملية ناجحة", MessageBoxButton.OK, MessageBoxImage.Information);
                    
                    // Reset form
                    TransferAmount = 0;
                    // Source, destination and currency are kept, so repeated transfers between the
                    // same accounts need only a new amount and notes.
                    TransferNotes = "";

                    // Awaited here, so the balances and the recent list are reloaded before the
                    // command's task completes.
                    await LoadDataAsync();
                }
            }

            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "تنبيه التحويل", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The generated ProcessTransferCommand uses this to decide whether it can run, so users
        /// who are not admins cannot start a transfer through it.
        /// </summary>
        private bool CanExecuteAdmin() => _currentUserService.IsAdmin;
    }
}
