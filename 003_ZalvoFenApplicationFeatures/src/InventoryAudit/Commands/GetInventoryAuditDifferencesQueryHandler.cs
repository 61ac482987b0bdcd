using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.InventoryAudit.DTOs;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.InventoryAudit.Commands;

public sealed class GetInventoryAuditDifferencesQueryHandler : IRequestHandler<GetInventoryAuditDifferencesQuery, InventoryAuditDifferenceReport>
{
    private const int MinimumRetentionDays = 30;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _authorization;
    public GetInventoryAuditDifferencesQueryHandler(IUnitOfWork unitOfWork, IAuthorizationService authorization)
    {
        _unitOfWork=unitOfWork; _authorization=authorization;
    }

    public async Task<InventoryAuditDifferenceReport> Handle(GetInventoryAuditDifferencesQuery request, CancellationToken cancellationToken)
    {
        _authorization.ThrowIfUnauthorized(request.UserId, AppPermissions.ManageInventoryAudits, request.PrimaryWarehouseId);
        var session = await request.SessionId.RequireLoadedSessionAsync(_unitOfWork.InventoryAuditSessions.GetByIdAsync(request.SessionId, cancellationToken), request.PrimaryWarehouseId);
        ChangeTrackingRead change = await ReadChangeTrackingAsync(session, cancellationToken);
        var lines = await _unitOfWork.InventoryAuditLines.GetBySessionAsync(request.SessionId, cancellationToken);
        var line = request.AuditLineId is null ? null : lines.SingleOrDefault(x=>x.Id==request.AuditLineId.Value);
        // Changed ids are added to the audited ids so that items changed since the start are
        // loaded too, including items with no audit line.
        var ids=(line?.GoldItemId is {} itemId ? [itemId] : lines.Select(x=>x.GoldItemId)).Concat(change.ChangedIds).Distinct().ToArray();
        // Filters are ignored so that soft-deleted items still load and are reported as deleted
        // rather than absent.
        Dictionary<Guid, CurrentItem> items=await _unitOfWork.GoldItems.Query().IgnoreQueryFilters()
            .Where(x=>ids.Contains(x.Id))
            .Select(x=>new CurrentItem(x.Id,x.Barcode,x.ProductName,x.GrossWeight,x.NetWeight,x.PurchasePrice,x.LaborCost,x.StoneCost,x.PieceCount,x.IsBulkItem,x.LocationStatus,x.IsDeleted,x.RowVersion))
            .ToDictionaryAsync(x=>x.Id,cancellationToken);
        var rows = lines.Where(row => line?.Id is null || row.Id == line.Id).Select(row => {
            // An item no longer in GoldItems, even past query filters, is given zero figures and
            // treated as sold and deleted, so it counts as not existing.
            CurrentItem current=items.TryGetValue(row.GoldItemId,out var found)?found:new(row.GoldItemId,row.ItemBarcode,row.SnapshotProductName,0,0,0,0,0,0,false,LocationStatus.Sold,true,null);
            bool changed=change.ChangedIds.Contains(row.GoldItemId);
            // A row with zero expected pieces and zero gross and net weight is taken as added
            // after the start snapshot, so it is trusted only when the session includes
            // system-added items.
            bool postSnapshot=row.ExpectedPieceCount==0&&row.ExpectedGrossWeight==0&&row.ExpectedNetWeight==0;
            bool untrusted=postSnapshot?!session.IncludeSystemAdded:row.SnapshotRowVersion is null;
            // Mismatch flags are forced false for changed items, so a changed row is reported only
            // as Modified or Missing.
            bool pieceMismatch=!changed&&current.PieceCount!=row.ExpectedPieceCount, grossMismatch=!changed&&current.GrossWeight!=row.ExpectedGrossWeight, netMismatch=!changed&&current.NetWeight!=row.ExpectedNetWeight, exists=!current.IsDeleted&&current.LocationStatus!=LocationStatus.Sold;
            // Order sets precedence: an unverified change history overrides everything, then
            // changes since the start, then untrusted snapshots, and only then the counted status
            // and piece or weight checks.
            AuditVarianceType type= !change.Verified ? AuditVarianceType.Unverifiable : changed ? exists ? AuditVarianceType.Modified : AuditVarianceType.Missing : untrusted ? AuditVarianceType.Unresolved : row.Status is AuditLineStatus.Pending or AuditLineStatus.Missing ? AuditVarianceType.Missing : row.Status==AuditLineStatus.SurplusCandidate ? AuditVarianceType.UnexpectedAdded : pieceMismatch ? AuditVarianceType.CountMismatch : grossMismatch&&!row.IsBulkItem ? AuditVarianceType.WeightMismatch : row.Status==AuditLineStatus.ManualReview || netMismatch ? AuditVarianceType.ManualReview : AuditVarianceType.Matched;
            return new InventoryAuditDifferenceRow(row.Id,current.Id,row.ItemBarcode,row.SnapshotProductName,row.ExpectedStatus,row.ExpectedLocationStatus,row.ExpectedGrossWeight,row.ExpectedNetWeight,row.ExpectedPurchasePrice,row.ExpectedLaborCost,row.ExpectedStoneCost,row.ExpectedPieceCount,row.ExpectedIsBulkItem,current.PieceCount,current.GrossWeight,current.NetWeight,current.PurchasePrice,current.LaborCost,current.StoneCost,current.LocationStatus,current.IsDeleted,row.SnapshotPieceCount-current.PieceCount,row.SnapshotGrossWeight-current.GrossWeight,row.SnapshotNetWeight-current.NetWeight,change.Verified==false?"غير موثوق":"الفرق الفعلي مقارنة بلقطة البدء",GetDisplayStatus(row,postSnapshot,untrusted,change.Verified,changed,!exists),row.CounterConfirmationQuantity,row.ExpectedGrossWeight==0,row.ExpectedNetWeight==0,!(row.ExpectedIsBulkItem&&row.ExpectedGrossWeight==0&&row.ExpectedNetWeight==0)&&current.NetWeight!=row.ExpectedNetWeight,type,false);
        });
        // Changed items with no loaded record form extra rows only in the full report, never when
        // one audit line is requested.
        var changedRows = change.ChangedIds.Where(id=>line is null && !items.ContainsKey(id))
            .Select(id=>new InventoryAuditDifferenceRow(null,id,id.ToString(),"لم يعد العنصر موجوداً في لقطة الجرد",GoldItemStatus.Sold,LocationStatus.Sold,0,0,0,0,0,0,false,0,0,0,0,0,0,LocationStatus.Sold,true,0,0,0,"تم التحقق من Change Tracking أن العنصر حُذف أو خرج من المخزون بعد بدء الجرد.",GetDisplayStatus(new InventoryAuditLine(),false,false,change.Verified,true,true),null,false,false,false,AuditVarianceType.StockMutationAfterStart,false));
        // When the change history is unverified, the full report appends an Unverifiable row for
        // every line, showing snapshot figures as current and leaving differences null; a
        // single-line request appends its rows a second time.
        var sessionRows = await MarkFoundMissingItemsAsync(session.Id, rows.Concat(changedRows).Concat(change.Verified ? [] : (line is null ? lines.Select(x=>new InventoryAuditDifferenceRow(x.Id,x.GoldItemId,x.ItemBarcode,x.SnapshotProductName,x.ExpectedStatus,x.ExpectedLocationStatus,x.ExpectedGrossWeight,x.ExpectedNetWeight,x.ExpectedPurchasePrice,x.ExpectedLaborCost,x.ExpectedStoneCost,x.ExpectedPieceCount,x.ExpectedIsBulkItem,x.SnapshotPieceCount,x.SnapshotGrossWeight,x.SnapshotNetWeight,x.SnapshotPurchasePrice,x.SnapshotLaborCost,x.SnapshotStoneCost,x.SnapshotLocationStatus,false,null,null,null,"تعذر الإثبات التام لسلامة التغييرات فلم تُسوَّ أي فروقات.",GetDisplayStatus(x,false,false,false,false,false),null,false,false,false,AuditVarianceType.Unverifiable,false)) : rows)).ToArray(), cancellationToken);
        bool missingAccountingMaps = await _unitOfWork.InventoryAuditLines.UnmappedPostableProductNamesAsync(request.SessionId, cancellationToken) is { Count: > 0 };
        // Every row is flagged only when the session is postable and some postable product name
        // has no accounting mapping.
        var mapped=session.IsPostable && missingAccountingMaps ? sessionRows.Select(row=>row with{MissingPostingAccounts=true}).ToArray() : sessionRows;
        // The report counts as complete only for a whole-session request with a verified history;
        // a single-line request returns just the first row.
        return new(session.Id,session.Status,session.StartedAt,session.ClosedAt,session.IsPostable,session.DifferenceSummary,session.StartGoldItemsObjectId,session.StartDatabaseId,session.StartChangeTrackingVersion,session.StartChangeTrackingMinVersion,session.StartChangeTrackingRetentionValue,session.StartChangeTrackingRetentionUnit,session.StartChangeTrackingAutoCleanupEnabled,session.StartChangeTrackingCapturedAt,session.StartTransactionIsolationLevel,session.StartCoverage,line is null&&change.Verified,change.Message,line is null?mapped:[mapped[0]],_unitOfWork.InventoryReasonCodes.GetAll().Select(x=>new InventoryReasonCodeDto(x.Code,x.EnglishName,x.ArabicName,x.EffectDirection,x.RequiresNote,x.RequiresManagerApproval,x.SystemOnly,x.RequiresWeight)).ToList());
    }

