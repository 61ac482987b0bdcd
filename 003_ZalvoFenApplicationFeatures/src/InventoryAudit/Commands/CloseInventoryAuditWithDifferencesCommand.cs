/*
 * Ends the count phase of an open audit session by storing its current difference report in an
 * audit log entry and closing the session with totals taken from that report. One serializable
 * transaction holds a lock on the session row from the row-version check through the report query,
 * the session update and the commit. The report and the totals written from it therefore come from
 * the same locked state, and any failure rolls everything back.
 */
using System.Data;
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;

namespace ZalvoFen.Application.Features.InventoryAudit.Commands;

/// <summary>
/// Closes the count phase without manager approval. The audit becomes a
/// permanent written difference report; the live stock is left untouched.
/// </summary>
public sealed record CloseInventoryAuditWithDifferencesCommand(
    Guid SessionId, byte[] ExpectedRowVersion) : IRequest<bool>
{
    /// <summary>
    /// This value is the ActionType of the log entry written on close. Being internal, it can be
    /// referred to from elsewhere in the same assembly.
    /// </summary>
    internal const string ArchiveAction = "InventoryAuditCountClosedWithDifferences";
}

public sealed class CloseInventoryAuditWithDifferencesCommandHandler
    : IRequestHandler<CloseInventoryAuditWithDifferencesCommand, bool>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _authorization;
    private readonly IUserSession _authenticatedSession;
    private readonly IInventoryAuditApprovalService _approvalService;

    public CloseInventoryAuditWithDifferencesCommandHandler(
        IUnitOfWork unitOfWork, IAuthorizationService authorization,
        IUserSession authenticatedSession, IInventoryAuditApprovalService approvalService)
    {
        _unitOfWork = unitOfWork;
        _authorization = authorization;
        _authenticatedSession = authenticatedSession;
        _approvalService = approvalService;
    }

    public async Task<bool> Handle(
        CloseInventoryAuditWithDifferencesCommand request, CancellationToken cancellationToken)
    {
        _authorization.RequireAuthenticated();
        if (!_approvalService.IsSingleShopMode)
            throw new UnauthorizedAccessException(
                "إنهاء العد مع الفروقات متاح في وضع المحل المحلي.");
        // A missing id, or a row version that is not 8 bytes long, is rejected before any
        // transaction starts.
        if (request.SessionId == Guid.Empty || request.ExpectedRowVersion is not { Length: 8 })
            throw new InvalidOperationException("حدّث الجرد قبل إنهاء العد.");

        await _unitOfWork.BeginNonInventoryTransactionAsync(
            IsolationLevel.Serializable, cancellationToken);
        try
        {
            // The lock query runs on the unit of work's own connection and transaction, so its
            // UPDLOCK/HOLDLOCK on the session row lasts until commit or rollback.
            await using var lockCommand = _unitOfWork.GetConnection().CreateCommand();
            lockCommand.Transaction = _unitOfWork.GetCurrentDbTransaction()
                ?? throw new InvalidOperationException("تعذر بدء معاملة حفظ نتيجة الجرد.");
            lockCommand.CommandTimeout = 10;
            lockCommand.CommandText = """
                SELECT 1 FROM dbo.InventoryAuditSessions WITH (UPDLOCK,HOLDLOCK)
                WHERE Id=@id AND RowVersion=@revision AND Status=0 AND SnapshotVersion>=2 AND IsDeleted=0;
                """;
            var id = lockCommand.CreateParameter(); id.ParameterName = "@id"; id.DbType = DbType.Guid; id.Value = request.SessionId;
            lockCommand.Parameters.Add(id);
            var revision = lockCommand.CreateParameter(); revision.ParameterName = "@revision";
            // Size 8 matches the length already checked above.
            revision.DbType = DbType.Binary; revision.Size = 8; revision.Value = request.ExpectedRowVersion;
            lockCommand.Parameters.Add(revision);
            // No matching row yields null, so a changed row version, a status other than 0, a
            // snapshot version below 2 or a deleted session all stop here.
            if (!Equals(await lockCommand.ExecuteScalarAsync(cancellationToken), 1))
                throw new InvalidOperationException("تغيّر الجرد أو انتهى العد بالفعل. أعد تحميل الجلسة.");

            SystemUser actor = await InventoryAuditOperator.RequireAsync(
                _unitOfWork, _authenticatedSession, cancellationToken);
            // The query handler is built directly with this unit of work rather than sent through
            // MediatR. Its reads therefore go through the same unit of work that holds the open
            // transaction and the row lock.
            var reportHandler = new GetInventoryAuditDifferencesQueryHandler(
                _unitOfWork, _authorization);
            InventoryAuditDifferenceReport report = await reportHandler.Handle(
                new GetInventoryAuditDifferencesQuery(request.SessionId, false), cancellationToken);
            // Closing is refused when the report says there is nothing that can be archived.
            if (!report.CanArchiveDifferences)
                throw new InvalidOperationException(
                    "لا توجد فروقات قابلة للحفظ. راجع نتيجة الجرد.");

            InventoryAuditSession session = await _unitOfWork.Repository<InventoryAuditSession>()
                .Query().AsTracking().SingleAsync(x => x.Id == request.SessionId, cancellationToken);
            // Post-snapshot rows are left out of both weight sums, and a missing measured weight
            // counts as zero. For example, rows expecting 5.0 and 3.0 and measuring 4.9 and
            // nothing give 8.0 expected and 4.9 measured.
            session.CloseCountWithDifferences(
                report.ExpectedPieces, report.ScannedPieces,
                report.Rows.Where(x => !x.IsPostSnapshot).Sum(x => x.ExpectedWeight),
                report.Rows.Where(x => !x.IsPostSnapshot)
                    .Sum(x => x.MeasuredWeight ?? 0m));

            // OldValues holds only the session id. NewValues stores a copy of the report made with
            // the record's with expression, with its row version cleared and its status set to
            // PendingSettlement.
            await _unitOfWork.Repository<AuditLog>().AddAsync(new AuditLog
            {
                UserId = actor.Username, TableName = "InventoryAuditSessions",
                ActionType = CloseInventoryAuditWithDifferencesCommand.ArchiveAction,
                OldValues = request.SessionId.ToString("D"),
                NewValues = JsonSerializer.Serialize(report with
                {
                    SessionRowVersion = null, Status = InventoryAuditSessionStatus.PendingSettlement
                })
            });
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            try
            {
                // The commit ignores cancellation. A commit failure leaves the outcome unknown, so
                // it is wrapped with the session id and CloseCount.
                await _unitOfWork.CommitTransactionAsync(CancellationToken.None);
            }
            catch (Exception exception)
            {
                throw new InventoryAuditCommitOutcomeUnknownException(
                    session.Id, "CloseCount", exception);
            }
            return true;
        }
        catch
        {
            // Every failure, including that wrapped commit error, rolls back here before the
            // exception is rethrown.
            await _unitOfWork.RollbackTransactionAsync(CancellationToken.None);
            throw;
        }
    }
}
