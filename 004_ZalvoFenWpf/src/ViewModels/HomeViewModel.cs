/*
 * Holds home screen state: the current 21-karat gold price per gram, today's date in Arabic
 * formatting, and a command that forwards navigation keys to the shell. The price loads once at
 * construction and reloads on the UI dispatcher whenever the price service raises an update, until
 * Dispose unsubscribes.
 */
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoFen.Wpf.Services;

namespace ZalvoFen.Wpf.ViewModels;

public partial class HomeViewModel : ObservableObject, IDisposable
{
    private readonly MainShellViewModel _shellViewModel;
    private readonly LocalLiveGoldPriceService _priceService;

    private decimal _price21k;
    public decimal Price21k
    {
        get => _price21k;
        private set
        {
            // The display text depends on the price, so its change is raised only when the value
            // actually changes.
            if (SetProperty(ref _price21k, value))
            {
                OnPropertyChanged(nameof(Price21kDisplay));
            }
        }
    }

    /// <summary>
    /// Zero or negative prices, including the initial default, show the loading text.
    /// </summary>
    public string Price21kDisplay => Price21k > 0
        ? Price21k.ToString("N0") + " د.ع"
        : "جارِ التحميل...";

    public string TodayDisplay => DateTime.Now.ToString("dddd، dd MMMM yyyy", new CultureInfo("ar-IQ"));

    public IRelayCommand<string> NavigateCommand { get; }

    public HomeViewModel(MainShellViewModel shellViewModel, LocalLiveGoldPriceService priceService)
    {
        _shellViewModel = shellViewModel;
        _priceService = priceService;

        NavigateCommand = new RelayCommand<string>(key =>
        {
            if (!string.IsNullOrEmpty(key))
            {
                _shellViewModel.Navigate(key);
            }
        });

        _priceService.OnPriceUpdated += OnGoldPriceUpdated;
        _ = LoadPriceAsync();
    }

    private async Task LoadPriceAsync()
    {
        try
        {
            var price = await _priceService.GetCurrentPricePerGramAsync(21);
            // Disposal can happen during the await, so the result is dropped once disposed; any
            // exception is swallowed and leaves the previous price in place.
            if (!_disposed)
            {
                Price21k = price;
            }
        }
        catch
        {
        }
    }

    private bool _disposed;

    private void OnGoldPriceUpdated(string karat, decimal price)
    {
        if (_disposed) return;
        // The event's karat and price are ignored, and the 21-karat price is fetched again on the
        // dispatcher; nothing runs when there is no current application.
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(LoadPriceAsync);
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            _disposed = true;
            _priceService.OnPriceUpdated -= OnGoldPriceUpdated;
        }
    }
}