    private async Task<IReadOnlyList<InventoryAuditDifferenceRow>> MarkFoundMissingItemsAsync(Guid sessionId, IReadOnlyList<InventoryAuditDifferenceRow> rows, CancellationToken cancellationToken)
    {
        var scannedItems=await GetFoundInventoryAuditItemQueryHandler.Candidates(_unitOfWork,sessionId).Select(x=>new { x.Line.Id,x.Line.ItemBarcode,x.Line.ScannedItemRowVersion,x.Item.Barcode,x.Item.RowVersion }).ToListAsync(cancellationToken);
        var foundIds=scannedItems.Where(x=>GetFoundInventoryAuditItemQueryHandler.MatchesScan(x.ItemBarcode,x.ScannedItemRowVersion,x.Barcode,x.RowVersion)).Select(x=>x.Id).ToHashSet();
        // A line counts as found only when its scanned barcode and row version still match the
        // live item.
        return foundIds.Count==0 ? rows : rows.Select(row=>row.AuditLineId is {} lineId && foundIds.Contains(lineId) ? row with{FoundMissingItem=true}:row).ToArray();
    }

    /// <summary>
    /// A false ctVerified outranks every other status, and a post-snapshot row shows as surplus
    /// unless its line is Matched.
    /// </summary>
    private static string GetDisplayStatus(InventoryAuditLine line, bool isPostSnapshot, bool untrusted, bool ctVerified, bool changed, bool missing) =>
        !ctVerified ? "غير موثوق — تعذر التحقق من Change Tracking" :
        isPostSnapshot && line.Status != AuditLineStatus.Matched ? "زيادة خارج لقطة البدء" :
        changed ? missing ? "حُذفت أو خرجت بعد بدء الجرد" : "تغيّرت بعد بدء الجرد — الاعتماد محجوب" :
        untrusted ? "لقطة قديمة أو ناقصة — الاعتماد محجوب" :
        line.Status switch {
            AuditLineStatus.Pending => "لم تُمسح — فرق محتمل: نقص",
            AuditLineStatus.Missing => "مفقودة في الجرد",
            AuditLineStatus.CountOnlyLoss => "نقص عدد دون وزن فعلي — لا تسوية",
            AuditLineStatus.ManualReview => "نقص عدد أو وزن — يحتاج مراجعة",
            AuditLineStatus.SurplusCandidate => "زيادة وزن — تحتاج مراجعة",
            AuditLineStatus.Matched => "مطابق",
            _ => "حالة غير معروفة — الاعتماد محجوب"
        };

