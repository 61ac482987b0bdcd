using ZalvoFen.Domain.Common;

namespace ZalvoFen.Domain.Entities;

/// <summary>
/// Business labor pricing rule used to set InvoiceItem.LaborPerGram before
/// grams-based PriceVerifier validation. FlatFeePerPiece is a fixed amount per item.
/// </summary>
public class PricingRule : BaseEntity
{
    public string RuleName { get; set; } = null!;
    public int? CaratType { get; set; }
    public string? ItemType { get; set; }
    public decimal MinWeight { get; set; }
    /// <summary>
    /// The MaxValue default leaves the upper weight bound open.
    /// </summary>
    public decimal MaxWeight { get; set; } = decimal.MaxValue;
    public decimal FlatFeePerPiece { get; set; }
    public bool IsActive { get; set; } = true;
    public int Priority { get; set; }

    /// <summary>
    /// Null or blank criteria act as wildcards; both weight bounds are inclusive.
    /// </summary>
    public bool Matches(int karat, string itemType, decimal matchWeight)
    {
        if (!IsActive)
            return false;

        if (CaratType.HasValue && CaratType.Value != karat)
            return false;

        // Item type compares without case, so "Ring" matches "ring".
        if (!string.IsNullOrWhiteSpace(ItemType) &&
            !string.Equals(ItemType, itemType, StringComparison.OrdinalIgnoreCase))
            return false;

        return MinWeight <= matchWeight && matchWeight <= MaxWeight;
    }
}
