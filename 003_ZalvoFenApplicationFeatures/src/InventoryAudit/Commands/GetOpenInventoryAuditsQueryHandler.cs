/*
 * Returns the inventory audit sessions that are still open, to authenticated callers only. A
 * session counts as open if it is in progress or pending settlement, or if it is completed and has
 * an archive audit-log entry. Sessions and their lines are loaded in one query, ordered by start
 * date. Each session is then projected in memory into an OpenInventoryAudit with piece totals, a
 * copy of its row version and readiness flags.
 */
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace ZalvoFen.Application.Features.InventoryAudit.Commands;

public sealed class GetOpenInventoryAuditsQueryHandler
    : IRequestHandler<
        GetOpenInventoryAuditsQuery,
        IReadOnlyList<OpenInventoryAudit>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public GetOpenInventoryAuditsQueryHandler(
        IUnitOfWork unitOfWork,
        IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<IReadOnlyList<OpenInventoryAudit>> Handle(
        GetOpenInventoryAuditsQuery request,
        CancellationToken cancellationToken)
    {
        _auth.RequireAuthenticated();

        // This query is not executed here. It becomes a subquery inside the session filter below.
        // A completed session matches only if some log with the archive action has OldValues equal
        // to the session Id as lowercase Guid text.
        var archives = _unitOfWork.Repository<AuditLog>()
            .Query()
            .Where(x => x.ActionType
                == CloseInventoryAuditWithDifferencesCommand.ArchiveAction);

        // The sessions are only read, so they are not tracked. Include loads every line,
        // soft-deleted ones too, and the projection filters those out where needed.
        var sessions = await _unitOfWork.Repository<InventoryAuditSession>()
            .Query()
            .AsNoTracking()
            .Include(s => s.Lines)
            .Where(s =>
                s.Status == InventoryAuditSessionStatus.InProgress
                || s.Status == InventoryAuditSessionStatus.PendingSettlement
                || (s.Status == InventoryAuditSessionStatus.Completed
                    && archives.Any(x =>
                        x.OldValues == s.Id.ToString().ToLower())))
            .OrderBy(s => s.StartDate)
            .ToListAsync(cancellationToken);

        // The expected total sums the non-deleted lines. The scanned total also skips Pending
        // lines: with non-deleted lines expected 3 and 2, where the second is Pending with 1
        // scanned, expected is 5 and scanned counts only the first line. RowVersion is cloned so
        // the caller gets its own array, and it becomes null when missing or empty. The readiness
        // flag needs snapshot version 2 or higher, all three start markers and at least one line.
        // Every line, deleted ones included, must also be matched with equal pieces and weight.
        return sessions.Select(s => new OpenInventoryAudit(
            s.Id,
            s.SessionNumber,
            s.StartDate,
            s.Lines.Where(l => !l.IsDeleted).Sum(l => l.ExpectedPieces),
            s.Lines
                .Where(l => !l.IsDeleted && l.Status != AuditLineStatus.Pending)
                .Sum(l => l.ScannedPieces),
            s.Status,
            s.RowVersion is { Length: > 0 }
                ? (byte[])s.RowVersion.Clone()
                : null,
            s.SnapshotVersion >= 2
                && s.StartChangeTrackingVersion.HasValue
                && s.StartGoldItemsObjectId.HasValue
                && s.StartDatabaseId.HasValue
                && s.Lines.Count > 0
                && s.Lines.All(l =>
                    l.IsAddedAfterSnapshot == false
                    && l.HasTrustedSnapshot
                    && l.IsWeightMeasured.HasValue
                    && l.Status == AuditLineStatus.Matched
                    && l.ScannedPieces == l.ExpectedPieces
                    && l.ScannedWeight == l.ExpectedWeight),
            s.SnapshotVersion,
            s.StartChangeTrackingVersion.HasValue
                && s.StartGoldItemsObjectId.HasValue
                && s.StartDatabaseId.HasValue,
            s.Status is InventoryAuditSessionStatus.Completed
                or InventoryAuditSessionStatus.PendingSettlement)).ToArray();
    }
}