    private async Task<ChangeTrackingRead> ReadChangeTrackingAsync(
        InventoryAuditSession session,
        CancellationToken cancellationToken)
    {
        // Without the start version, table id and database id, changes since the start cannot be
        // proved, so the result is unverified with no changed ids.
        if (session.StartChangeTrackingVersion is null || session.StartGoldItemsObjectId is null || session.StartDatabaseId is null)
            return new(false, [], "خط أساس Change Tracking مفقود؛ الفروقات غير موثوقة والاعتماد محجوب.");
        var connection = _unitOfWork.GetConnection();
        // The connection is closed afterwards only if it was opened here, leaving a caller-owned
        // connection open.
        bool opened = connection.State != System.Data.ConnectionState.Open;
        if(opened) await connection.OpenAsync(cancellationToken);
        try {
            await using var baseline = connection.CreateCommand();
            // Commands join any current unit-of-work transaction, since a command on a connection
            // with an open transaction must be enlisted in it.
            baseline.Transaction = _unitOfWork.GetCurrentDbTransaction();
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
            // A missing GoldItems table gives a null object id, read as 0 so it never matches the
            // stored id.
            int databaseId=Convert.ToInt32(baseReader.GetValue(0)); int objectId=baseReader.IsDBNull(1)?0:Convert.ToInt32(baseReader.GetValue(1));
            long? current=baseReader.IsDBNull(2)?null:Convert.ToInt64(baseReader.GetValue(2)); long? minimum=baseReader.IsDBNull(3)?null:Convert.ToInt64(baseReader.GetValue(3));
            int retention=Convert.ToInt32(baseReader.GetValue(4)); string? unit=baseReader.IsDBNull(5)?null:baseReader.GetString(5);
            bool enabled=Convert.ToInt32(baseReader.GetValue(6))!=0; bool tracking=Convert.ToInt32(baseReader.GetValue(7))!=0;
            bool auto=Convert.ToInt32(baseReader.GetValue(8))!=0;
            // The first reader is disposed before the second command runs, because one connection
            // cannot keep two open readers by default.
            await baseReader.DisposeAsync();
            long baselineVersion=session.StartChangeTrackingVersion!.Value;
            // The stored start version stays usable only while it lies between the server's
            // minimum valid version and current version for the same database and table id; below
            // the minimum, CHANGETABLE can no longer list every change since the count began.
            bool baselineValid=tracking&&auto&&current is not null&&minimum is not null&&databaseId==session.StartDatabaseId!.Value&&objectId==session.StartGoldItemsObjectId!.Value&&current.Value>=baselineVersion&&minimum.Value<=baselineVersion;
            // Retention must be at least MinimumRetentionDays in DAYS units; a 30-hour setting
            // fails here even though 30 passes the number check.
            if(!(baselineValid&&enabled&&retention>=MinimumRetentionDays&&string.Equals(unit,"DAYS",StringComparison.OrdinalIgnoreCase)))
                return new(false,[],"خط أساس Change Tracking غير صالح أو انتهت صلاحيته؛ الفروقات غير موثوقة والاعتماد محجوب.");
            await using var command = connection.CreateCommand();
            command.Transaction = _unitOfWork.GetCurrentDbTransaction();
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
    private sealed record ChangeTrackingRead(bool Verified,HashSet<Guid> ChangedIds,string Message);
    private sealed record CurrentItem(Guid Id,string Barcode,string ProductName,decimal GrossWeight,decimal NetWeight,decimal PurchasePrice,decimal LaborCost,decimal StoneCost,int PieceCount,bool IsBulkItem,LocationStatus LocationStatus,bool IsDeleted,byte[]? RowVersion);
}
