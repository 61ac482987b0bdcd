/*
 * Holds one row of an inventory audit comparison for a gold item: expected and scanned pieces and
 * weights, their variances, and flags about the count snapshot. The computed properties combine
 * those flags. IsScopedShortage decides whether a shortage applies. StockUpdateMessage picks an
 * Arabic message by testing conditions in a fixed priority order. ReviewDisplayStatus replaces
 * DisplayStatus for found-missing items.
 */
using ZalvoFen.Domain.Entities;
using System.Text.Json.Serialization;

namespace ZalvoFen.Application.Features.InventoryAudit.Commands;

public sealed record InventoryAuditDifferenceRow(
    Guid GoldItemId,
    string Barcode,
    string ProductName,
    bool IsBulkItem,
    int ExpectedPieces,
    int ScannedPieces,
    int PieceVariance,
    decimal ExpectedWeight,
    decimal? MeasuredWeight,
    decimal? WeightVariance,
    AuditLineStatus LineStatus,
    bool IsPostSnapshot,
    bool IsSnapshotTrusted,
    bool HasStockMovement,
    bool CurrentItemMissing,
    string DisplayStatus,
    decimal? ReviewValueIQD = null,
    string SettlementBlockReason = "",
    Guid? AuditLineId = null,
    [property: JsonIgnore] bool FoundMissingItem = false,
    [property: JsonIgnore] bool MissingPostingAccounts = false)
{
    /// <summary>
    /// A shortage applies only to a pre-snapshot line with a trusted snapshot, no stock movement, a
    /// current item and an audit line id, whose pieces fell short (variance below zero, e.g. 3
    /// expected, 1 scanned gives -2) while the status is Pending, CountOnlyNeedsReview or Shortage.
    /// </summary>
    [JsonIgnore]
    public bool IsScopedShortage =>
        !IsPostSnapshot
        && IsSnapshotTrusted
        && !HasStockMovement
        && !CurrentItemMissing
        && PieceVariance < 0
        && AuditLineId.HasValue
        && LineStatus is AuditLineStatus.Pending or AuditLineStatus.CountOnlyNeedsReview or AuditLineStatus.Shortage;

    [JsonIgnore]
    public string StockUpdateMessage
    {
        get
        {
            // Missing status wins over every later check. Bulk items get a piece-shortage message,
            // while other items are told apart by a null review value and then by missing posting
            // accounts.
            if (LineStatus == AuditLineStatus.Missing)
                return IsBulkItem
                    ? "سُجّل نقص العدد — التقييم المحاسبي معلّق"
                    : ReviewValueIQD is null
                        ? "سُجّلت مفقودة — الوزن أو التكلفة غير موثوقين للتقييم"
                        : MissingPostingAccounts
                            ? "سُجّلت مفقودة — حسابات التسوية غير متاحة"
                            : "سُجّلت مفقودة";

            if (IsPostSnapshot)
                return "تم إثبات الوجود — ستُعاد إلى المخزن عند الاعتماد";
            // This is checked before IsScopedShortage so that a line with stock movement, a
            // missing current item or an untrusted snapshot gets this message rather than falling
            // through to the later branches.
            if (HasStockMovement || CurrentItemMissing || !IsSnapshotTrusted)
                return "تعذر إثبات سجل المخزون وقت الجرد";
            if (IsScopedShortage)
                return IsBulkItem
                    ? "يُطبّق نقص العدد — التقييم المحاسبي معلّق"
                    : ReviewValueIQD is null
                        ? "يُطبّق النقص — الوزن أو التكلفة غير موثوقين للتقييم"
                        : "يُنقل إلى المفقودات";

            // A pending bulk line with zero expected pieces reaches this point because its
            // variance is not negative; for example, 0 expected and 0 scanned gives a variance of
            // 0.
            if (IsBulkItem && ExpectedPieces == 0 && LineStatus == AuditLineStatus.Pending)
                return "لا توجد قطع متوقعة لهذه الصينية — راجع رصيد الوزن";
            // This is reached only by lines that are not a scoped shortage, such as a Shortage
            // line whose piece variance is zero or positive.
            if (LineStatus is AuditLineStatus.Shortage or AuditLineStatus.Extra or AuditLineStatus.CountOnlyNeedsReview)
                return "فرق وزن دون نقص عددي — مراجعة مستقلة";
            // An empty string means the row has no stock message.
            return string.Empty;
        }
    }

    /// <summary>
    /// For found-missing rows, IsBulkItem chooses between two fixed messages; all other rows keep
    /// DisplayStatus.
    /// </summary>
    [JsonIgnore]
    public string ReviewDisplayStatus => FoundMissingItem
        ? IsBulkItem
            ? "صينية مفقودة عُثر عليها — يلزم تحقق مستقل من الهوية والعدد"
            : "قطعة مسجّلة مفقودة عُثر عليها — متاحة لمراجعة الاسترجاع"
        : DisplayStatus;
}
