/*
 * Serves fixed gold prices rather than fetched ones: per-gram values for 24, 22, 21 and 18 karat,
 * one per-ounce value, and a 15% VAT rate.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Infrastructure.Services;

public class LiveGoldPriceService : IGoldPriceService
{
    private readonly HttpClient _httpClient;
    
    // Event for UI subscription
    public event Action<string, decimal>? OnPriceUpdated;

    public Task UpdatePriceAsync()
    {
        return Task.CompletedTask;
    }

    public decimal VatRate => 0.15m; // Fixed VAT 15%

    public LiveGoldPriceService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<decimal> GetCurrentPricePerGramAsync(int karat)
    {
        await Task.Delay(100); // Simulate async retrieval
        // Any karat outside those four throws ArgumentOutOfRangeException, but only after the 100
        // ms delay has already elapsed.
        return karat switch
        {
            24 => 125000m,
            22 => 115000m,
            21 => 110000m,
            18 => 94000m,
            _ => throw new ArgumentOutOfRangeException(nameof(karat), $"Unsupported karat: {karat}")
        };
    }

    public Task<decimal> GetCurrentPricePerOunceAsync()
    {
        return Task.FromResult(3887934.6000000m); // International Ounce Reference
    }
}
