/*
 * Builds the description shown after a barcode is scanned during an audit. It first looks for a
 * line already stored for that session and barcode and returns its saved expected values. Only
 * when no such line exists does it fall back to the live gold item, and it throws if no item has
 * that barcode.
 */
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.InventoryAudit.Queries;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.InventoryAudit.Commands;

/// <summary>بيانات الوصف المعروضة بعد مسح الباركود في شاشة الجرد.</summary>
public sealed record AuditItemInfo(
    string Barcode,
    string ProductName,
    bool IsBulkItem,
    int ExpectedPieces,
    decimal ExpectedWeight = 0m,
    decimal NetWeight = 0m);

public sealed class GetAuditItemInfoQueryHandler : IRequestHandler<GetAuditItemInfoQuery, AuditItemInfo>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public GetAuditItemInfoQueryHandler(IUnitOfWork unitOfWork, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<AuditItemInfo> Handle(GetAuditItemInfoQuery request, CancellationToken cancellationToken)
    {
        _auth.RequireAuthenticated();

        var snap = await _unitOfWork.Repository<InventoryAuditLine>().Query()
            .FirstOrDefaultAsync(x => x.AuditSessionId == request.SessionId && x.ItemBarcode == request.Barcode,
                cancellationToken);
        // The session's stored line takes priority over the live item, so a rescanned barcode
        // shows the values recorded for that session; a missing snapshot net weight becomes 0.
        if (snap != null)
            return new AuditItemInfo(snap.ItemBarcode, snap.ProductName, snap.IsBulkItem,
                snap.ExpectedPieces, snap.ExpectedWeight, snap.SnapshotNetWeight ?? 0);

        // The item is only read here, so it is loaded without change tracking.
        var item = await _unitOfWork.Repository<GoldItem>().Query().AsNoTracking()
            .FirstOrDefaultAsync(x => x.Barcode == request.Barcode, cancellationToken);
        if (item == null)
            throw new InvalidOperationException("لم يتم العثور على مادة بالباركود " + request.Barcode + ".");

        // For a bulk item the expected pieces are its piece count, and any other item counts as 1;
        // its gross weight is reported as the expected weight.
        return new AuditItemInfo(item.Barcode, item.ProductName, item.IsBulkItem,
            item.IsBulkItem ? item.PieceCount : 1, item.GrossWeight, item.NetWeight);
    }
}
