/*
 * Handles a request to restore a missing piece. It first checks that the caller is signed in.
 * Unless the approval service reports single-shop mode, it also requires the Owner role. It then
 * passes the request's fields and the cancellation token to the approval service and returns that
 * receipt task without awaiting it.
 */
using System.Security;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Enums;
using MediatR;

namespace ZalvoFen.Application.Features.InventoryAudit.Commands;

public sealed class RecoverMissingInventoryAuditItemCommandHandler
    : IRequestHandler<RecoverMissingInventoryAuditItemCommand, InventoryAuditMissingRecoveryReceipt>
{
    private readonly IAuthorizationService authorization;
    private readonly IInventoryAuditApprovalService approval;

    public RecoverMissingInventoryAuditItemCommandHandler(
        IAuthorizationService authorization,
        IInventoryAuditApprovalService approval)
    {
        this.authorization = authorization;
        this.approval = approval;
    }

    public Task<InventoryAuditMissingRecoveryReceipt> Handle(
        RecoverMissingInventoryAuditItemCommand request,
        CancellationToken cancellationToken)
    {
        authorization.RequireAuthenticated();
        // In single-shop mode any authenticated user may recover a piece, whereas the review query
        // demands Admin rather than Owner.
        if (!approval.IsSingleShopMode) authorization.RequireRole(UserRole.Owner);
        return approval.RecoverMissingAsync(
            request.GoldItemId,
            request.ExpectedRowVersion,
            request.Barcode,
            request.MeasuredGrossWeight,
            request.RecoveryId,
            request.Reason,
            request.SqlLogin,
            request.SqlPassword,
            cancellationToken);
    }
}
