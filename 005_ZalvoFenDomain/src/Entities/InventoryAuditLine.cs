using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Domain.Entities;

/// <summary>
/// سطر جرد فردي - يمثل عنصر ذهب واحد مع نتائج المسح
/// Individual audit line - represents one gold item with scan results
/// </summary>
public class InventoryAuditLine : BaseEntity
{
    /// <summary>
    /// معرّف جلسة الجرد / Audit Session ID
    /// </summary>
    public Guid AuditSessionId { get; private set; }

    /// <summary>
    /// معرّف عنصر الذهب / Gold Item ID
    /// </summary>
    public Guid GoldItemId { get; private set; }

    /// <summary>
    /// سجل الصنف / Item barcode
    /// </summary>
    public string ItemBarcode { get; private set; } = null!;

    /// <summary>
    /// اسم الصنف / Product name
    /// </summary>
    public string ProductName { get; private set; } = null!;

    /// <summary>
    /// هل الصنف بالعدد؟ / Is bulk item
    /// </summary>
    public bool IsBulkItem { get; private set; }

    /// <summary>
    /// الوزن المتوقع (قبل الجرد) / Expected weight before audit
    /// </summary>
    public decimal ExpectedWeight { get; private set; }

    /// <summary>
    /// الوزن الفعلي من المسح / Actual weight scanned
    /// </summary>
    public decimal ScannedWeight { get; private set; }

    /// <summary>
    /// هل تم قياس الوزن يدوياً؟ / Was weight manually measured
    /// </summary>
    public bool? IsWeightMeasured { get; private set; }

    /// <summary>
    /// الفرق في الوزن / Weight variance (Measured - Expected)
    /// </summary>
    public decimal VarianceWeight => ScannedWeight - ExpectedWeight;

    /// <summary>
    /// عدد القطعة المتوقعة / Expected pieces (for bulk items)
    /// </summary>
    public int ExpectedPieces { get; private set; }

    /// <summary>
    /// عدد القطعة المسحوبة / Scanned pieces (for bulk items)
    /// </summary>
    public int ScannedPieces { get; private set; }

    /// <summary>
    /// حالة السطر / Line status
    /// </summary>
    public AuditLineStatus Status { get; private set; }

    /// <summary>
    /// العيار / Karat
    /// </summary>
    public int Karat { get; private set; }

    /// <summary>
    /// النقاوة / Purity
    /// </summary>
    public decimal Purity { get; private set; }

    /// <summary>
    /// النسخة الموثوقة: صافي الوزن / Snapshot net weight
    /// </summary>
    public decimal? SnapshotNetWeight { get; private set; }
    
    /// <summary>
    /// النسخة الموثوقة: سعر الشراء / Snapshot purchase price
    /// </summary>
    public decimal? SnapshotPurchasePrice { get; private set; }
    
    /// <summary>
    /// النسخة الموثوقة: حالة الموقع / Snapshot location status
    /// </summary>
    public LocationStatus? SnapshotLocationStatus { get; private set; }
    
    /// <summary>
    /// إصدار GoldItem وقت التسجيل (للكشف عن التغيير) / RowVersion at snapshot time for change detection
    /// </summary>
    public byte[]? SnapshotRowVersion { get; private set; }

    /// <summary>
    /// إصدار السجل الذي عُدَّ فعلاً أثناء كل مسحة.
    /// يستخدم لرفض التقفيل إذا تغيّر الصنف بعد عدّه.
    /// </summary>
    public byte[]? ScannedItemRowVersion { get; private set; }

    /// <summary>
    /// هل أُضيف هذا السطر بعد إنشاء نسخة الجرد المعقدة؟
    /// يمنع احتساب عنصر جديد كمفقود أو عجز محاسبي.
    /// </summary>
    public bool? IsAddedAfterSnapshot { get; private set; }

