/*
 * Pairs one karat label with its decimal price as an immutable record.
 */
namespace ZalvoFen.Wpf.Services;

public record PriceUpdateMessage(string Karat, decimal Price);
