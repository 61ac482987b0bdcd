using ZalvoFen.Domain.Entities;

namespace ZalvoFen.Application.Features.InventoryAudit.Commands;

public static class InventoryAuditSnapshotBaseline
{
    /// <summary>Requires the new transaction-bound baseline plus a product
    /// backup captured inside that same immutable line row.</summary>
    public static bool HasCompleteBaseline(InventoryAuditSession session, InventoryAuditLine line) =>
        session.SnapshotVersion >= 2 && line.HasTrustedSnapshot;
}
