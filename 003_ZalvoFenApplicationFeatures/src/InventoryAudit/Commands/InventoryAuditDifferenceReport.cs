/*
 * An immutable summary of one audit session's difference rows, with totals, gate flags and
 * readiness counts all computed from Rows and the session-level fields. Nothing is cached, so each
 * property re-reads Rows on every access.
 */
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Application.Features.InventoryAudit.Commands;

public sealed record InventoryAuditDifferenceReport(
    Guid SessionId,
    string SessionNumber,
    int SnapshotVersion,
    bool ChangeTrackingVerified,
    bool HasStockMovement,
    string SafetyMessage,
    IReadOnlyList<InventoryAuditDifferenceRow> Rows,
    byte[]? SessionRowVersion = null,
    InventoryAuditSessionStatus Status = InventoryAuditSessionStatus.InProgress,
    bool StockSynchronized = false,
    int AccountingPendingPieces = 0,
    int UnappliedLines = 0,
    bool PostingAccountsAvailable = true)
{
    public int ExpectedPieces => Rows.Sum(x => x.ExpectedPieces);
    public int ScannedPieces => Rows.Sum(x => x.ScannedPieces);
    /// <summary>
    /// Each row contributes the smaller of its two counts, e.g. expected 5 and scanned 3 gives 3.
    /// </summary>
    public int MatchedPieces => Rows.Sum(x => Math.Min(x.ExpectedPieces, x.ScannedPieces));
    /// <summary>
    /// Only negative variance adds to shortage: -2 adds 2, while +3 adds 0.
    /// </summary>
    public int ShortagePieces => Rows.Sum(x => Math.Max(0, -x.PieceVariance));
    /// <summary>
    /// Post-snapshot rows count every scanned piece as surplus, whatever their variance.
    /// </summary>
    public int SurplusPieces => Rows.Sum(x => x.IsPostSnapshot ? x.ScannedPieces : Math.Max(0, x.PieceVariance));
    /// <summary>
    /// Excluded from JSON serialization.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool CanSynchronizeStock =>
        (Status == InventoryAuditSessionStatus.InProgress || Status == InventoryAuditSessionStatus.PendingSettlement)
        && SnapshotVersion >= 2
        && ChangeTrackingVerified
        && !HasStockMovement
        // وكذلك لا يُسمح بتطبيق جزئي إذا وُجد سطر/فرع غير آمن.
        && Rows.Where(x => !x.IsPostSnapshot).All(x =>
            x.IsSnapshotTrusted
            && !x.HasStockMovement
            && !x.CurrentItemMissing)
        && Rows.Any(x => x.IsScopedShortage);
    /// <summary>
    /// Unlike CanSynchronizeStock, this allows only InProgress and needs at least one row linked to
    /// an audit line.
    /// </summary>
    public bool CanArchiveDifferences =>
        Status == InventoryAuditSessionStatus.InProgress
        && SnapshotVersion >= 2
        && !IsFullyMatched
        && Rows.Any(x => x.AuditLineId.HasValue);
    public int UncountedLines => Rows.Count(x => x.LineStatus == AuditLineStatus.Pending && !x.IsPostSnapshot);
    public int VarianceLines => Rows.Count(x => x.DisplayStatus != "مطابق");
    /// <summary>
    /// Rows without a review value are skipped, so this is 0 when none have one.
    /// </summary>
    public decimal ReviewableShortageSubtotalIQD => Rows.Where(x => x.ReviewValueIQD.HasValue).Sum(x => x.ReviewValueIQD!.Value);
    /// <summary>
    /// Without the count check, empty Rows would pass, because All is true on an empty list.
    /// </summary>
    public bool IsFullyMatched =>
        ChangeTrackingVerified
        && !HasStockMovement
        && SnapshotVersion >= 2
        && Rows.Count > 0
        && Rows.All(x => x.DisplayStatus == "مطابق" && x.IsSnapshotTrusted && !x.IsPostSnapshot);
}
