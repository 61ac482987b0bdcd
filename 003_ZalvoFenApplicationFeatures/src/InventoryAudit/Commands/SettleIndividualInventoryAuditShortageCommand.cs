/*
 * Settles the shortage for one missing line of an inventory audit session. After authentication,
 * the Admin role is required unless the approval service is in single-shop mode. The request is
 * then checked as a whole: the session, missing-line and settlement ids must be non-empty, the
 * expected session row version must be exactly 8 bytes, and the reason must be non-blank and at
 * most 500 characters. Outside single-shop mode, an approver id, SQL login and non-empty password
 * are also required. After a closed-day check, single-shop mode settles locally under the resolved
 * operator user, and other modes pass the approver and SQL credentials to the approval service.
 */
using ZalvoFen.Application.Common;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Repositories;
using MediatR;
using System.Security;

namespace ZalvoFen.Application.Features.InventoryAudit.Commands;

public sealed record SettleIndividualInventoryAuditShortageCommand(
        Guid SessionId,
        Guid MissingLineId,
        Guid SettlementId,
        byte[] ExpectedSessionRowVersion,
        Guid ApproverEmployeeId,
        string Reason,
        string SqlLogin,
        SecureString SqlPassword)
    : IRequest<InventoryAuditSettlementReceipt>;

public sealed class SettleIndividualInventoryAuditShortageCommandHandler
    : IRequestHandler<SettleIndividualInventoryAuditShortageCommand, InventoryAuditSettlementReceipt>
{
    private readonly IAuthorizationService _auth;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IInventoryAuditApprovalService _approvalService;
    private readonly IUserSession? _session;

    public SettleIndividualInventoryAuditShortageCommandHandler(
        IAuthorizationService authorization,
        IUnitOfWork unitOfWork,
        IInventoryAuditApprovalService approvalService,
        IUserSession? authenticatedSession = null)
    {
        _auth = authorization;
        _unitOfWork = unitOfWork;
        _approvalService = approvalService;
        _session = authenticatedSession;
    }

    public async Task<InventoryAuditSettlementReceipt> Handle(
        SettleIndividualInventoryAuditShortageCommand request,
        CancellationToken cancellationToken)
    {
        _auth.RequireAuthenticated();
        // The role check runs before validation, so a non-admin outside single-shop mode is
        // refused even when the data is incomplete.
        if (!_approvalService.IsSingleShopMode)
        {
            _auth.RequireRole(ZalvoFen.Domain.Enums.UserRole.Admin);
        }
        // Because && binds tighter than ||, the approver and credential checks apply only outside
        // single-shop mode. A 500-character reason passes and a 501-character one fails, and a
        // null or 7-byte row version fails the Length: 8 pattern.
        if (request.SessionId == Guid.Empty ||
            request.MissingLineId == Guid.Empty ||
            request.SettlementId == Guid.Empty ||
            request.ExpectedSessionRowVersion is not { Length: 8 } ||
            string.IsNullOrWhiteSpace(request.Reason) ||
            request.Reason.Length > 500 ||
            !_approvalService.IsSingleShopMode &&
                (request.ApproverEmployeeId == Guid.Empty ||
                 string.IsNullOrWhiteSpace(request.SqlLogin) ||
                 request.SqlPassword is null ||
                 request.SqlPassword.Length == 0))
        {
            // Every validation failure throws UnauthorizedAccessException, and nothing has been
            // written at this point.
            throw new UnauthorizedAccessException("بيانات المسؤول أو التسوية غير مكتملة؛ لم يُرحّل أي فرق.");
        }

        // The closed-day check comes after validation, so malformed requests are refused before
        // the database is queried.
        if (await DailyClosureGuard.IsTodayClosedAsync(_unitOfWork, cancellationToken))
        {
            throw new InvalidOperationException("لا يمكن تنفيذ التسوية بعد إغلاق الصندوق لهذا اليوم.");
        }

        if (_approvalService.IsSingleShopMode)
        {
            // The local settlement is attributed to the operator user resolved from the session,
            // not to the request's ApproverEmployeeId.
            var operatorUser = await InventoryAuditOperator.RequireAsync(_unitOfWork, _session, cancellationToken);
            return await _approvalService.SettleIndividualShortageLocallyAsync(
                request.SessionId,
                request.MissingLineId,
                request.SettlementId,
                request.ExpectedSessionRowVersion,
                operatorUser.Id,
                request.Reason,
                cancellationToken);
        }

        return await _approvalService.SettleIndividualShortageAsync(
            request.SessionId,
            request.MissingLineId,
            request.SettlementId,
            request.ExpectedSessionRowVersion,
            request.ApproverEmployeeId,
            request.Reason,
            request.SqlLogin,
            request.SqlPassword,
            cancellationToken);
    }
}
