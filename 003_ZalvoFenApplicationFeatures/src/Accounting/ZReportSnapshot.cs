/*
 * Immutable record of Z-report totals, with opening and expected cash kept separately for IQD and
 * USD.
 */
namespace ZalvoFen.Application.Features.Accounting;

public record ZReportSnapshot(
    decimal ExpectedCashIQD,
    decimal ExpectedCashUSD,
    decimal OpeningCashIQD,
    decimal OpeningCashUSD,
    decimal TotalSales,
    decimal TotalCashOut,
    decimal TotalExpenses,
    decimal TotalExpensesUSD,
    decimal TotalDeferredDebts,
    decimal RoundingDifference)
{
    /// <summary>
    /// Recomputed on each read: expected 150000 minus opening 100000 gives 50000, and a negative
    /// result means cash fell.
    /// </summary>
    public decimal MovementIQD => ExpectedCashIQD - OpeningCashIQD;
    public decimal MovementUSD => ExpectedCashUSD - OpeningCashUSD;
}
