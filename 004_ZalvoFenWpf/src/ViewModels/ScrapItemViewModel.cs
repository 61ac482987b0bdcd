/*
 * View model for one scrap gold line: it holds karat, weight, price per gram, a derived total and
 * options for adding to a bulk item. Changing weight or price recomputes the total and sends a
 * CartUpdatedMessage so listeners can refresh. RecalculateAsync fetches the price for the current
 * karat.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Wpf.Services;
using System.Collections.ObjectModel;

namespace ZalvoFen.Wpf.ViewModels
{
    public partial class ScrapItemViewModel : ObservableObject
    {
        [ObservableProperty]
        private int _karat;

        [ObservableProperty]
        private decimal _weight;

        [ObservableProperty]
        private decimal _pricePerGram;

        [ObservableProperty]
        private decimal _totalValue;

        [ObservableProperty]
        private bool _isAddToBulk;

        [ObservableProperty]
        private int _piecesCount = 1;

        [ObservableProperty]
        private GoldItem _selectedBulkItem;

        [ObservableProperty]
        private ObservableCollection<GoldItem> _availableBulkItems = new();

        partial void OnWeightChanged(decimal value)
        {
            // Rounds to whole units with banker's rounding, so 12.5 g at 3.00 gives 37.5, which
            // becomes 38, while 36.5 would become 36.
            TotalValue = decimal.Round(Weight * PricePerGram, 0);
            WeakReferenceMessenger.Default.Send(new CartUpdatedMessage());
        }

        partial void OnPricePerGramChanged(decimal value)
        {
            TotalValue = decimal.Round(Weight * PricePerGram, 0);
            WeakReferenceMessenger.Default.Send(new CartUpdatedMessage());
        }

        public async Task RecalculateAsync(IGoldPriceService priceService)
        {
            PricePerGram = await priceService.GetCurrentPricePerGramAsync(Karat);
            // If the fetched price equals the current one, the generated setter skips the change
            // handler, so the total is still computed here, but no message is sent.
            TotalValue = decimal.Round(Weight * PricePerGram, 0);
        }
    }
}
