using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Domain.Entities;

/// <summary>
/// جلسة الجرد/التدقيق - تسجيل الجرد الدوري
/// Inventory Audit Session - Record of cyclical stocktake
/// </summary>
public class InventoryAuditSession : BaseEntity
{
    /// <summary>
    /// نسخة البداية الكاملة: حائزة + مفقودة + عهدة مكتب وملخص مجدول.
    /// </summary>
    public const int CompleteSnapshotVersion = 2;

    /// <summary>
    /// Sessions default to this version until MarkCompleteSnapshot is called, so older rows read
    /// back as legacy.
    /// </summary>
    public const int LegacySnapshotVersion = 1;

    /// <summary>
    /// رقم الجلسة / Session number
    /// </summary>
    public string SessionNumber { get; private set; } = null!;

    /// <summary>
    /// تاريخ البداية / Start date
    /// </summary>
    public DateTime StartDate { get; private set; }

    /// <summary>
    /// تاريخ الانتهاء / End date
    /// </summary>
    public DateTime? EndDate { get; private set; }

    /// <summary>
    /// حالة الجرد / Audit status
    /// </summary>
    public InventoryAuditSessionStatus Status { get; private set; }

    /// <summary>
    /// إصدار نسخة الجرد. الإصدار الأقدم لا يملك لقطة مفقود/عهدة/مجدول موثوقة
    /// ويظل مقيداً بوضعه القديم حتى يُنشأ جرد جديد.
    /// Snapshot version: only v2 has complete missing/COSA/scheduled baselines.
    /// </summary>
    public int SnapshotVersion { get; private set; } = LegacySnapshotVersion;

    /// <summary>
    /// الوزن المتوقع الكلي / Total expected weight
    /// </summary>
    public decimal TotalExpectedWeight { get; private set; }

    /// <summary>
    /// الوزن المسحوب الكلي / Total scanned weight
    /// </summary>
    public decimal TotalScannedWeight { get; private set; }

    /// <summary>
    /// عدد القطع المتوقع / Total expected items
    /// </summary>
    public int TotalItemsExpected { get; private set; }

    /// <summary>
    /// عدد القطع المسحوبة / Total scanned items
    /// </summary>
    public int TotalItemsScanned { get; private set; }

    /// <summary>
    /// ملاحظات / Notes
    /// </summary>
    public string? Notes { get; private set; }

    /// <summary>
    /// إصدار Change Tracking لجدول القطع في بداية الجرد.
    /// Avoids scanning GoldAuditLog for cases while the count is active.
    /// </summary>
    public long? StartChangeTrackingVersion { get; private set; }

    /// <summary>
    /// Object id of GoldItems in this SQL Server database at session start.
    /// Used to reject a Change Tracking value from a different database.
    /// </summary>
    public int? StartGoldItemsObjectId { get; private set; }

    /// <summary>
    /// SQL Server database id of the Change Tracking baseline.
    /// </summary>
    public int? StartDatabaseId { get; private set; }

    /// <summary>
    /// سطور الجرد / Audit lines
    /// </summary>
    public IReadOnlyCollection<InventoryAuditLine> Lines => _lines.AsReadOnly();

    /// <summary>
    /// Lines are only added through AddLine; the public view is read-only so callers cannot remove
    /// lines.
    /// </summary>
    private readonly List<InventoryAuditLine> _lines = new();

    private InventoryAuditSession() { } // For EF Core

    /// <summary>
    /// إنشاء جلسة جرد جديدة / Create new audit session
    /// </summary>
    public InventoryAuditSession(string sessionNumber, string? notes = "")
    {
        // StartDate is taken in UTC at creation, not when the first line is scanned.
        SessionNumber = sessionNumber;
        StartDate = DateTime.UtcNow;
        Status = InventoryAuditSessionStatus.InProgress;
        Notes = notes;
    }

    /// <summary>
    /// Call only after every snapshot line has been added; nothing here checks that they were.
    /// </summary>
    public void MarkCompleteSnapshot()
        => SnapshotVersion = CompleteSnapshotVersion;

    public void RecordChangeTrackingBaseline(long version, int goldItemsObjectId, int databaseId)
    {
        // Zero is a valid tracking version, but object and database ids must be positive.
        if (version < 0)
            throw new ArgumentOutOfRangeException(nameof(version));
        if (goldItemsObjectId <= 0)
            throw new ArgumentOutOfRangeException(nameof(goldItemsObjectId));
        if (databaseId <= 0)
            throw new ArgumentOutOfRangeException(nameof(databaseId));
        // The baseline is write-once: if any one of the three values is already set the call
        // fails, so the three are always set together.
        if (StartChangeTrackingVersion.HasValue
            || StartGoldItemsObjectId.HasValue
            || StartDatabaseId.HasValue)
            throw new InvalidOperationException(
                "لا يمكن استبدال خط أساس Change Tracking بعد تسجيله.");

        StartChangeTrackingVersion = version;
        StartGoldItemsObjectId = goldItemsObjectId;
        StartDatabaseId = databaseId;
    }

    /// <summary>
    /// Only touches UpdatedAt, marking activity on the session without changing its totals or
    /// status.
    /// </summary>
    public void RecordObservationSaved()
        => UpdatedAt = DateTime.UtcNow;

    /// <summary>
    /// إضافة سطر جرد / Add audit line
    /// </summary>
    public void AddLine(InventoryAuditLine line)
    {
        _lines.Add(line);
    }

    /// <summary>
    /// إكمال الجلسة / Complete session
    /// </summary>
    public void CompleteSession(decimal expectedWeight, decimal scannedWeight, int expectedItems, int scannedItems)
    {
        // There is no status check here, unlike CloseCountWithDifferences, so a cancelled or
        // pending session can be overwritten as Completed.
        Status = InventoryAuditSessionStatus.Completed;
        EndDate = DateTime.UtcNow;
        TotalExpectedWeight = expectedWeight;
        TotalScannedWeight = scannedWeight;
        TotalItemsExpected = expectedItems;
        TotalItemsScanned = scannedItems;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// إلغاء الجلسة / Cancel session
    /// </summary>
    public void CancelSession()
    {
        Status = InventoryAuditSessionStatus.Cancelled;
        EndDate = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Close a count with differences as PendingSettlement — saves observed totals
    /// for the director to settle separately with their accounting entry.
    /// Can only transition from InProgress (immutable count).
    /// </summary>
    public void CloseCountWithDifferences(int expectedPieces, int scannedPieces, decimal expectedWeight, decimal measuredWeight)
    {
        // Only an open count can move to PendingSettlement; a second call throws instead of
        // replacing the saved totals.
        if (Status != InventoryAuditSessionStatus.InProgress)
            throw new InvalidOperationException("جلسة العد ليست مفتوحة.");

        Status = InventoryAuditSessionStatus.PendingSettlement;
        // EndDate and UpdatedAt get the same instant.
        UpdatedAt = EndDate = DateTime.UtcNow;
        TotalItemsExpected = expectedPieces;
        TotalItemsScanned = scannedPieces;
        TotalExpectedWeight = expectedWeight;
        TotalScannedWeight = measuredWeight;
    }
}
