namespace ZalvoFen.Domain.Common;

/// <summary>
/// Centralized deterministic gold essentials.
/// Completely standalone mathematical methods to prevent cross-layer duplication.
/// </summary>
public static class GoldHelper
{
    /// <summary>
    /// Gets the per-mille purity for a standard gold karat.
    /// Throws InvalidOperationException for unknown karats.
    /// </summary>
    public static decimal GetPurity(int karat)
    {
        // Purity is per mille (parts of 1000): karat/24 scaled to 1000, so 22k = 916.6667 and 14k
        // = 583.3333 after rounding to four places.
        switch (karat)
        {
            case 24: return 1000m;
            case 22: return 916.6667m;
            case 21: return 875m;
            case 18: return 750m;
            case 14: return 583.3333m;
            case 10: return 416.6667m;
            case 9:  return 375m;
            default:
                // Unknown karats throw instead of falling back to a default purity, so no
                // valuation is computed from a guessed fineness.
                throw new System.InvalidOperationException($"[SECURITY ALERT - CRITICAL ACCOUNTING ERROR] Attempted to silently cast unknown karat '{karat}'. This operation is blocked to prevent 12.5% or more inflation in gold valuation. Please reject the transaction.");
        }
    }

    /// <summary>
    /// Safely attempts to get the per-mille purity for a standard gold karat.
    /// </summary>
    public static bool TryGetPurity(int karat, out decimal purity)
    {
        // Must list the same karats and values as GetPurity; an unknown karat yields false with
        // purity set to zero.
        switch (karat)
        {
            case 24: purity = 1000m; return true;
            case 22: purity = 916.6667m; return true;
            case 21: purity = 875m; return true;
            case 18: purity = 750m; return true;
            case 14: purity = 583.3333m; return true;
            case 10: purity = 416.6667m; return true;
            case 9:  purity = 375m; return true;
            default:
                purity = 0m;
                return false;
        }
    }

    /// <summary>
    /// Returns the given purity when it is positive, otherwise the standard purity
    /// for the karat, or zero for an unknown karat.
    /// </summary>
    public static decimal ResolvePurity(int karat, decimal purity)
    {
        // A caller-supplied positive purity always wins over the karat table, even when it
        // disagrees with the karat.
        if (purity > 0) return purity;
        return TryGetPurity(karat, out var p) ? p : 0m;
    }

    /// <summary>
    /// Convert a gold weight of the given per-mille purity to its 24k equivalent weight.
    /// </summary>
    public static decimal To24kEquivalent(decimal weight, decimal purity)
    {
        // Zero or negative purity gives zero grams rather than a negative or meaningless
        // equivalent.
        if (purity <= 0) return 0m;
        // Example: 10 g at 875 per mille is 10 * 875 / 1000 = 8.75 g of 24k.
        return weight * purity / 1000m;
    }

    /// <summary>
    /// Standardize gold rounding globally with Banker's Rounding (ToEven).
    /// </summary>
    public static decimal RoundGoldValue(decimal value, int decimals = 3)
    {
        // ToEven sends exact midpoints to the even digit, so 1.2345 rounds to 1.234 and 1.2355
        // rounds to 1.236.
        return System.Math.Round(value, decimals, System.MidpointRounding.ToEven);
    }

    /// <summary>
    /// Standardize monetary rounding.
    /// </summary>
    public static decimal RoundMonetaryValue(decimal value, int decimals = 2)
    {
        return System.Math.Round(value, decimals, System.MidpointRounding.ToEven);
    }

    /// <summary>
    /// Rounds an IQD amount to whole dinars, the cash the till pays out, halves away from zero
    /// (as the trade-in handlers value scrap cash).
    /// </summary>
    public static decimal RoundToIqdCash(decimal amount)
    {
        return System.Math.Round(amount, 0, System.MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// The gold value due on a dinar invoice, adjusted so that it and the labour together come to
    /// whole dinars: 1,234,567.40 of gold with 25,000.35 of labour gives 1,234,567.65.
    /// </summary>
    public static decimal IqdCashGoldDue(decimal goldValue, decimal laborIQD)
    {
        return RoundToIqdCash(goldValue + laborIQD) - laborIQD;
    }
}
