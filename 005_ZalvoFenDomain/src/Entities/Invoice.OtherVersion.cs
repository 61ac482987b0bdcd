using ZalvoFen.Domain.Common;

namespace ZalvoFen.Domain.Entities;

public class Invoice : BaseEntity
{
    public string InvoiceNumber { get; set; } = null!;
    public Guid CustomerId { get; set; }
    public DateTime IssueDate { get; set; }
    public decimal GoldTotal { get; set; }
    public decimal LaborTaxTotal { get; set; }
    public decimal GrandTotal { get; set; }
    public ZalvoFen.Domain.Enums.InvoicePaymentStatus PaymentStatus { get; set; }
    public decimal? Grams21kValue { get; set; }
    public decimal? Grams24kValue { get; set; }
    /// <summary>
    /// Together with GrandTotal, this sets whether PaymentStatus is unpaid, partial or paid.
    /// </summary>
    public decimal AmountPaid { get; set; }
    public decimal? ExchangeDifference { get; set; }
    public decimal? ExchangeCashDirection { get; set; }
    public string? ReturnedInvoiceItemIds { get; set; }
}

public class InvoiceItem : BaseEntity
{
    public Guid InvoiceId { get; set; }
    /// <summary>
    /// Null for LINE-ONLY gold-payoff items (cashier override ON, e.g. customer
    /// exchanges an on-hand gem/jewel against a pure gold payoff) and for
    /// UNMATCHED inventory exports whose item doesn't exist in JewelryItems yet,
    /// e.g. a just-minted necklace whose export row completed in a hurry.
    /// </summary>
    public Guid? ItemId { get; set; }
    public decimal NetWeightBilled { get; set; }
    /// <summary>
    /// Weight (grams) to reconcile against JewelryItem.NetWeight at the Exit Gate,
    /// overriding NetWeightBilled when the invoice line's weight schedule differs
    /// from the physical piece's weight (e.g. a gold coin whose last traded weight
    /// is less than its catalog weight, or a line that aggregates multiple coins).
    /// Set AND Status = Proceed can still GENERATE the invoice: the line-only
    /// invoice-creation path runs the matched-item saga deduction/verification
    /// using this weight. Without this override, a gold-coin (or any style whose
    /// invoice weight schedule differs from the physical piece weight) export
    /// would come back AmountUnavailable, even though the Exit Gate/reconciliation
    /// (ExitReconcileUseCase) already handles the same gap correctly by preferring
    /// matchNetWeight over itemRow.NetWeight.
    /// </summary>
    public decimal? MatchNetWeight { get; set; }
    public decimal LaborPerGram { get; set; }
    public int Quantity { get; set; } = 1;
    /// <summary>
    /// Always stored as the 24k equivalent for non-24-karat pieces, so downstream
    /// comparisons with 24-karat JewelryItem.NetWeight are consistent.
    /// </summary>
    public decimal DeclaredNetWeight { get; set; }
    /// <summary>
    /// The customer's physical/operational gold purity for this billed line,
    /// preserved independent of the 24k-equivalent weight above. Null for
    /// line-only supplements/expenses and for legacy rows created before this
    /// field existed. Use the resolver properties below to distinguish a real
    /// stored purity from the unit-specific fallback.
    /// </summary>
    public int? Karat { get; set; }

    /// <summary>
    /// Without a stored karat, a billed weight below the declared 24k weight implies a lower-purity
    /// piece, taken as 21k. The 0.000001 margin keeps rounding noise from tipping the result.
    /// </summary>
    public int EffectiveKarat =>
        Karat ?? (DeclaredNetWeight > 0 && NetWeightBilled < DeclaredNetWeight - 0.000001m ? 21 : 24);
    public bool HasExplicitKarat => Karat.HasValue;

    public decimal DisplayGrossWeight(int requestedKarat)
    {
        var karat = Karat ?? requestedKarat;
        // 24k is given a purity of 1.0 so ResolvePurity returns a positive value without the table
        // lookup; other karats fall back to the table, and unknown ones give zero.
        var purity = GoldHelper.ResolvePurity(karat, karat == 24 ? 1.0m : 0m);
        // For 24k the result is DeclaredNetWeight itself; other karats scale by the per-mille
        // purity. Example: a 21k line with 10 g declared gives 10 * 875 / 1000 = 8.75.
        return purity > 0 ? (karat == 24 ? DeclaredNetWeight : DeclaredNetWeight * purity / 1000m) : 0;
    }

    public decimal DisplayNetWeightBilled(int requestedKarat)
    {
        var karat = Karat ?? requestedKarat;
        var purity = GoldHelper.ResolvePurity(karat, karat == 24 ? 1.0m : 0m);
        // Purity here only guards against unknown karats; the scaling itself is karat / 24.
        // Example: 24 g billed at 21k shows 24 * 21 / 24 = 21.
        return purity > 0 ? NetWeightBilled * karat / 24m : 0;
    }
}
