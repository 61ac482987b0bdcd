using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.InventoryAudit.Commands;

/// <summary>Reads a missing piece strictly from its audit row, scanned server version, and exact piece.</summary>
public sealed class GetFoundInventoryAuditItemQueryHandler
    : IRequestHandler<GetFoundInventoryAuditItemQuery, GoldItem>
{
    private readonly IUnitOfWork unitOfWork;
    private readonly IAuthorizationService authorization;

    public GetFoundInventoryAuditItemQueryHandler(
        IUnitOfWork unitOfWork,
        IAuthorizationService authorization)
    {
        this.unitOfWork = unitOfWork;
        this.authorization = authorization;
    }

    /// <summary>
    /// Builds the query for lines in this session whose piece was scanned while it is still
    /// recorded as missing. Deleted lines or pieces are excluded; a null auditLineId keeps every
    /// such line in the session.
    /// </summary>
    internal static IQueryable<FoundItem> Candidates(IUnitOfWork unit, Guid sessionId, Guid? auditLineId = null) =>
        ((
            from line in unit.Repository<InventoryAuditLine>().Query().AsNoTracking()
            join item in unit.Repository<GoldItem>().Query().AsNoTracking() on line.GoldItemId equals item.Id
            where line.AuditSessionId == sessionId
                && !line.IsDeleted
                && !item.IsDeleted
                && (!auditLineId.HasValue || line.Id == auditLineId.Value)
                && line.ScannedPieces > 0
                && line.Status != AuditLineStatus.Pending
                && item.LocationStatus == LocationStatus.Missing
            select new FoundItem(line, item)));

    /// <summary>
    /// True only when the barcode matches by exact ordinal case and the scanned version is exactly
    /// eight bytes and byte-equal to the stored version. A null scan, a changed piece or a short
    /// array all fail.
    /// </summary>
    internal static bool MatchesScan(
        string? scannedBarcode,
        byte[]? scannedVersion,
        string barcode,
        byte[] version) =>
        string.Equals(scannedBarcode, barcode, StringComparison.Ordinal)
        && scannedVersion is { Length: sizeof(long) }
        && scannedVersion.AsSpan().SequenceEqual(version);

    public async Task<GoldItem> Handle(
        GetFoundInventoryAuditItemQuery request,
        CancellationToken cancellationToken)
    {
        authorization.RequireAuthenticated();
        // SingleOrDefaultAsync throws when more than one line qualifies, so a session-wide request
        // with two found pieces fails instead of choosing one.
        var row = await Candidates(unitOfWork, request.SessionId, request.AuditLineId)
            .SingleOrDefaultAsync(cancellationToken);

        // Only a single non-bulk piece scanned once qualifies; bulk lines or counts other than one
        // fall through to the exception.
        if (row?.Line is not null
            && row.Line is { IsBulkItem: false, ScannedPieces: 1 }
            && row.Item is { IsBulkItem: false, PieceCount: 1 }
            && MatchesScan(
                row.Line.ItemBarcode,
                row.Line.ScannedItemRowVersion,
                row.Item.Barcode,
                row.Item.RowVersion))
        {
            // The row is detached by AsNoTracking; query data is never persisted from this query.
            return row.Item;
        }

        // Every non-matching case, including no candidate row, ends here with the same message.
        throw new InvalidOperationException("المسح غير مطابق لسجل مفقود حالي؛ تحقق من الباركود وحالة القطعة.");
    }

    internal sealed record FoundItem(InventoryAuditLine Line, GoldItem Item);
}
