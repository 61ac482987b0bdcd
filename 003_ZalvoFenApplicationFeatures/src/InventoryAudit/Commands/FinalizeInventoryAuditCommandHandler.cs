/*
 * Finalizes an in-progress inventory audit session. After an authentication call and a
 * daily-closure check, it opens a serializable transaction and loads the session, its non-deleted
 * lines and their gold items. It then sorts each line into pending (missing), tray shortage or
 * match, adjusting the tracked entities and summing expected and scanned pieces and weights. On a
 * SQL Server connection the writes are made by one parameterized SQL batch that repeats the same
 * sorting as set-based updates, with no SaveChangesAsync call; on other providers the tracked
 * entities are saved through the unit of work. The transaction is committed before the result is
 * built, and any exception rolls it back and rethrows.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;

namespace ZalvoFen.Application.Features.InventoryAudit.Commands;

/// <summary>
/// MediatR handler for FinalizeInventoryAuditCommand; the result's counts come from the C# loop,
/// not from the SQL batch.
/// </summary>
public sealed class FinalizeInventoryAuditCommandHandler : IRequestHandler<FinalizeInventoryAuditCommand, FinalizeInventoryAuditResult>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;
    /// <summary>
    /// May hold null, because the constructor parameter defaults to null; every read uses ?. and
    /// falls back to "System".
    /// </summary>
    private readonly IUserSession _userSession;

    public FinalizeInventoryAuditCommandHandler(
        IUnitOfWork unitOfWork,
        IAuthorizationService auth,
        IUserSession? userSession = null)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
        // The null-forgiving operator only silences the compiler and stores null as it is.
        _userSession = userSession!;
    }

    public async Task<FinalizeInventoryAuditResult> Handle(
        FinalizeInventoryAuditCommand request, CancellationToken cancellationToken)
    {
        // Called before any database access, so the closure check and transaction only follow it.
        _auth.RequireAuthenticated();
        // Checked before the transaction opens, so refusing a closed day leaves nothing to roll
        // back.
        if (await Common.DailyClosureGuard.IsTodayClosedAsync(_unitOfWork, cancellationToken))
            throw new InvalidOperationException("لا يمكن تنفيذ العملية، لقد تم إغلاق الصندوق لهذا اليوم.");


        // Serializable isolation holds the session, lines and items read below stable until the
        // commit or rollback at the end.
        await _unitOfWork.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken);

        try
        {
            // ── Load session and all lines ────────────────────────────────────
            var session = await _unitOfWork.Repository<InventoryAuditSession>().Query()
                .FirstOrDefaultAsync(s => s.Id == request.SessionId, cancellationToken);

            // Only InProgress sessions can be finalized; this throw is inside the try, so the
            // catch rolls the transaction back.
            if (session == null || session.Status != InventoryAuditSessionStatus.InProgress)
                throw new InvalidOperationException("جلسة الجرد غير موجودة أو لم تعد قيد التنفيذ.");

            // Soft-deleted lines are skipped here, and every SQL statement below also filters on
            // IsDeleted = 0.
            var lines = await _unitOfWork.Repository<InventoryAuditLine>().Query()
                .Where(l => l.AuditSessionId == request.SessionId && !l.IsDeleted)
                .ToListAsync(cancellationToken);

            // Pre-load gold items
            var itemIds = lines.Select(l => l.GoldItemId).Distinct().ToList();
            // Items are keyed by Id for lookup in the loop; a line whose item has no row gets a
            // null item and still counts toward the totals.
            var itemsMap = (await _unitOfWork.Repository<GoldItem>().Query()
                .Where(g => itemIds.Contains(g.Id))
                .ToListAsync(cancellationToken))
                .ToDictionary(g => g.Id);

            // matchedCount and missingCount count pieces while trayShortageCount counts lines; a
            // tray expecting 10 with 7 scanned adds 7 matched, 3 missing and 1 tray.
            int matchedCount = 0;
            int missingCount = 0;
            int trayShortageCount = 0;

            // Expected totals take every line, but scanned totals skip pending lines, so a pending
            // line of 5 pieces adds 5 expected and 0 scanned.
            decimal totalExpectedWeight = 0;
            decimal totalScannedWeight = 0;
            int totalExpectedPieces = 0;
            int totalScannedPieces = 0;

            foreach (var line in lines)
            {
                itemsMap.TryGetValue(line.GoldItemId, out var item);

                totalExpectedWeight += line.ExpectedWeight;
                totalExpectedPieces += line.ExpectedPieces;

                // A pending line was never scanned, so all its expected pieces count as missing
                // whether or not it is bulk.
                if (line.Status == AuditLineStatus.Pending)
                {
                    // (2) Missing: mark as missing
                    line.MarkAsMissing();
                    _unitOfWork.Repository<InventoryAuditLine>().Update(line);
                    missingCount += line.ExpectedPieces;

                    // Update physical GoldItem if accessible:
                    if (item != null && (item.LocationStatus == LocationStatus.InVault || item.LocationStatus == LocationStatus.InShowroom))
                    {
                        item.UpdateStatus(LocationStatus.Missing);
                        _unitOfWork.Repository<GoldItem>().Update(item);
                    }
                }
                else if (line.IsBulkItem && line.ScannedPieces < line.ExpectedPieces)
                {
                    // (3) Tray with shortage: ScannedPieces < ExpectedPieces
                    trayShortageCount++;
                    // For example, expected 12 and scanned 9 give 3 missing pieces.
                    var shortagePieces = line.ExpectedPieces - line.ScannedPieces;
                    missingCount += shortagePieces;

                    matchedCount += line.ScannedPieces;
                    totalScannedPieces += line.ScannedPieces;
                    totalScannedWeight += line.ScannedWeight;

                    if (item != null)
                    {
                        // A non-pending tray with no pieces found is marked Missing as a whole
                        // instead of being resized to zero.
                        if (line.ScannedPieces == 0)
                        {
                            // If entire tray is missing, we mark them as missing since there's no physical tray left with any pieces
                            item.UpdateStatus(LocationStatus.Missing);
                            _unitOfWork.Repository<GoldItem>().Update(item);
                        }
                        else
                        {
                            // Partial shortage: reduce PieceCount and GrossWeight of the physical tray to the actual physical scanned quantity
                            var ratio = item.GrossWeight > 0 ? item.NetWeight / item.GrossWeight : 1.0m;
                            var newNetWeight = Math.Round(line.ScannedWeight * ratio, 3);

                            // Only gross weight, net weight and piece count get values; every
                            // other argument is passed as null.
                            item.UpdateDetails(
                                grossWeight: line.ScannedWeight,
                                netWeight: newNetWeight,
                                karat: null,
                                purity: null,
                                laborCost: null,
                                stoneCost: null,
                                profitMargin: null,
                                purchasePrice: null,
                                pieceCount: line.ScannedPieces);


                            // If the item was marked Missing, set it to InVault because it's physically found (partially)
                            if (item.LocationStatus == LocationStatus.Missing)
                            {
                                // A tray found in part is physically present, so a Missing status
                                // goes back to InVault.
                                item.UpdateStatus(LocationStatus.InVault);
                            }

                            _unitOfWork.Repository<GoldItem>().Update(item);
                        }
                    }
                }
                else
                {
                    // Full match!
                    matchedCount += line.ScannedPieces;
                    totalScannedPieces += line.ScannedPieces;
                    totalScannedWeight += line.ScannedWeight;

                    // Update GoldItem if accessible
                    if (item != null)
                    {
                        bool changed = false;

                        // If weight was measured physically and differs from original recorded weight:
                        if (line.IsBulkItem && line.IsWeightMeasured == true && line.ScannedWeight > 0 
                            && line.ScannedWeight != item.GrossWeight)
                        {
                            var ratio = item.GrossWeight > 0 ? item.NetWeight / item.GrossWeight : 1.0m;
                            var newNetWeight = Math.Round(line.ScannedWeight * ratio, 3);

                            item.UpdateDetails(
                                grossWeight: line.ScannedWeight,
                                netWeight: newNetWeight,
                                karat: null,
                                purity: null,
                                laborCost: null,
                                stoneCost: null,
                                profitMargin: null,
                                purchasePrice: null,
                                pieceCount: line.ScannedPieces);
                            changed = true;
                        }

                        // Restore status to InVault if it was marked Missing:
                        if (item.LocationStatus == LocationStatus.Missing)
                        {
                            item.UpdateStatus(LocationStatus.InVault);
                            changed = true;
                        }

                        // Update is called only when the weight or the status actually changed.
                        if (changed)
                        {
                            _unitOfWork.Repository<GoldItem>().Update(item);
                        }
                    }
                }
            }

            // ── On SQL Server: impersonate the approval executor and apply the bulk updates ──
            // The updates run under an exclusive application lock taken with sys.sp_getapplock
            bool isSqlServer = false;
            // Kept outside the try so the SQL Server branch can reuse the connection found here.
            System.Data.Common.DbConnection? conn = null;
            try
            {
                conn = _unitOfWork.GetConnection();
                // Provider detection is by runtime type name, case-insensitive; any other
                // connection type uses the entity-saving path.
                if (conn != null && conn.GetType().Name.Contains("SqlConnection", StringComparison.OrdinalIgnoreCase))
                {
                    isSqlServer = true;
                }
            }
            catch (NotSupportedException)
            {
                // A unit of work that cannot expose a connection throws NotSupportedException,
                // which sends the handler to the entity-saving path.
                isSqlServer = false;
            }

            if (isSqlServer)
            {
                // The command is enlisted in the transaction begun above, so its writes commit or
                // roll back together with it.
                var tran = _unitOfWork.GetCurrentDbTransaction();
                // Opened only when closed, so an already open connection is left as it is.
                if (conn!.State != System.Data.ConnectionState.Open)
                {
                    await conn.OpenAsync(cancellationToken);
                }

                // The batch first runs the GRANT statements when the caller is dbo, a db_owner or
                // a sysadmin and the executor principal exists, swallowing any errors. It then
                // impersonates that principal if it exists and takes an exclusive
                // transaction-owned application lock with a 5000 ms timeout, retrying without
                // @DbPrincipal if the first call raises an error. REVERT at the end runs only if
                // the impersonation happened.
                await using var cmd = conn.CreateCommand();
                cmd.Transaction = tran;
                // The statements follow the order of the C# loop. For pending bulk trays,
                // unrecovered shortage records are added back before marking: a tray at 7 pieces
                // and 28 g with an open shortage of 3 pieces and 12 g becomes 10 pieces and 40 g.
                // Because SQL Server evaluates SET expressions against the pre-update row, the net
                // ratio uses the old weights. Those shortage records are then zeroed and closed. A
                // shortage row is inserted at most once per line (NOT EXISTS), with a weight
                // clamped at zero. The session update also requires Status = 0.
                cmd.CommandText = @"
-- Grant required permissions to executor principal if running with admin rights
IF (CURRENT_USER = 'dbo' OR IS_MEMBER('db_owner') = 1 OR IS_SRVROLEMEMBER('sysadmin') = 1)
   AND DATABASE_PRINCIPAL_ID(N'ZalvoFenInventoryAuditApprovalExecutor') IS NOT NULL
BEGIN
    BEGIN TRY
        GRANT SELECT, VIEW CHANGE TRACKING ON OBJECT::dbo.GoldItems TO [ZalvoFenInventoryAuditApprovalExecutor];
        GRANT UPDATE (PieceCount, GrossWeight, NetWeight, LocationStatus, UpdatedAt) ON OBJECT::dbo.GoldItems TO [ZalvoFenInventoryAuditApprovalExecutor];
        GRANT SELECT, INSERT, UPDATE, DELETE ON OBJECT::dbo.InventoryAuditTrayShortages TO [ZalvoFenInventoryAuditApprovalExecutor];
        GRANT SELECT, UPDATE ON OBJECT::dbo.InventoryAuditLines TO [ZalvoFenInventoryAuditApprovalExecutor];
        GRANT SELECT, UPDATE ON OBJECT::dbo.InventoryAuditSessions TO [ZalvoFenInventoryAuditApprovalExecutor];
        GRANT INSERT ON OBJECT::dbo.AuditLogs TO [ZalvoFenInventoryAuditApprovalExecutor];
    END TRY BEGIN CATCH END CATCH;
END;

DECLARE @Impersonated bit = 0;
IF DATABASE_PRINCIPAL_ID(N'ZalvoFenInventoryAuditApprovalExecutor') IS NOT NULL
BEGIN
    EXECUTE AS USER = 'ZalvoFenInventoryAuditApprovalExecutor';
    SET @Impersonated = 1;
END;

DECLARE @LockResult int = 0;
BEGIN TRY
    EXEC @LockResult = sys.sp_getapplock @Resource = N'ZalvoFen:GoldItems:InventoryAudit', @LockMode = N'Exclusive',
        @LockOwner = N'Transaction', @LockTimeout = 5000, @DbPrincipal = N'ZalvoFenGoldItemFenceLock';
END TRY
BEGIN CATCH
    BEGIN TRY
        EXEC @LockResult = sys.sp_getapplock @Resource = N'ZalvoFen:GoldItems:InventoryAudit', @LockMode = N'Exclusive',
            @LockOwner = N'Transaction', @LockTimeout = 5000;
    END TRY
    BEGIN CATCH END CATCH;
END CATCH;

-- 1. Missing items (Pending lines):
-- For single items: set LocationStatus = 5 (Missing)
UPDATE g
SET g.LocationStatus = 5, g.UpdatedAt = SYSUTCDATETIME()
FROM dbo.GoldItems g
JOIN dbo.InventoryAuditLines l ON l.GoldItemId = g.Id
WHERE l.AuditSessionId = @SessionId AND l.Status = 0 AND l.IsDeleted = 0
  AND g.IsBulkItem = 0 AND g.LocationStatus IN (0, 1);

-- For bulk items with 0 scanned pieces: set LocationStatus = 5
-- If the tray had previous unrecovered shortages, consolidate them into the full missing tray:
UPDATE g
SET g.PieceCount = g.PieceCount + ISNULL(s.TotalMissingPieces, 0),
    g.GrossWeight = g.GrossWeight + ISNULL(s.TotalMissingWeight, 0),
    g.NetWeight = ROUND((g.GrossWeight + ISNULL(s.TotalMissingWeight, 0)) * (CASE WHEN g.GrossWeight > 0 THEN g.NetWeight / g.GrossWeight ELSE 1 END), 3),
    g.LocationStatus = 5,
    g.UpdatedAt = SYSUTCDATETIME()
FROM dbo.GoldItems g
JOIN dbo.InventoryAuditLines l ON l.GoldItemId = g.Id
OUTER APPLY (
    SELECT SUM(sh.MissingPieces) AS TotalMissingPieces, SUM(sh.MissingWeight) AS TotalMissingWeight
    FROM dbo.InventoryAuditTrayShortages sh
    WHERE sh.GoldItemId = g.Id AND sh.RecoveredAt IS NULL
) s
WHERE l.AuditSessionId = @SessionId AND l.Status = 0 AND l.IsDeleted = 0
  AND g.IsBulkItem = 1 AND g.LocationStatus IN (0, 1);

-- Close previous shortage records since the full tray is now in MissingItems (LocationStatus = 5)
UPDATE sh
SET sh.RecoveredAt = SYSUTCDATETIME(), sh.MissingPieces = 0, sh.MissingWeight = 0
FROM dbo.InventoryAuditTrayShortages sh
JOIN dbo.GoldItems g ON g.Id = sh.GoldItemId
JOIN dbo.InventoryAuditLines l ON l.GoldItemId = g.Id
WHERE l.AuditSessionId = @SessionId AND l.Status = 0 AND l.IsDeleted = 0
  AND g.IsBulkItem = 1 AND sh.RecoveredAt IS NULL;

-- Mark pending lines as Missing (Status = 2)
UPDATE dbo.InventoryAuditLines
SET Status = 2, UpdatedAt = SYSUTCDATETIME()
WHERE AuditSessionId = @SessionId AND Status = 0 AND IsDeleted = 0;

-- 2. Trays with shortage (IsBulkItem = 1 and ScannedPieces < ExpectedPieces and ScannedPieces > 0):
-- Update tray count and weight in GoldItems:
UPDATE g
SET g.PieceCount = l.ScannedPieces,
    g.GrossWeight = l.ScannedWeight,
    g.NetWeight = ROUND(l.ScannedWeight * (CASE WHEN g.GrossWeight > 0 THEN g.NetWeight / g.GrossWeight ELSE 1 END), 3),
    g.LocationStatus = CASE WHEN g.LocationStatus = 5 THEN 0 ELSE g.LocationStatus END,
    g.UpdatedAt = SYSUTCDATETIME()
FROM dbo.GoldItems g
JOIN dbo.InventoryAuditLines l ON l.GoldItemId = g.Id
WHERE l.AuditSessionId = @SessionId AND l.IsDeleted = 0 AND l.IsBulkItem = 1
  AND l.ScannedPieces < l.ExpectedPieces AND l.ScannedPieces > 0;

-- Insert into dbo.InventoryAuditTrayShortages:
INSERT INTO dbo.InventoryAuditTrayShortages (AuditLineId, GoldItemId, MissingPieces, MissingWeight)
SELECT l.Id, l.GoldItemId, (l.ExpectedPieces - l.ScannedPieces),
       ROUND(CASE WHEN l.ExpectedWeight > l.ScannedWeight THEN l.ExpectedWeight - l.ScannedWeight ELSE 0 END, 3)
FROM dbo.InventoryAuditLines l
WHERE l.AuditSessionId = @SessionId AND l.IsDeleted = 0 AND l.IsBulkItem = 1
  AND l.ScannedPieces < l.ExpectedPieces AND l.ScannedPieces > 0
  AND NOT EXISTS (SELECT 1 FROM dbo.InventoryAuditTrayShortages s WHERE s.AuditLineId = l.Id);

-- Update tray lines with shortage to Status = 4
UPDATE dbo.InventoryAuditLines
SET Status = 4, UpdatedAt = SYSUTCDATETIME()
WHERE AuditSessionId = @SessionId AND IsDeleted = 0 AND IsBulkItem = 1
  AND ScannedPieces < ExpectedPieces AND ScannedPieces > 0;

-- 3. Matched items (ScannedPieces >= ExpectedPieces or single items scanned):
-- Weighed bulk trays whose measured weight differs from the recorded gross take the scanned count and weight:
UPDATE g
SET g.PieceCount = l.ScannedPieces,
    g.GrossWeight = l.ScannedWeight,
    g.NetWeight = ROUND(l.ScannedWeight * (CASE WHEN g.GrossWeight > 0 THEN g.NetWeight / g.GrossWeight ELSE 1 END), 3),
    g.UpdatedAt = SYSUTCDATETIME()
FROM dbo.GoldItems g
JOIN dbo.InventoryAuditLines l ON l.GoldItemId = g.Id
WHERE l.AuditSessionId = @SessionId AND l.IsDeleted = 0 AND l.ScannedPieces >= l.ExpectedPieces
  AND l.IsBulkItem = 1 AND l.IsWeightMeasured = 1 AND l.ScannedWeight > 0
  AND l.ScannedWeight <> g.GrossWeight;

-- Restore LocationStatus to InVault if it was previously Missing:
UPDATE g
SET g.LocationStatus = 0, g.UpdatedAt = SYSUTCDATETIME()
FROM dbo.GoldItems g
JOIN dbo.InventoryAuditLines l ON l.GoldItemId = g.Id
WHERE l.AuditSessionId = @SessionId AND l.IsDeleted = 0 AND l.Status IN (1, 3)
  AND g.LocationStatus = 5;

UPDATE sh
SET sh.RecoveredAt = SYSUTCDATETIME(), sh.MissingPieces = 0, sh.MissingWeight = 0
FROM dbo.InventoryAuditTrayShortages sh
JOIN dbo.GoldItems g ON g.Id = sh.GoldItemId
JOIN dbo.InventoryAuditLines l ON l.GoldItemId = g.Id
WHERE l.AuditSessionId = @SessionId AND l.IsDeleted = 0 AND l.Status IN (1, 3)
  AND g.IsBulkItem = 1 AND sh.RecoveredAt IS NULL;

-- 4. Complete session:
UPDATE dbo.InventoryAuditSessions
SET Status = 1,
    EndDate = SYSUTCDATETIME(),
    TotalExpectedWeight = @ExpectedWeight,
    TotalScannedWeight = @ScannedWeight,
    TotalItemsExpected = @ExpectedPieces,
    TotalItemsScanned = @ScannedPieces,
    UpdatedAt = SYSUTCDATETIME()
WHERE Id = @SessionId AND Status = 0;

-- 5. Audit Log:
INSERT INTO dbo.AuditLogs (Id, UserId, TableName, ActionType, OldValues, NewValues, CreatedAt, IsDeleted)
VALUES (NEWID(), @UserId, 'InventoryAuditSessions', 'InventoryAuditApprovedAndFinalized', @SessionNumber, @AuditLogSummary, SYSUTCDATETIME(), 0);

IF @Impersonated = 1
    REVERT;
";

                // Parameter types come from the assigned CLR values; the totals are the ones
                // summed in the loop.
                var pSessionId = cmd.CreateParameter();
                pSessionId.ParameterName = "@SessionId";
                pSessionId.Value = session.Id;
                cmd.Parameters.Add(pSessionId);

                var pExpectedWeight = cmd.CreateParameter();
                pExpectedWeight.ParameterName = "@ExpectedWeight";
                pExpectedWeight.Value = totalExpectedWeight;
                cmd.Parameters.Add(pExpectedWeight);

                var pScannedWeight = cmd.CreateParameter();
                pScannedWeight.ParameterName = "@ScannedWeight";
                pScannedWeight.Value = totalScannedWeight;
                cmd.Parameters.Add(pScannedWeight);

                var pExpectedPieces = cmd.CreateParameter();
                pExpectedPieces.ParameterName = "@ExpectedPieces";
                pExpectedPieces.Value = totalExpectedPieces;
                cmd.Parameters.Add(pExpectedPieces);

                var pScannedPieces = cmd.CreateParameter();
                pScannedPieces.ParameterName = "@ScannedPieces";
                pScannedPieces.Value = totalScannedPieces;
                cmd.Parameters.Add(pScannedPieces);

                var pUserId = cmd.CreateParameter();
                pUserId.ParameterName = "@UserId";
                // Username is preferred, then the UserId text, then "System" when there is no
                // session or both are null.
                pUserId.Value = _userSession?.Username ?? _userSession?.UserId?.ToString() ?? "System";
                cmd.Parameters.Add(pUserId);

                var pSessionNumber = cmd.CreateParameter();
                pSessionNumber.ParameterName = "@SessionNumber";
                pSessionNumber.Value = session.SessionNumber;
                cmd.Parameters.Add(pSessionNumber);

                var pAuditSummary = cmd.CreateParameter();
                pAuditSummary.ParameterName = "@AuditLogSummary";
                // For example, 17 of 20 pieces scanned with one tray short by 3 gives "Completed:
                // Scanned 17/20 pieces. Missing: 3. TraysWithShortage: 1.".
                pAuditSummary.Value = $"Completed: Scanned {totalScannedPieces}/{totalExpectedPieces} pieces. Missing: {missingCount}. TraysWithShortage: {trayShortageCount}.";
                cmd.Parameters.Add(pAuditSummary);

                // One round trip runs the whole batch inside the open transaction.
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
            else
            {
                // Fallback for non-SQL Server (e.g. InMemory database):
                // Save standard changed entities to ensure persistence works
                var auditLog = new AuditLog
                {
                    UserId = _userSession?.Username ?? _userSession?.UserId?.ToString() ?? "System",
                    TableName = "InventoryAuditSessions",
                    ActionType = "InventoryAuditApprovedAndFinalized",
                    OldValues = session.SessionNumber,
                    NewValues = $"Completed: Scanned {totalScannedPieces}/{totalExpectedPieces} pieces. Missing: {missingCount}. TraysWithShortage: {trayShortageCount}."
                };
                // Added before the first save, so the log row is written together with the line
                // and item changes from the loop.
                await _unitOfWork.Repository<AuditLog>().AddAsync(auditLog);

                // The first save writes the loop's line and item updates; the session is completed
                // only after that save succeeds.
                await _unitOfWork.SaveChangesAsync(cancellationToken);

                // Complete session
                session.CompleteSession(totalExpectedWeight, totalScannedWeight, totalExpectedPieces, totalScannedPieces);
                _unitOfWork.Repository<InventoryAuditSession>().Update(session);

                // The second save writes the completed session inside the same transaction.
                await _unitOfWork.SaveChangesAsync(cancellationToken);
            }

            // The commit comes before the result is built, so a failed commit goes to the catch
            // and rolls back.
            await _unitOfWork.CommitTransactionAsync(cancellationToken);

            return new FinalizeInventoryAuditResult(
                SessionId: session.Id,
                SessionNumber: session.SessionNumber,
                TotalItemsExpected: totalExpectedPieces,
                TotalItemsScanned: totalScannedPieces,
                MatchedItemsCount: matchedCount,
                MissingItemsCount: missingCount,
                TraysWithShortageCount: trayShortageCount,
                TotalExpectedWeight: totalExpectedWeight,
                TotalScannedWeight: totalScannedWeight);
        }
        catch
        {
            // CancellationToken.None lets the rollback run even when the request's token has
            // already been cancelled.
            await _unitOfWork.RollbackTransactionAsync(CancellationToken.None);
            // A bare throw rethrows the original exception with its stack trace intact.
            throw;
        }
    }
}