    /// <summary>
    /// هل يحتوي هذا السطر على نسخة بداية موثوقة؟
    /// السطور القديمة المنشأة قبل v2 تبقى بلا هذه الحقول ويجب عدها كمراجعة.
    /// </summary>
    public bool HasTrustedSnapshot
        => IsAddedAfterSnapshot == false
           && SnapshotNetWeight.HasValue
           && SnapshotPurchasePrice.HasValue
           && SnapshotLocationStatus.HasValue
           && SnapshotRowVersion is { Length: > 0 };

    /// <summary>
    /// الجلسة الأم / Audit session
    /// </summary>
    public InventoryAuditSession AuditSession { get; private set; } = null!;

    private InventoryAuditLine() { } // For EF Core

    /// <summary>
    /// إنشاء سطر جرد جديد / Create new audit line
    /// </summary>
    public InventoryAuditLine(
        Guid auditSessionId,
        Guid goldItemId,
        string itemBarcode,
        string productName,
        bool isBulkItem,
        decimal expectedWeight,
        int expectedPieces,
        int karat = 21,
        decimal purity = 875m)
    {
        // The constructor leaves the line Pending with nothing scanned and IsAddedAfterSnapshot
        // null, so HasTrustedSnapshot is false until a factory sets the snapshot fields.
        AuditSessionId = auditSessionId;
        GoldItemId = goldItemId;
        ItemBarcode = itemBarcode;
        ProductName = productName;
        IsBulkItem = isBulkItem;
        ExpectedWeight = expectedWeight;
        ExpectedPieces = expectedPieces;
        // Scanned values start at zero, so VarianceWeight equals minus ExpectedWeight until
        // ScanItem runs.
        ScannedWeight = 0;
        ScannedPieces = 0;
        IsWeightMeasured = false;
        Status = AuditLineStatus.Pending;
        Karat = karat;
        Purity = purity;
        // Null is neither "from snapshot" nor "added after", which keeps lines built directly out
        // of HasTrustedSnapshot.
        IsAddedAfterSnapshot = null;
    }

    /// <summary>
    /// إنشاء سطر بلقطة الوزن والسعر والحالة وقت بدء الجرد.
    /// </summary>
    public static InventoryAuditLine FromSnapshot(
        Guid auditSessionId,
        GoldItem item)
    {
        // A line without a row version could never be checked for later changes, so the whole
        // session creation is refused rather than storing an untrusted baseline.
        if (item.RowVersion is not { Length: > 0 })
            throw new InvalidOperationException(
                $"لا يمكن تسجيل لقطة الصنف {item.Barcode}: نسخة السجل غير متاحة. لم تُنشأ جلسة الجرد.");

        // Serial items always expect exactly one piece; bulk items expect the item's PieceCount.
        return new InventoryAuditLine(
            auditSessionId,
            item.Id,
            item.Barcode,
            item.ProductName,
            item.IsBulkItem,
            item.GrossWeight,
            item.IsBulkItem ? item.PieceCount : 1,
            item.Karat,
            item.Purity)
        {
            SnapshotNetWeight = item.NetWeight,
            SnapshotPurchasePrice = item.PurchasePrice,
            SnapshotLocationStatus = item.LocationStatus,
            SnapshotRowVersion = (byte[])item.RowVersion.Clone(),
            IsAddedAfterSnapshot = false
        };
    }

    /// <summary>
    /// إنشاء سطر لصنف وصل بعد إنشاء النسخة. لقطته هي الوضع الحالي لأن الوضع المحاسبي
    /// لم يتغير بعد، لكن الصنف لا يُحتسب في العهدة (COSA) أو المفقود في الجلسة الناجحة.
    /// </summary>
    public static InventoryAuditLine ForPostSnapshotItem(
        Guid auditSessionId,
        GoldItem item)
        => new(
            auditSessionId,
            item.Id,
            item.Barcode,
            item.ProductName,
            item.IsBulkItem,
            item.GrossWeight,
            item.IsBulkItem ? item.PieceCount : 1,
            item.Karat,
            item.Purity)
        {
            IsAddedAfterSnapshot = true
        };

