/*
 * Builds the difference report for one inventory count session. A completed session returns its
 * newest archived report; any other session is recalculated from its lines and the current gold
 * items. Before the rows are built, SQL Server Change Tracking is checked against the baseline
 * stored at session start, and the IDs of gold items changed since then are collected. A failed
 * check marks the whole report unverified instead of throwing. A line is valued for settlement
 * only when its snapshot is complete, tracking is verified and the item is unchanged and still in
 * stock. Rows are then flagged where a found-item scan matches.
 */
using System.Text.Json;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.InventoryAudit.Commands;

public sealed class GetInventoryAuditDifferencesQueryHandler : IRequestHandler<GetInventoryAuditDifferencesQuery, InventoryAuditDifferenceReport>
{
    /// <summary>
    /// Shortest Change Tracking retention that ReadChangeTrackingAsync accepts, in days; a shorter
    /// retention, or one counted in another unit, makes the read unverified.
    /// </summary>
    private const int MinimumRetentionDays = 30;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _authorization;
    public GetInventoryAuditDifferencesQueryHandler(IUnitOfWork unitOfWork, IAuthorizationService authorization)
    {
        _unitOfWork=unitOfWork; _authorization=authorization;
    }

    public async Task<InventoryAuditDifferenceReport> Handle(GetInventoryAuditDifferencesQuery request, CancellationToken cancellationToken)
    {
        // Authentication is required before any read, so an unauthenticated caller does not even
        // learn whether the session exists.
        _authorization.RequireAuthenticated();
        var session = await _unitOfWork.Repository<InventoryAuditSession>().Query().AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == request.SessionId, cancellationToken)
            ?? throw new InvalidOperationException("جلسة الجرد غير موجودة.");
        // A completed count has already changed the stock, so its differences are the result saved
        // when it was closed or synchronized (the newest archive), not a new reading of the items.
        if (session.Status == InventoryAuditSessionStatus.Completed)
        {
            // The "D" format is the hyphenated 36-character GUID form; archive entries match only
            // if OldValues holds exactly this string.
            var sessionKey = session.Id.ToString("D");
            var archive = await _unitOfWork.Repository<AuditLog>().Query().AsNoTracking()
                .Where(x => x.ActionType == CloseInventoryAuditWithDifferencesCommand.ArchiveAction && x.OldValues == sessionKey)
                .OrderByDescending(x => x.CreatedAt)
                .Select(x => x.NewValues)
                .FirstOrDefaultAsync(cancellationToken);
            // If no archive exists or it deserializes to null, execution falls through to the live
            // recalculation below. The saved report comes back without a row version and with the
            // session's current status.
            if (archive is not null && JsonSerializer.Deserialize<InventoryAuditDifferenceReport>(archive) is { } saved)
                return saved with { SessionRowVersion = null, Status = session.Status };
        }
        // Change Tracking is read before the lines and items, so any item changed after this point
        // is not in ChangedIds.
        ChangeTrackingRead change = await ReadChangeTrackingAsync(session, cancellationToken);
        var lines = await _unitOfWork.Repository<InventoryAuditLine>().Query().AsNoTracking()
            .Where(x => x.AuditSessionId == request.SessionId && !x.IsDeleted)
            .OrderBy(x => x.ItemBarcode)
            .ToListAsync(cancellationToken);
        var ids = lines.Select(x => x.GoldItemId).Distinct().ToArray();
        // IgnoreQueryFilters loads filtered-out items too, so they reach the missing check as
        // found-but-deleted rather than only as absent.
        Dictionary<Guid, GoldItem> items = await _unitOfWork.Repository<GoldItem>().Query().AsNoTracking().IgnoreQueryFilters()
            .Where(x => ids.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, cancellationToken);
        // A shortage can be posted only when the inventory (1300) and loss (5600) accounts each
        // exist exactly once, as the settlement and stock-sync procedures require.
        var postingCodes = await _unitOfWork.Repository<ChartOfAccount>().Query().AsNoTracking()
            .Where(x => !x.IsDeleted
                && ((x.AccountCode == AccountCodes.GoldInventory && x.AccountType == AccountType.Asset)
                    || (x.AccountCode == AccountCodes.InventoryLossExpense && x.AccountType == AccountType.Expense)))
            .Select(x => x.AccountCode)
            .ToListAsync(cancellationToken);
        // Exactly one of each is required: zero or duplicate accounts give false. For example, two
        // active GoldInventory asset accounts make every row carry MissingPostingAccounts.
        bool postingAccountsAvailable = postingCodes.Count(x => x == AccountCodes.GoldInventory) == 1
            && postingCodes.Count(x => x == AccountCodes.InventoryLossExpense) == 1;
        var rows = lines.Select(line => {
            // When the item is not found, current stays null; the missing rule below treats that
            // as missing.
            items.TryGetValue(line.GoldItemId, out var current);
            // IsAddedAfterSnapshot is nullable, and null counts as false here and in the
            // measured-weight test below.
            bool postSnapshot = line.IsAddedAfterSnapshot == true;
            bool trusted = InventoryAuditSnapshotBaseline.HasCompleteBaseline(session, line);
            bool changed = change.ChangedIds.Contains(line.GoldItemId);
            // An item no longer in GoldItems, deleted, or out of the vault and showroom no longer
            // exists as stock.
            bool missing = current is null || current.IsDeleted || current.LocationStatus is not (LocationStatus.InVault or LocationStatus.InShowroom);
            // A post-snapshot line had no expected quantity when the snapshot was taken.
            int expectedPieces = postSnapshot ? 0 : line.ExpectedPieces;
            // An unmeasured line has a null weight, so the weight difference in the row is also
            // null through lifted arithmetic.
            decimal? measured = line.IsWeightMeasured == true ? line.ScannedWeight : null;
            // Matched and post-snapshot lines have nothing to settle; every other line is valued by
            // the settlement policy from its trusted snapshot.
            var valuation = postSnapshot || line.Status == AuditLineStatus.Matched ? null : InventoryAuditSettlementPolicy.Evaluate(new InventoryAuditSettlementCandidate(
                line.IsBulkItem, line.Status, line.ExpectedPieces, line.ScannedPieces, line.ExpectedWeight, measured, line.IsWeightMeasured == true,
                line.SnapshotNetWeight, line.SnapshotPurchasePrice, current?.LaborCost, current?.StoneCost, current?.GrossWeight, current?.NetWeight,
                trusted && change.Verified && !changed && !missing));
            // Piece difference is scanned minus expected: expected 3 and scanned 1 gives -2, and a
            // post-snapshot line with 2 scanned gives +2. The amount is shown only when the
            // valuation is review-valuable, and BlockReason is empty when no valuation ran.
            // Post-snapshot lines are never passed as untrusted.
            return new InventoryAuditDifferenceRow(line.GoldItemId,line.ItemBarcode,line.ProductName,line.IsBulkItem,expectedPieces,line.ScannedPieces,line.ScannedPieces-expectedPieces,line.ExpectedWeight,measured,measured-line.ExpectedWeight,line.Status,postSnapshot,trusted,changed,missing,
                GetDisplayStatus(line,postSnapshot,!postSnapshot&&!trusted,change.Verified,changed,missing),valuation is { IsReviewValuable: true } ? valuation.AmountIQD : null,valuation?.BlockReason ?? string.Empty,line.Id,MissingPostingAccounts:!postingAccountsAvailable);
        }).ToArray();
        // Found-item marking runs after all rows exist because it only sets a flag on rows already
        // built.
        var sessionRows = await MarkFoundMissingItemsAsync(session.Id, rows, cancellationToken);
        // Any change to GoldItems since the start counts as stock movement, as in the settlement
        // and stock-sync procedures.
        return new(session.Id,session.SessionNumber,session.SnapshotVersion,change.Verified,change.ChangedIds.Count>0,change.Message,sessionRows,
            session.RowVersion is { Length: 8 } ? (byte[])session.RowVersion.Clone() : null,session.Status,PostingAccountsAvailable:postingAccountsAvailable);
    }

    /// <summary>
    /// Loads the session's found-item candidates, keeps those whose scan MatchesScan confirms, and
    /// sets FoundMissingItem on the rows with those audit line IDs.
    /// </summary>
    private async Task<IReadOnlyList<InventoryAuditDifferenceRow>> MarkFoundMissingItemsAsync(Guid sessionId, IReadOnlyList<InventoryAuditDifferenceRow> rows, CancellationToken cancellationToken)
    {
        var scannedItems=await GetFoundInventoryAuditItemQueryHandler.Candidates(_unitOfWork,sessionId).Select(x=>new { x.Line.Id,x.Line.ItemBarcode,x.Line.ScannedItemRowVersion,x.Item.Barcode,x.Item.RowVersion }).ToListAsync(cancellationToken);
        var foundIds=scannedItems.Where(x=>GetFoundInventoryAuditItemQueryHandler.MatchesScan(x.ItemBarcode,x.ScannedItemRowVersion,x.Barcode,x.RowVersion)).Select(x=>x.Id).ToHashSet();
        // With no matches the input list is returned as is. Rows without an AuditLineId are never
        // marked.
        return foundIds.Count==0 ? rows : rows.Select(row=>row.AuditLineId is {} lineId && foundIds.Contains(lineId) ? row with{FoundMissingItem=true}:row).ToArray();
    }

    /// <summary>
    /// The checks run in order of precedence: unverified tracking overrides everything, then an
    /// unmatched post-snapshot line, then a changed item (split by whether it is now missing), then
    /// an untrusted snapshot, then the line status. A Matched line whose item changed still shows
    /// the changed label.
    /// </summary>
    private static string GetDisplayStatus(InventoryAuditLine line, bool isPostSnapshot, bool untrusted, bool ctVerified, bool changed, bool missing) =>
        !ctVerified ? "غير موثوق — تعذر التحقق من Change Tracking" :
        isPostSnapshot && line.Status != AuditLineStatus.Matched ? "زيادة خارج لقطة البدء" :
        changed ? missing ? "حُذفت أو خرجت بعد بدء الجرد" : "تغيّرت بعد بدء الجرد — الاعتماد محجوب" :
        untrusted ? "لقطة قديمة أو ناقصة — الاعتماد محجوب" :
        line.Status switch {
            AuditLineStatus.Pending => "لم تُمسح — فرق محتمل: نقص",
            AuditLineStatus.Missing => "مفقودة في الجرد",
            AuditLineStatus.CountOnlyNeedsReview => "نقص عدد دون وزن فعلي — لا تسوية",
            AuditLineStatus.Shortage => "نقص عدد أو وزن — يحتاج مراجعة",
            AuditLineStatus.Extra => "زيادة وزن — تحتاج مراجعة",
            AuditLineStatus.Matched => "مطابق",
            _ => "حالة غير معروفة — الاعتماد محجوب"
        };

    /// <summary>
    /// Returns Verified true only when the stored baseline still matches this database and table
    /// and lies inside the retained change window. Otherwise it returns false with an empty set and
    /// a message, and it throws only on cancellation.
    /// </summary>
    private async Task<ChangeTrackingRead> ReadChangeTrackingAsync(
        InventoryAuditSession session,
        CancellationToken cancellationToken)
    {
        // If any of the three start values is missing, the result is unverified without touching
        // the database.
        if (session.StartChangeTrackingVersion is null || session.StartGoldItemsObjectId is null || session.StartDatabaseId is null)
            return new(false, [], "خط أساس Change Tracking مفقود؛ الفروقات غير موثوقة والاعتماد محجوب.");
        var connection = _unitOfWork.GetConnection();
        // opened records whether this method opened the connection, so finally closes it only then
        // and leaves a caller's open connection open.
        bool opened = connection.State != System.Data.ConnectionState.Open;
        if(opened) await connection.OpenAsync(cancellationToken);
        try {
            await using var baseline = connection.CreateCommand();
            // Joins the unit of work's transaction if there is one; SqlClient rejects a command on
            // a connection with a pending transaction unless the command is given that
            // transaction.
            baseline.Transaction = _unitOfWork.GetCurrentDbTransaction();
            // One row: database ID, GoldItems object ID, current and minimum valid versions,
            // retention, retention unit, auto-cleanup flag, and whether the database and the table
            // are tracked. The COALESCE calls turn an untracked database into 0 values.
            baseline.CommandText = """

SELECT DB_ID(), OBJECT_ID(N'dbo.GoldItems'), CHANGE_TRACKING_CURRENT_VERSION(),
       CHANGE_TRACKING_MIN_VALID_VERSION(OBJECT_ID(N'dbo.GoldItems')),
       COALESCE((SELECT retention_period FROM sys.change_tracking_databases WHERE database_id=DB_ID()),0),
       (SELECT retention_period_units_desc FROM sys.change_tracking_databases WHERE database_id=DB_ID()),
       COALESCE((SELECT is_auto_cleanup_on FROM sys.change_tracking_databases WHERE database_id=DB_ID()),0),
       CONVERT(bit,CASE WHEN EXISTS(SELECT 1 FROM sys.change_tracking_databases WHERE database_id=DB_ID()) THEN 1 ELSE 0 END),
       CONVERT(bit,CASE WHEN EXISTS(SELECT 1 FROM sys.change_tracking_tables WHERE object_id=OBJECT_ID(N'dbo.GoldItems')) THEN 1 ELSE 0 END);
""";
            await using var baseReader = await baseline.ExecuteReaderAsync(cancellationToken);
            if(!await baseReader.ReadAsync(cancellationToken))
                return new(false, [], "تعذرت قراءة حالة Change Tracking؛ الفروقات غير موثوقة.");
            int databaseId=Convert.ToInt32(baseReader.GetValue(0)); int objectId=baseReader.IsDBNull(1)?0:Convert.ToInt32(baseReader.GetValue(1));
            long? current=baseReader.IsDBNull(2)?null:Convert.ToInt64(baseReader.GetValue(2)); long? minimum=baseReader.IsDBNull(3)?null:Convert.ToInt64(baseReader.GetValue(3));
            int retention=Convert.ToInt32(baseReader.GetValue(4)); string? unit=baseReader.IsDBNull(5)?null:baseReader.GetString(5);
            bool autoCleanupOn=Convert.ToInt32(baseReader.GetValue(6))!=0; bool databaseTracked=Convert.ToInt32(baseReader.GetValue(7))!=0;
            bool tableTracked=Convert.ToInt32(baseReader.GetValue(8))!=0;
            // The reader is closed early because, without MARS, a connection allows only one open
            // reader, and the changes command below needs its own.
            await baseReader.DisposeAsync();
            long baselineVersion=session.StartChangeTrackingVersion!.Value;
            // The database and table IDs must equal those stored at start, so a recreated table
            // fails. The baseline must also lie between the minimum valid and current versions:
            // with baseline 500 and minimum 520, changes after 500 may already be cleaned up, so
            // the read is invalid.
            bool baselineValid=databaseTracked&&tableTracked&&current is not null&&minimum is not null&&databaseId==session.StartDatabaseId!.Value&&objectId==session.StartGoldItemsObjectId!.Value&&current.Value>=baselineVersion&&minimum.Value<=baselineVersion;
            // Auto cleanup must be on and retention must be at least 30 days; a retention of 2
            // days, or of 30 hours, fails.
            if(!(baselineValid&&autoCleanupOn&&retention>=MinimumRetentionDays&&string.Equals(unit,"DAYS",StringComparison.OrdinalIgnoreCase)))
                return new(false,[],"خط أساس Change Tracking غير صالح أو انتهت صلاحيته؛ الفروقات غير موثوقة والاعتماد محجوب.");
            await using var command = connection.CreateCommand();
            command.Transaction = _unitOfWork.GetCurrentDbTransaction();
            // CHANGES returns one row per GoldItems row changed since the baseline, inserts and
            // deletes included; the operation column is read but never used.
            command.CommandText = "SELECT Id, SYS_CHANGE_OPERATION FROM CHANGETABLE(CHANGES dbo.GoldItems, @baseline) AS changes;";
            var parameter=command.CreateParameter(); parameter.ParameterName="@baseline"; parameter.DbType=System.Data.DbType.Int64; parameter.Value=session.StartChangeTrackingVersion.Value;
            command.Parameters.Add(parameter);
            var ids=new HashSet<Guid>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while(await reader.ReadAsync(cancellationToken)) if(!reader.IsDBNull(0)) ids.Add(reader.GetGuid(0));
            return new(true, ids, ids.Count==0?"لم يرصد Change Tracking تغييرات مخزنية منذ بدء الجرد.":"رُصدت حركة مخزون منذ بدء الجرد؛ الاعتماد والتسوية محجوبان حتى مراجعة الحالة.");
        } catch when (!cancellationToken.IsCancellationRequested) { return new(false,[],"تعذر إثبات سجل تغييرات المخزون؛ الاعتماد محجوب بأمان."); }
        finally { if(opened) await connection.CloseAsync(); }
    }
    /// <summary>
    /// Every unverified result carries an empty ChangedIds, so no row counts as changed when
    /// tracking could not be proven.
    /// </summary>
    private sealed record ChangeTrackingRead(bool Verified,HashSet<Guid> ChangedIds,string Message);
}
