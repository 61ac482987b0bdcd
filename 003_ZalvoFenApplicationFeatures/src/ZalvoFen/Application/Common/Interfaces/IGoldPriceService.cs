namespace ZalvoFen.Application.Common.Interfaces;

/// <summary>
/// Gold price authority boundary.
/// All manual price updates must flow through IGoldPriceService.UpdatePriceAsync
/// to ensure the central GoldPrice table and live market settings stay consistent.
/// </summary>
public interface IGoldPriceService
{
    /// <summary>
    /// Price per gram depends on karat; the ounce price takes no karat.
    /// </summary>
    Task<decimal> GetCurrentPricePerGramAsync(int karat);
    Task<decimal> GetCurrentPricePerOunceAsync();
    event Action<string, decimal>? OnPriceUpdated;
    /// <summary>
    /// Runs a price update and raises OnPriceUpdated with a name and a value.
    /// </summary>
    Task UpdatePriceAsync();
    decimal VatRate { get; }
}