    /// <summary>
    /// تخزين إصدار السجل الذي عُدَّ فعلاً أثناء هذه المسحة.
    /// تحديث الوزن الصريح يمسك بالصنف ثم يستدعي هذه الدالة قبل أي حفظ.
    /// </summary>
    public void RecordScannedItemVersion(byte[]? rowVersion)
        => ScannedItemRowVersion = rowVersion is { Length: > 0 }
            ? rowVersion.ToArray()
            : null;

    /// <summary>
    /// تسجيل مسح العنصر / Record item scan
    /// </summary>
    public void ScanItem(decimal weight, int pieces, bool isWeightMeasured = true)
    {
        // Checks run before any field is written, so a rejected scan leaves the previous scan
        // result untouched.
        if (pieces < 0)
            throw new ArgumentOutOfRangeException(nameof(pieces), "عدد القطع لا يمكن أن يكون سالباً.");
        // Counting more pieces than expected is rejected outright, so a bulk line can never reach
        // Extra through its piece count, only through weight.
        if (pieces > ExpectedPieces)
            throw new InvalidOperationException($"العدد الفعلي ({pieces}) أكبر من العدد المتوقع ({ExpectedPieces}) للصنف {ItemBarcode}.");
        if (weight < 0)
            throw new ArgumentOutOfRangeException(nameof(weight), "الوزن لا يمكن أن يكون سالباً.");

        ScannedPieces = pieces;
        IsWeightMeasured = isWeightMeasured;

        // A serial item that is scanned at all counts as present: the passed weight and pieces are
        // ignored and the expected values are copied in.
        if (!IsBulkItem)
        {
            // For serial items, the scanned quantity must be exactly 1.
            ScannedWeight = ExpectedWeight;
            ScannedPieces = ExpectedPieces;
            IsWeightMeasured = false;
            Status = AuditLineStatus.Matched;
            UpdatedAt = DateTime.UtcNow;
            return;
        }

        // When weight was not measured the expected weight is assumed, so VarianceWeight is zero
        // and only the piece count can flag a difference.
        if (isWeightMeasured)
            ScannedWeight = weight;
        else
            ScannedWeight = ExpectedWeight;

        // بالعدد فقط / Count-only: if pieces were counted manually but weight was not measured
        if (IsBulkItem && !isWeightMeasured && pieces != ExpectedPieces)
        {
            Status = AuditLineStatus.CountOnlyNeedsReview;
            UpdatedAt = DateTime.UtcNow;
            return;
        }

        // A measured line with fewer pieces is a shortage whatever the weight says, even if the
        // weight matches.
        if (IsBulkItem && isWeightMeasured && pieces < ExpectedPieces)
        {
            Status = AuditLineStatus.Shortage;
            UpdatedAt = DateTime.UtcNow;
            return;
        }

        // بالوزن / Bulk item weighing evaluation
        if (IsBulkItem)
        {
            // Tolerance is 0.1 g either way. Example: expected 50.00, scanned 49.95, variance
            // -0.05, Matched; scanned 49.85, variance -0.15, Shortage; scanned 50.15 is Extra.
            if (Math.Abs(VarianceWeight) <= 0.1m && ExpectedPieces == ScannedPieces)
                Status = AuditLineStatus.Matched;
            else if (VarianceWeight < -0.1m)
                Status = AuditLineStatus.Shortage;
            else
                Status = AuditLineStatus.Extra;
        }
        else
        {
            // This branch is unreachable here because non-bulk lines already returned above.
            Status = AuditLineStatus.Matched;
        }

        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// وضع علامة كمفقود / Mark item as missing
    /// </summary>
    public void MarkAsMissing()
    {
        // Scan values stay as they were; only the status changes, so a previously scanned line
        // keeps its weights.
        Status = AuditLineStatus.Missing;
        UpdatedAt = DateTime.UtcNow;
    }
}
