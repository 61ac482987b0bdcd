/*
 * Defines the request for previewing the restoration of a missing piece, together with its
 * handler. The handler checks that the caller is signed in and requires the Admin role unless the
 * approval service reports single-shop mode. It then forwards the piece id, expected row version,
 * barcode, measured weight and SQL credentials to the approval service and returns that review
 * task without awaiting it.
 */
using System.Security;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Enums;
using MediatR;

namespace ZalvoFen.Application.Features.InventoryAudit.Commands;

/// <summary>Previews restoration of a missing piece through the approval service.</summary>
public sealed record ReviewMissingInventoryAuditItemQuery(
    Guid GoldItemId,
    byte[] ExpectedRowVersion,
    string Barcode,
    decimal MeasuredGrossWeight,
    string SqlLogin,
    SecureString SqlPassword) : IRequest<InventoryAuditMissingRecoveryReview>;

public sealed class ReviewMissingInventoryAuditItemQueryHandler
    : IRequestHandler<ReviewMissingInventoryAuditItemQuery, InventoryAuditMissingRecoveryReview>
{
    private readonly IAuthorizationService authorization;
    private readonly IInventoryAuditApprovalService approval;

    public ReviewMissingInventoryAuditItemQueryHandler(
        IAuthorizationService authorization,
        IInventoryAuditApprovalService approval)
    {
        this.authorization = authorization;
        this.approval = approval;
    }

    public Task<InventoryAuditMissingRecoveryReview> Handle(
        ReviewMissingInventoryAuditItemQuery request,
        CancellationToken cancellationToken)
    {
        authorization.RequireAuthenticated();
        // The role checked here is Admin, while the recovery command demands Owner. Single-shop
        // mode skips either role check but never the authentication check above.
        if (!approval.IsSingleShopMode) authorization.RequireRole(UserRole.Admin);
        return approval.ReadMissingRecoveryReviewAsync(
            request.GoldItemId,
            request.ExpectedRowVersion,
            request.Barcode,
            request.MeasuredGrossWeight,
            request.SqlLogin,
            request.SqlPassword,
            cancellationToken);
    }
}
