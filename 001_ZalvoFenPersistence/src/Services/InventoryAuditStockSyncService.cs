/*
 * Applies an audit session's results to stock and restores recorded tray shortages by passing a
 * procedure name, a key, a row revision and the operator to ExecuteAsync. Each call also passes a
 * callback that adds its own parameters and a mapper for the result row. Outstanding shortages are
 * read with a direct SQL query.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using ZalvoFen.Application.Features.InventoryAudit.Commands;
using ZalvoFen.Persistence.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Persistence.Services;
public sealed partial class InventoryAuditStockSyncService : IInventoryAuditStockSyncService
{
    private readonly IDbContextFactory<ZalvoFenDbContext> _contextFactory;
    public InventoryAuditStockSyncService(IDbContextFactory<ZalvoFenDbContext> factory) => _contextFactory = factory;
    public Task<InventoryAuditStockSyncReceipt> ApplyAsync(Guid sessionId, byte[] revision, Guid operatorId, string archive, CancellationToken cancellationToken)
    {
        // A new id is generated on every call, so each attempt to apply a session gets a distinct
        // operation id.
        var operationId = Guid.NewGuid();
        return ExecuteAsync(InventoryAuditStockSyncSql.ApplyName, "@SessionId", sessionId, revision, operatorId, cmd =>
        {
            cmd.Parameters.Add("@OperationId", SqlDbType.UniqueIdentifier).Value = operationId;
            // Size -1 sends the archive as nvarchar(max).
            cmd.Parameters.Add("@Archive", SqlDbType.NVarChar, -1).Value = archive;
        }, reader => new InventoryAuditStockSyncReceipt(reader.GetInt32(0), reader.GetInt32(1), reader.GetInt32(2)), cancellationToken);
    }

    public async Task<IReadOnlyList<InventoryAuditTrayShortage>> ReadTrayShortagesAsync(CancellationToken cancellationToken)
    {
        // Each query gets its own context from the factory, which is disposed when the method
        // returns.
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // A null MissingWeight is prorated from the line's weight gap: expected 10 pieces, scanned
        // 6, weight gap 20.000 and 2 missing give 20.000 × 2/4 = 10.000; when the piece gap is
        // zero or less, the whole weight gap is used.
        return await db.Database.SqlQueryRaw<InventoryAuditTrayShortage>(@"SELECT n.AuditLineId,n.GoldItemId,l.ItemBarcode AS Barcode,l.ProductName,s.SessionNumber,
    n.MissingPieces,
    CAST(ISNULL(n.MissingWeight, ROUND((l.ExpectedWeight - l.ScannedWeight) * (CASE WHEN (l.ExpectedPieces - l.ScannedPieces) > 0 THEN CAST(n.MissingPieces AS decimal(18,3)) / (l.ExpectedPieces - l.ScannedPieces) ELSE 1 END), 3)) AS decimal(18,3)) AS MissingWeight,
    s.EndDate AS RecordedAt,g.RowVersion
FROM dbo.InventoryAuditTrayShortages n
JOIN dbo.InventoryAuditLines l ON l.Id=n.AuditLineId
JOIN dbo.InventoryAuditSessions s ON s.Id=l.AuditSessionId
JOIN dbo.GoldItems g ON g.Id=n.GoldItemId
WHERE n.RecoveredAt IS NULL AND n.MissingPieces > 0
ORDER BY s.EndDate DESC,l.ItemBarcode").ToListAsync(cancellationToken);
    }

    public Task<int> RestoreTrayShortageAsync(Guid auditLineId, byte[] revision, Guid operatorId, int? piecesToRestore = null, decimal? weightToRestore = null, CancellationToken cancellationToken = default)
        => ExecuteAsync(InventoryAuditStockSyncSql.RecoverName, "@AuditLineId", auditLineId, revision, operatorId, cmd =>
        {
            // Null, zero or negative amounts leave the parameter out rather than sending it.
            if (piecesToRestore is > 0)
                cmd.Parameters.Add("@PiecesToRestore", SqlDbType.Int).Value = piecesToRestore.Value;
            if (weightToRestore is > 0m)
                cmd.Parameters.Add("@WeightToRestore", SqlDbType.Decimal).Value = weightToRestore.Value;
        }, reader => reader.GetInt32(0), cancellationToken);
}
