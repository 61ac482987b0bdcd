/*
 * Cancels an open inventory audit session only when SQL Server change tracking shows that its
 * recorded GoldItems baseline is unusable or that GoldItems rows have changed since it. One
 * serializable transaction covers the whole run: it locks the session row against the caller's row
 * version, loads the operator and the tracked session, and asks the database for a proof string.
 * Only a non-empty proof lets it cancel the session, add an audit log entry, save and commit;
 * every failure rolls back.
 */
using System.Data;
using System.Data.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;

namespace ZalvoFen.Application.Features.InventoryAudit.Commands;

/// <summary>
/// Avoids another inventory write after Microsoft Change Tracking has already
/// proven, inside a current audit, that stock movement exists or that the
/// baseline is no longer valid. The actual operator closes the clearly
/// non-inventory case without recording approved stock counts.
/// </summary>
public sealed record CancelInvalidInventoryAuditCommand(
    Guid SessionId, byte[] ExpectedRowVersion) : IRequest<bool>;

public sealed class CancelInvalidInventoryAuditCommandHandler
    : IRequestHandler<CancelInvalidInventoryAuditCommand, bool>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _authorization;
    private readonly IUserSession _authenticatedSession;
    private readonly IInventoryAuditApprovalService _approvalService;

    public CancelInvalidInventoryAuditCommandHandler(
        IUnitOfWork unitOfWork, IAuthorizationService authorization,
        IUserSession authenticatedSession, IInventoryAuditApprovalService approvalService)
    {
        _unitOfWork = unitOfWork;
        _authorization = authorization;
        _authenticatedSession = authenticatedSession;
        _approvalService = approvalService;
    }

    public async Task<bool> Handle(
        CancelInvalidInventoryAuditCommand request, CancellationToken cancellationToken)
    {
        _authorization.RequireAuthenticated();
        // The single-shop check runs before any transaction is opened, so a refused request
        // touches no database state.
        if (!_approvalService.IsSingleShopMode)
            throw new UnauthorizedAccessException(
                "إغلاق الجرد المتعذر متاح في وضع المحل المحلي.");
        // A SQL Server rowversion is 8 bytes, so a null array or any other length is rejected
        // before the database is touched.
        if (request.SessionId == Guid.Empty || request.ExpectedRowVersion is not { Length: 8 })
            throw new InvalidOperationException("حدّث جلسة الجرد قبل محاولة إغلاقها.");

        // Serializable isolation keeps the locks taken by the reads below until the transaction
        // commits or rolls back.
        await _unitOfWork.BeginNonInventoryTransactionAsync(
            IsolationLevel.Serializable, cancellationToken);
        try
        {
            DbTransaction transaction = _unitOfWork.GetCurrentDbTransaction()
                ?? throw new InvalidOperationException(
                    "لا يمكن إغلاق الجرد خارج معاملة قاعدة البيانات.");
            await using DbCommand command = _unitOfWork.GetConnection().CreateCommand();
            command.Transaction = transaction;
            command.CommandTimeout = 10;
            // UPDLOCK with HOLDLOCK keeps the matching session row locked for the rest of the
            // transaction. A concurrent handler holding the same row version waits here, then
            // finds no match once this one has updated the row.
            command.CommandText = """
                SELECT 1 FROM dbo.InventoryAuditSessions WITH (UPDLOCK,HOLDLOCK)
                WHERE Id=@id AND IsDeleted=0 AND Status=0 AND SnapshotVersion>=2 AND RowVersion=@version;
                """;
            AddParameter(command, "@id", DbType.Guid, request.SessionId);
            AddParameter(command, "@version", DbType.Binary, request.ExpectedRowVersion);
            // ExecuteScalarAsync returns null when no row matches. A stale row version, a deleted
            // session, a status other than 0 or a snapshot version below 2 therefore all end here.
            if (!Equals(await command.ExecuteScalarAsync(cancellationToken), 1))
                throw new InvalidOperationException(
                    "تغيرت الجلسة أو لا يمكن إغلاقها بهذه العملية. أعد تحميل الجرد.");

            SystemUser actor = await InventoryAuditOperator.RequireAsync(
                _unitOfWork, _authenticatedSession, cancellationToken);
            InventoryAuditSession session = await _unitOfWork.Repository<InventoryAuditSession>()
                .Query().AsTracking()
                .SingleAsync(x => x.Id == request.SessionId, cancellationToken);
            // Without all three recorded start values the session cannot be checked against change
            // tracking, so it is refused.
            if (session.StartChangeTrackingVersion is not { } baseline
                || session.StartDatabaseId is not { } databaseId
                || session.StartGoldItemsObjectId is not { } objectId)
                throw new InvalidOperationException(
                    "لا يمكن استخدام هذا الإجراء على جلسة قديمة أو ناقصة.");

            // The command is reused on the same transaction. Clearing drops @id and @version, so
            // only the three new parameters are sent.
            command.Parameters.Clear();
            // BaselineInvalid is returned when the recorded database or table id no longer
            // matches, or when the baseline lies outside the range from minimum valid to current
            // version; for example, baseline 40 with minimum 55 is too old. If either version is
            // NULL the comparisons are unknown, so the first branch is taken only on an id
            // mismatch, and an empty string follows. Otherwise any change row since the baseline
            // yields StockMovement.
            command.CommandText = """
                DECLARE @current bigint = CHANGE_TRACKING_CURRENT_VERSION(),
                        @minimum bigint = CHANGE_TRACKING_MIN_VALID_VERSION(OBJECT_ID(N'dbo.GoldItems'));
                IF @databaseId <> DB_ID() OR @objectId <> OBJECT_ID(N'dbo.GoldItems')
                    OR @baseline > @current OR @baseline < @minimum
                    SELECT N'BaselineInvalid';
                ELSE IF @current IS NULL OR @minimum IS NULL
                    SELECT N'';
                ELSE IF EXISTS (SELECT 1 FROM CHANGETABLE(CHANGES dbo.GoldItems, @baseline) AS changes)
                    SELECT N'StockMovement';
                ELSE
                    SELECT N'';
                """;
            AddParameter(command, "@baseline", DbType.Int64, baseline);
            AddParameter(command, "@databaseId", DbType.Int32, databaseId);
            AddParameter(command, "@objectId", DbType.Int32, objectId);
            string? reason = (string?)await command.ExecuteScalarAsync(cancellationToken);
            // An empty result means nothing proved the session unusable, so the exception leaves
            // it open and the outer catch rolls back.
            if (string.IsNullOrWhiteSpace(reason))
                throw new InvalidOperationException(
                    "لم يثبت أن الجرد غير قابل للاستكمال. بقيت الجلسة مفتوحة.");

            // The session is tracked, so whatever CancelSession changes is written by
            // SaveChangesAsync below, together with the log entry.
            session.CancelSession();
            // The entry keeps the baseline and the proof string returned by the script, along with
            // the resolved operator's name and the session's own user id.
            await _unitOfWork.Repository<AuditLog>().AddAsync(new AuditLog
            {
                UserId = actor.Id.ToString(), TableName = "InventoryAuditSessions",
                ActionType = "InvalidInventoryAuditCancelled",
                OldValues = System.Text.Json.JsonSerializer.Serialize(new
                {
                    Status = nameof(InventoryAuditSessionStatus.InProgress),
                    BaselineVersion = baseline
                }),
                NewValues = System.Text.Json.JsonSerializer.Serialize(new
                {
                    session.Id,
                    session.SessionNumber,
                    Status = nameof(InventoryAuditSessionStatus.Cancelled),
                    InvalidityProof = reason,
                    actor.Username,
                    ResolvedByUserId = _authenticatedSession.UserId,
                    session.EndDate
                })
            });
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            try
            {
                // CancellationToken.None stops a late cancellation from interrupting a commit
                // whose changes are already saved. If the commit throws, its outcome is unknown,
                // so the error is wrapped with the session id and the operation name.
                await _unitOfWork.CommitTransactionAsync(CancellationToken.None);
            }
            catch (Exception exception)
            {
                throw new InventoryAuditCommitOutcomeUnknownException(
                    session.Id, "CancelInvalid", exception);
            }
            return true;
        }
        catch
        {
            // Any failure reaches this rollback, including the wrapped commit error. The rollback
            // also ignores cancellation, and the original exception is then rethrown.
            await _unitOfWork.RollbackTransactionAsync(CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// The parameter is created through the command itself, so it belongs to the same provider as
    /// the connection.
    /// </summary>
    private static void AddParameter(DbCommand command, string name, DbType type, object value)
    {
        DbParameter parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.DbType = type;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }
}
