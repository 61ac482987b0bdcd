/*
 * Lets the user enter opening physical gold balances by karat (24, 21, 18), split into new and
 * scrap gold, and shows today's matching journal entries. Saving sends one mediator command per
 * positive weight, then clears the form and reloads the log. The log loads once at construction
 * and again after each save, each successful reversal, and on the refresh command. Reversal goes
 * through the injected reversal service, which decides whether the reversal happened.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MediatR;
using ZalvoFen.Application.Features.Inventory.Commands;
using ZalvoFen.Application.Features.Accounting.Queries;
using System.Windows;
using ZalvoFen.Wpf.Helpers;
using System.Collections.ObjectModel;
using ZalvoFen.Wpf.Services;

namespace ZalvoFen.Wpf.ViewModels
{
    public class PhysicalGoldBalanceViewModel : ObservableObject
    {
        private readonly IMediator _mediator;

        private decimal _newGold24;
        public decimal NewGold24 { get => _newGold24; set => SetProperty(ref _newGold24, value); }

        private decimal _newGold21;
        public decimal NewGold21 { get => _newGold21; set => SetProperty(ref _newGold21, value); }

        private decimal _newGold18;
        public decimal NewGold18 { get => _newGold18; set => SetProperty(ref _newGold18, value); }

        private decimal _scrapGold21;
        public decimal ScrapGold21 { get => _scrapGold21; set => SetProperty(ref _scrapGold21, value); }

        private decimal _scrapGold18;
        public decimal ScrapGold18 { get => _scrapGold18; set => SetProperty(ref _scrapGold18, value); }

        private decimal _scrapGold24;
        public decimal ScrapGold24 { get => _scrapGold24; set => SetProperty(ref _scrapGold24, value); }

        private bool _isLoading;
        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

        public IAsyncRelayCommand SaveBalancesCommand { get; }
        private readonly ITransactionReversalService _reversalService;

        private ObservableCollection<JournalLogItemDto> _todayTransactions = new ObservableCollection<JournalLogItemDto>();
        public ObservableCollection<JournalLogItemDto> TodayTransactions
        {
            get => _todayTransactions;
            set => SetProperty(ref _todayTransactions, value);
        }

        public IAsyncRelayCommand<JournalLogItemDto> CancelTransactionCommand { get; }
        public IAsyncRelayCommand RefreshLogCommand { get; }

        /// <summary>
        /// Passed to the journal query so today's log lists only entries whose source is
        /// OpeningBalance.
        /// </summary>
        private static readonly string[] GoldLogSources = ["OpeningBalance"];

        public PhysicalGoldBalanceViewModel(IMediator mediator, ITransactionReversalService reversalService)
        {
            _mediator = mediator;
            _reversalService = reversalService;
            
            SaveBalancesCommand = new AsyncRelayCommand(SaveBalancesAsync);
            CancelTransactionCommand = new AsyncRelayCommand<JournalLogItemDto>(CancelTransactionAsync);
            RefreshLogCommand = new AsyncRelayCommand(LoadTodayLogAsync);
            
            // The task is discarded, but LoadTodayLogAsync catches every exception itself, so a
            // failing first load leaves an empty log rather than an unobserved fault.
            _ = LoadTodayLogAsync();
        }

        private async Task LoadTodayLogAsync()
        {
            try
            {
                // Read today's accounting journal, filtered to gold opening-balance postings only.
                var result = await _mediator.Send(
                    new GetTodayJournalLogQuery(GoldLogSources, GoldOnly: true));
                // Replacing the whole collection goes through SetProperty, so the bound list gets
                // a change notification for the new instance.
                TodayTransactions = new ObservableCollection<JournalLogItemDto>(result);
            }
            catch (Exception)
            {
                // Any query failure is swallowed and the log is shown as empty, with no message to
                // the user.
                TodayTransactions = new ObservableCollection<JournalLogItemDto>();
            }
        }

        private async Task CancelTransactionAsync(JournalLogItemDto? item)
        {
            // A null command parameter or an entry marked as not reversible is ignored without
            // feedback.
            if (item is null || !item.CanReverse) return;
            // Label text for the reversal service: entry time as hours:minutes and the amount
            // display on the first line, the description on the second.
            var label = $"{item.EntryDate:HH:mm} - {item.AmountDisplay}\n{item.Description}";
            // The log is reloaded only when the service reports that the reversal went through.
            if (await _reversalService.ReverseAsync(item.JournalEntryId, label))
                await LoadTodayLogAsync();
        }

        private async Task SaveBalancesAsync()
        {
            try
            {
                IsLoading = true;

                // Counts the commands sent. Each field is sent only if it is greater than zero, so
                // zero and negative weights are skipped.
                int addedCount = 0;

                // Add new 24K
                if (NewGold24 > 0)
                {
                    // Sends are awaited one at a time. If one throws, the earlier ones have
                    // already been sent, the later ones are skipped, and the form keeps its
                    // values.
                    await _mediator.Send(new AddPhysicalGoldBalanceCommand(24, NewGold24, "جديد", "رصيد افتتاحي"));
                    addedCount++;
                }

                // Add new 21K
                if (NewGold21 > 0)
                {
                    await _mediator.Send(new AddPhysicalGoldBalanceCommand(21, NewGold21, "جديد", "رصيد افتتاحي"));
                    addedCount++;
                }

                // Add new 18K
                if (NewGold18 > 0)
                {
                    await _mediator.Send(new AddPhysicalGoldBalanceCommand(18, NewGold18, "جديد", "رصيد افتتاحي"));
                    addedCount++;
                }

                // Add scrap 21K
                if (ScrapGold21 > 0)
                {
                    await _mediator.Send(new AddPhysicalGoldBalanceCommand(21, ScrapGold21, "كسر", "رصيد افتتاحي"));
                    addedCount++;
                }

                // Add scrap 18K
                if (ScrapGold18 > 0)
                {
                    await _mediator.Send(new AddPhysicalGoldBalanceCommand(18, ScrapGold18, "كسر", "رصيد افتتاحي"));
                    addedCount++;
                }

                // Add scrap 24K
                if (ScrapGold24 > 0)
                {
                    await _mediator.Send(new AddPhysicalGoldBalanceCommand(24, ScrapGold24, "كسر", "رصيد افتتاحي"));
                    addedCount++;
                }

                // Example: NewGold21 = 50 and ScrapGold18 = 12.5 sends two commands, so addedCount
                // is 2, a success message appears and all six fields are reset to zero. With
                // nothing positive, only the warning appears.
                if (addedCount > 0)
                {
                    MessageBox.Show("تم تسجيل أرصدة الذهب بنجاح في النظام.", "عملية ناجحة", MessageBoxButton.OK, MessageBoxImage.Information);
                    
                    // Reset the form
                    NewGold24 = 0;
                    NewGold21 = 0;
                    NewGold18 = 0;
                    ScrapGold21 = 0;
                    ScrapGold18 = 0;
                    ScrapGold24 = 0;
                }
                else
                {
                    MessageBox.Show("يرجى إدخال وزن واحد على الأقل.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                // Any failure from a send is turned into a user message by UserErrorMessages.From,
                // with this context key.
                MessageBox.Show(UserErrorMessages.From(ex, "PhysicalGoldBalance.Save"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs after success, warning or error alike: IsLoading is cleared and the log is
                // reloaded, so entries posted before a failure still show.
                IsLoading = false;
                await LoadTodayLogAsync();
            }
        }
    }
}
