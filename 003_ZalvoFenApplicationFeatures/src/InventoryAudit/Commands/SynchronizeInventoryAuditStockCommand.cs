/*
 * Handles two commands, and both only run in single-shop mode: closing an audit session by
 * applying its re-derived differences to stock, and returning one identified shortage to stock.
 * Each path first checks authentication, then local mode, then resolves the acting operator before
 * doing any other work. The sync path re-runs the differences query and compares that result's
 * session row version with the caller's. It then passes a serialized, completed copy of the report
 * to IInventoryAuditStockSyncService. The restore path checks only the shape of its input and
 * hands it to the same service.
 */
using System.Text.Json;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using MediatR;

namespace ZalvoFen.Application.Features.InventoryAudit.Commands;

/// <summary>Applies the re-derived audit facts to inventory. No caller input decides the outcome.</summary>
public sealed record SynchronizeInventoryAuditStockCommand(Guid SessionId, byte[] ExpectedRowVersion)
    : IRequest<InventoryAuditStockSyncReceipt>;

/// <summary>Actual counts after the transition, for the operator's completion notice.</summary>
public sealed record InventoryAuditStockSyncReceipt(
    int AppliedPieces,
    int AccountingPendingPieces,
    int UnappliedLines);

/// <summary>A missing piece exactly as displayed, kept identified past closure.</summary>
public sealed record InventoryAuditTrayShortage(
    Guid AuditLineId,
    Guid GoldItemId,
    string Barcode,
    string ProductName,
    string SessionNumber,
    int MissingPieces,
    decimal MissingWeight,
    DateTime RecordedAt,
    byte[] RowVersion);

/// <summary>
/// Returns one identified audit shortage to stock in local-stock mode.
/// </summary>
public sealed record RestoreInventoryAuditTrayShortageCommand(
    Guid AuditLineId,
    byte[] ExpectedRowVersion,
    int? PiecesToRestore = null,
    decimal? WeightToRestore = null) : IRequest<int>;

public sealed class InventoryAuditStockSyncHandler
    : IRequestHandler<SynchronizeInventoryAuditStockCommand, InventoryAuditStockSyncReceipt>,
      IRequestHandler<RestoreInventoryAuditTrayShortageCommand, int>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _authorization;
    private readonly IUserSession _authenticatedSession;
    private readonly IInventoryAuditApprovalService _approval;
    private readonly IInventoryAuditStockSyncService _stockSync;

    public InventoryAuditStockSyncHandler(
        IUnitOfWork unitOfWork,
        IAuthorizationService authorization,
        IUserSession authenticatedSession,
        IInventoryAuditApprovalService approval,
        IInventoryAuditStockSyncService stockSync)
    {
        _unitOfWork = unitOfWork;
        _authorization = authorization;
        _authenticatedSession = authenticatedSession;
        _approval = approval;
        _stockSync = stockSync;
    }

    public async Task<InventoryAuditStockSyncReceipt> Handle(
        SynchronizeInventoryAuditStockCommand request, CancellationToken cancellationToken)
    {
        _authorization.RequireAuthenticated();
        RequireLocalMode();
        // The resolved operator's id is the only identity passed on to the stock sync service.
        var actor = await InventoryAuditOperator.RequireAsync(
            _unitOfWork,
            _authenticatedSession,
            cancellationToken);

        // The differences are derived again on every invocation and must match
        // the session version the caller saw.
        var report = await new GetInventoryAuditDifferencesQueryHandler(
            _unitOfWork, _authorization).Handle(
            new GetInventoryAuditDifferencesQuery(request.SessionId, false), cancellationToken);
        // A null version makes the null-conditional length null, which is not 8, so it is rejected
        // too. Any mismatch with the fresh session version throws before stock is touched, as does
        // a report whose CanSynchronizeStock is false.
        if (request.ExpectedRowVersion?.Length != 8
            || report.SessionRowVersion is null
            || !report.SessionRowVersion.AsSpan().SequenceEqual(request.ExpectedRowVersion)
            || !report.CanSynchronizeStock)
            throw new InvalidOperationException(
                "تغيرت نتيجة الجرد أو تعذّر إثباتها. أعد تحميل الجلسة.");

        // The stored report must say exactly what was done, because the review
        // screen of a closed session must not claim still-open findings.
        var reportAfter = report with
        {
            SessionRowVersion = null,
            Status = InventoryAuditSessionStatus.Completed,
            StockSynchronized = true,
            Rows = report.Rows.Select(row => row.IsScopedShortage
                ? row with { LineStatus = ZalvoFen.Domain.Entities.AuditLineStatus.Missing }
                : row).ToArray()
        };

        // The serialized report has its row version cleared and its status set to Completed. Rows
        // flagged IsScopedShortage are rewritten as Missing and all other rows are kept unchanged.
        // The version forwarded is the caller's, which was already proven equal to the fresh one.
        return await _stockSync.ApplyAsync(
            request.SessionId,
            request.ExpectedRowVersion,
            actor.Id,
            JsonSerializer.Serialize(reportAfter),
            cancellationToken);
    }

    public async Task<int> Handle(
        RestoreInventoryAuditTrayShortageCommand request, CancellationToken cancellationToken)
    {
        _authorization.RequireAuthenticated();
        RequireLocalMode();
        var actor = await InventoryAuditOperator.RequireAsync(
            _unitOfWork,
            _authenticatedSession,
            cancellationToken);

        // Only the shape is checked here, a non-empty id and an 8-byte version. Comparing the
        // version against the stored line is not done in this handler.
        if (request.AuditLineId == Guid.Empty
            || request.ExpectedRowVersion?.Length != 8)
            throw new InvalidOperationException("حدّث قائمة المفقودات قبل إرجاع العدد.");

        // Null piece and weight amounts are forwarded as they are, so this handler chooses no
        // default amount to restore.
        return await _stockSync.RestoreTrayShortageAsync(
            request.AuditLineId,
            request.ExpectedRowVersion,
            actor.Id,
            request.PiecesToRestore,
            request.WeightToRestore,
            cancellationToken);
    }

    /// <summary>
    /// This runs after the authentication check but before the operator lookup. In any other mode
    /// the caller gets UnauthorizedAccessException instead of the InvalidOperationException used
    /// for stale data.
    /// </summary>
    private void RequireLocalMode()
    {
        if (!_approval.IsSingleShopMode)
            throw new UnauthorizedAccessException("تحديث المخزون من الجرد متاح في وضع المحل المحلي.");
    }
}
