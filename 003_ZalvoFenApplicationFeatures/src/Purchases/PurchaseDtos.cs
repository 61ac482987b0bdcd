using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Purchases;

/// <summary>
/// Guards against editing or deleting an invoice whose gold has already been
/// converted into stock pieces (PurchaseInvoiceItem.IsConverted, or a
/// RemainingWeight below the item's Weight).
///
/// Without this guard, deleting a converted invoice would leave the
/// converted-product piece rows orphaned with dangling PurchaseInvoiceItemId
/// references AND a stock overhang that no longer has a vendor source.
/// </summary>
public static class PurchaseConversionGuard
{
    /// <summary>
    /// Sum of weight that has already been consumed by a conversion. Prefers
    /// the legacy IsConverted flag (the weight is treated as fully consumed
    /// even when RemainingWeight has drifted to zero through other paths);
    /// falls back to (Weight - RemainingWeight) when the flag is absent.
    /// </summary>
    public static decimal ConvertedWeight(PurchaseInvoiceItem item)
        => item.IsConverted
            ? item.Weight
            : Math.Max(0m, item.Weight - item.RemainingWeight);

    /// <summary>Returns true when at least one item has any converted weight.</summary>
    public static bool HasConvertedWeight(PurchaseInvoice invoice)
        => invoice.Items.Any(i => ConvertedWeight(i) > 0m);

    /// <summary>
    /// Throws InvalidOperationException when any of the invoice's items has
    /// converted weight.
    /// </summary>
    public static void EnsureNotConverted(PurchaseInvoice invoice, string action)
    {
        // Sums every item's converted weight, so the message reports the total grams across the
        // whole invoice, not just the first converted item. Any positive amount blocks the action.
        var converted = invoice.Items.Sum(ConvertedWeight);
        if (converted > 0m)
            throw new InvalidOperationException(
                $"لا يمكن {action} فاتورة الشراء {invoice.InvoiceNumber}: " +
                $"تم تحويل {converted:N3} غرام من ذهبها إلى قطع في المخزون.");
    }

    /// <summary>
    /// Async variant that resolves the invoices by number and applies the check
    /// to each. Only fires when a matching invoice exists.
    /// </summary>
    public static async Task EnsureNotConvertedAsync(
        IUnitOfWork unitOfWork,
        string invoiceNumber,
        string action,
        CancellationToken ct)
    {
        // Matches on InvoiceNumber rather than Id, so every invoice sharing that number is checked
        // and one converted duplicate blocks the action. If no invoice matches, the list is empty
        // and the call returns without throwing.
        var invoices = await unitOfWork.Repository<PurchaseInvoice>().Query()
            .Include(x => x.Items)
            .Where(x => x.InvoiceNumber == invoiceNumber)
            .ToListAsync(ct);
        // The first converted invoice throws and stops the loop, so invoices after it are never
        // checked.
        foreach (var inv in invoices) EnsureNotConverted(inv, action);
    }
}

/// <summary>
/// The defaults mean a caller that omits them records a USD cash expense with an empty PaidToParty.
/// </summary>
public record PurchaseExpenseInput(
    string ExpenseType,      // هامش | مصنعية | نقش | أخرى / Hamish | MusnÚa | Naqsh | Other
    string Description,
    decimal Amount,
    string Currency = "USD",
    string PaidToParty = "",
    string PaymentMethod = "Cash");

/// <summary>
/// Mirrors PurchaseExpenseInput but has no defaults and adds the stored Id, so every field must be
/// supplied when mapping.
/// </summary>
public record PurchaseExpenseDto(
    Guid Id,
    string ExpenseType,
    string Description,
    decimal Amount,
    string Currency,
    string PaidToParty,
    string PaymentMethod);

/// <summary>
/// Weight is carats for diamonds and grams for gold. PureWeight applies the purity scale either
/// way, so it only means grams of 24k for gold lines.
/// </summary>
public record PurchaseInvoiceItemDto(
    string ItemType,          // Gold, Diamond, Pearl, Stone, Other
    int Karat,
    decimal Purity,           // مثلاً 875 للعيار 21
    decimal Weight,           // للألماس: قيراط (0.2) — للذهب: غرام
    decimal Amount,           // السعر الإجمالي للبند بالدولار
    decimal LaborCost,        // تكلفة العمل المضافة
    string LaborCurrency,
    bool IsPerPieceLabor,     // true إذا كانت المصنعية لكل قطعة
    int PieceCount,           // عدد القطع (إذا كانت المصنعية لكل قطعة)
    decimal PieceLaborCost)   // تكلفة المصنعية لكل قطعة
{
    /// <summary>
    /// الحساب الموحد للمصنعية (نفس المعادلة المستخدمة في الفاتورة):
    /// إذا كانت المصنعية لكل قطعة → عدد القطع × تكلفة القطعة،
    /// وإلا → LaborCost.
    /// </summary>
    public decimal EffectiveLabor => IsPerPieceLabor ? (decimal)PieceCount * PieceLaborCost : LaborCost;

    /// <summary>إجمالي البند = الذهب + المصنعية (معادلة الفاتورة الموحدة).</summary>
    public decimal TotalAmount => Amount + EffectiveLabor;

    /// <summary>الوزن الصافي المكافئ عيار 24 حسب النقاوة (875 إذا لم تُحدد النقاوة).</summary>
    public decimal PureWeight => GoldHelper.To24kEquivalent(Weight, Purity > 0m ? Purity : 875m);
}
