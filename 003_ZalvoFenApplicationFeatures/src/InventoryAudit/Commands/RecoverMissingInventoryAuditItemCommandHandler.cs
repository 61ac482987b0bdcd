/*
 * Restores an inventory-audit item that was recorded as missing, once the caller is authenticated.
 * When the approval service reports single-shop mode, it resolves the operator user through
 * InventoryAuditOperator and asks the approval service for a local restore tagged with that user's
 * id. Otherwise it demands the Admin role and hands the SQL login and SecureString password to the
 * approval service. The request's fields pass through unchanged, and the handler validates none of
 * them.
 */
using System.Security;
using ZalvoFen.Application.Common;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Repositories;
using MediatR;

namespace ZalvoFen.Application.Features.InventoryAudit.Commands;

/// <summary>Restores a missing piece through SQL-credentialed approval.</summary>
public sealed record RecoverMissingInventoryAuditItemCommand(
    Guid GoldItemId,
    byte[] ExpectedRowVersion,
    string Barcode,
    decimal MeasuredGrossWeight,
    Guid RecoveryId,
    string Reason,
    string SqlLogin,
    SecureString SqlPassword) : IRequest<InventoryAuditMissingRecoveryReceipt>;

public sealed class RecoverMissingInventoryAuditItemCommandHandler
    : IRequestHandler<RecoverMissingInventoryAuditItemCommand, InventoryAuditMissingRecoveryReceipt>
{
    private readonly IAuthorizationService _auth;
    private readonly IInventoryAuditApprovalService _approval;
    /// <summary>
    /// Optional, and only the single-shop path uses it; there a null value throws
    /// InvalidOperationException before the operator lookup runs.
    /// </summary>
    private readonly IUnitOfWork? _unitOfWork;
    private readonly IUserSession? _session;

    public RecoverMissingInventoryAuditItemCommandHandler(
        IAuthorizationService authorization,
        IInventoryAuditApprovalService approval,
        IUnitOfWork? unitOfWork = null,
        IUserSession? authenticatedSession = null)
    {
        _auth = authorization;
        _approval = approval;
        _unitOfWork = unitOfWork;
        _session = authenticatedSession;
    }

    public async Task<InventoryAuditMissingRecoveryReceipt> Handle(
        RecoverMissingInventoryAuditItemCommand request,
        CancellationToken cancellationToken)
    {
        _auth.RequireAuthenticated();
        // In single-shop mode the Admin role check below is never reached and the request's
        // SqlLogin and SqlPassword are ignored.
        if (_approval.IsSingleShopMode)
        {
            var operatorUser = await InventoryAuditOperator.RequireAsync(
                _unitOfWork ?? throw new InvalidOperationException("تعذر تحديد قاعدة المحل."),
                _session,
                cancellationToken);
            return await _approval.RestoreMissingItemLocallyAsync(
                request.GoldItemId,
                request.ExpectedRowVersion,
                request.Barcode,
                request.MeasuredGrossWeight,
                request.RecoveryId,
                request.Reason,
                operatorUser.Id,
                cancellationToken);
        }

        // Outside single-shop mode, the role check is the only gate in this handler before the
        // credentials go to the approval service.
        _auth.RequireRole(ZalvoFen.Domain.Enums.UserRole.Admin);
        return await _approval.RestoreMissingItemAsync(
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
