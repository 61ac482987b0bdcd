using MediatR;
using Microsoft.Extensions.DependencyInjection;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Settings;

namespace ZalvoFen.Wpf.Services;

/// <summary>
/// The shop's own gold prices: the per-gram prices, ounce weight and VAT rate saved in the system
/// settings (the program has no market feed). One instance serves the whole program, so a save in
/// the settings screen followed by UpdatePriceAsync reaches every subscriber.
/// </summary>
public class LocalLiveGoldPriceService : IGoldPriceService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private decimal _vatRate;

    public event Action<string, decimal>? OnPriceUpdated;

    public LocalLiveGoldPriceService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// The rate from the last settings read (a fraction, as the invoice multiplies by it).
    /// </summary>
    public decimal VatRate => _vatRate;

    /// <summary>
    /// 21K is the shop's main price; 24K, 22K and 18K have their own settings. Other karats throw.
    /// </summary>
    public async Task<decimal> GetCurrentPricePerGramAsync(int karat)
    {
        var settings = await LoadSettingsAsync();
        return karat switch
        {
            24 => settings.ManualGoldPrice24K,
            22 => settings.ManualGoldPrice22K,
            21 => settings.ManualGoldPrice,
            18 => settings.ManualGoldPrice18K,
            _ => throw new ArgumentOutOfRangeException(nameof(karat), $"Unsupported karat: {karat}")
        };
    }

    /// <summary>
    /// The 24K gram price times the ounce weight in grams.
    /// </summary>
    public async Task<decimal> GetCurrentPricePerOunceAsync()
    {
        var settings = await LoadSettingsAsync();
        return settings.ManualGoldPrice24K * settings.OunceWeight;
    }

    /// <summary>
    /// Reads the saved prices again and announces each karat's price.
    /// </summary>
    public async Task UpdatePriceAsync()
    {
        var settings = await LoadSettingsAsync();
        OnPriceUpdated?.Invoke("24", settings.ManualGoldPrice24K);
        OnPriceUpdated?.Invoke("22", settings.ManualGoldPrice22K);
        OnPriceUpdated?.Invoke("21", settings.ManualGoldPrice);
        OnPriceUpdated?.Invoke("18", settings.ManualGoldPrice18K);
    }

    private async Task<SystemSettingsDto> LoadSettingsAsync()
    {
        // A scope of its own: the service is a singleton and the query's unit of work is scoped.
        using var scope = _scopeFactory.CreateScope();
        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
        var settings = await mediator.Send(new GetSystemSettingsQuery());
        _vatRate = settings.VatRate;
        return settings;
    }
}
