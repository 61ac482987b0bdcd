/*
 * Values an audit discrepancy line for settlement. Evaluate first rejects any candidate whose
 * snapshot is not trusted. It then values only two cases: a single unscanned non-bulk piece at its
 * full snapshot purchase price, and a bulk shortage in proportion to the weight lost. Every other
 * status, including Extra, ends in Block. Block returns a non-valuable, zero-amount result that
 * carries a reason.
 */
using ZalvoFen.Domain.Entities;
using MediatR;

namespace ZalvoFen.Application.Features.InventoryAudit.Commands;

public sealed record InventoryAuditSettlementCandidate(
    bool IsBulkItem,
    AuditLineStatus Status,
    int ExpectedPieces,
    int ScannedPieces,
    decimal ExpectedGrossWeight,
    decimal? ActualGrossWeight,
    bool IsWeightMeasured,
    decimal? SnapshotNetWeight,
    decimal? SnapshotPurchasePrice,
    decimal? CurrentLaborCost,
    decimal? CurrentStoneCost,
    decimal? CurrentGrossWeight,
    decimal? CurrentNetWeight,
    bool IsTrustedSnapshot);

/// <summary>
/// IsReviewValuable false means the line was blocked. A valued Pending line still carries a
/// non-null BlockReason.
/// </summary>
public sealed record InventoryAuditSettlementValuation(
    bool IsReviewValuable,
    decimal AmountIQD,
    decimal MissingNetWeight,
    string? BlockReason);

public static class InventoryAuditSettlementPolicy
{
    public static InventoryAuditSettlementValuation Evaluate(
        InventoryAuditSettlementCandidate candidate)
    {
        if (!candidate.IsTrustedSnapshot)
            return Block("لقطة الجرد أو RowVersion غير موثوقة.");

        // Covers one expected piece of a non-bulk item with nothing scanned.
        if ((candidate.Status is AuditLineStatus.Missing or AuditLineStatus.Pending)
            && !candidate.IsBulkItem
            && candidate.ExpectedPieces == 1
            && candidate.ScannedPieces == 0)
        {
            // The pattern "is not > 0" also matches null, so a missing snapshot value blocks just
            // as zero or a negative value does.
            if (candidate.SnapshotNetWeight is not > 0
                || candidate.SnapshotPurchasePrice is not > 0)
            {
                return Block("لا تتوفر تكلفة شراء أو وزن صافٍ موثوق للصنف المفقود.");
            }

            // A Missing line (loss already recorded) needs no further confirmation; a Pending
            // (unscanned) line is still valued but carries a reason asking for confirmation before
            // posting.
            var confirmedByOperator = candidate.Status == AuditLineStatus.Missing;
            // The loss is the whole purchase price, rounded to two decimals, and the whole
            // snapshot net weight counts as missing.
            return new(
                true,
                decimal.Round(candidate.SnapshotPurchasePrice.Value, 2),
                candidate.SnapshotNetWeight.Value,
                confirmedByOperator
                    ? null
                    : "لم تُمسح القطعة؛ يلزم أن يؤكد المسؤول أنها مفقودة قبل الترحيل.");
        }

        if (candidate.Status == AuditLineStatus.Shortage
            && candidate.IsBulkItem)
        {
            if (!candidate.IsWeightMeasured || candidate.ActualGrossWeight is null)
                return Block("نقص الصينية يحتاج وزناً فعلياً مقاساً.");

            // The scanned count must stay below the expected count: with 3 expected, only 0 to 2
            // pass.
            if (candidate.ScannedPieces < 0
                || candidate.ScannedPieces >= candidate.ExpectedPieces)
            {
                return Block("عدد النقص في الصينية غير صالح.");
            }

            if (candidate.SnapshotNetWeight is not > 0
                || candidate.SnapshotPurchasePrice is not > 0)
            {
                return Block("لا تتوفر تكلفة شراء أو وزن صافٍ موثوق للصينية.");
            }

            // Gross weight can stand in for gold weight only when there are no stones or labor and
            // gross, current net and snapshot net all match. A null current cost or weight
            // compares unequal, so it also blocks.
            if (candidate.CurrentStoneCost != 0m
                || candidate.CurrentLaborCost != 0m
                || candidate.CurrentGrossWeight != candidate.ExpectedGrossWeight
                || candidate.CurrentNetWeight != candidate.SnapshotNetWeight
                || candidate.ExpectedGrossWeight != candidate.SnapshotNetWeight)
            {
                return Block("لا يمكن فصل وزن الذهب عن الأحجار أو المصنعية وفق بيانات الصينية الحالية.");
            }

            if (candidate.ActualGrossWeight < 0m
                || candidate.ActualGrossWeight > candidate.ExpectedGrossWeight)
            {
                return Block("الوزن المقاس خارج نطاق الوزن المتوقع.");
            }

            // Example: snapshot net 20, measured 15, price 1,000,000 gives a shortage of 5 and an
            // amount of 1,000,000 × 5 / 20 = 250,000.
            var shortageWeight = candidate.SnapshotNetWeight.Value - candidate.ActualGrossWeight.Value;
            if (shortageWeight <= 0)
                return Block("الوزن المقاس لا يثبت نقصاً موجباً.");

            var amount = decimal.Round(
                candidate.SnapshotPurchasePrice.Value * shortageWeight / candidate.SnapshotNetWeight.Value,
                2);
            // Rounding to two decimals can bring a very small shortage down to zero.
            if (amount <= 0)
                return Block("نتجت قيمة تكلفة غير موجبة؛ لا يمكن ترحيلها.");

            return new(true, amount, shortageWeight, null);
        }

        if (candidate.Status == AuditLineStatus.Extra)
            return Block("الزيادة تحتاج مادة موثقة وملكية وتقييماً معتمداً؛ لم تُنشأ قيمة تلقائية.");

        // Reached by non-bulk shortages, multi-piece missing lines and any other status.
        return Block("حالة الفرق لا تطابق سياسة تسوية آمنة معتمدة.");
    }

    private static InventoryAuditSettlementValuation Block(string reason)
        => new(false, 0m, 0m, reason);
}
