/*
 * Starts a new inventory audit by snapshotting every gold item in the vault or showroom into a
 * session with one line per item, and returns the session id. It refuses to run when today is
 * closed or when no change-tracking baseline service was supplied. The baseline is captured before
 * a snapshot-isolation transaction opens, validated inside it, and then recorded on the session
 * before the session is marked complete. The start is refused while another in-progress session
 * already carries such a baseline. Commit failures go through the optional commit verifier, which
 * can turn them into success, a not-committed exception or an unknown-outcome exception.
 */
using MediatR;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using System.Data;
using ZalvoFen.Application.Common;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Application.Features.InventoryAudit.Commands;

public class StartInventoryAuditCommand : IRequest<Guid>
{
    public string Notes { get; set; } = string.Empty;
}

public class StartInventoryAuditCommandHandler : IRequestHandler<StartInventoryAuditCommand, Guid>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;
    private readonly IInventoryAuditCommitVerifier? _commitVerifier;
    /// <summary>
    /// Optional in the constructor, but Handle throws before any database work when it is null.
    /// </summary>
    private readonly IInventoryAuditChangeTrackingBaseline? _changeTrackingBaseline;

    public StartInventoryAuditCommandHandler(
        IUnitOfWork unitOfWork,
        IAuthorizationService auth,
        IInventoryAuditCommitVerifier? commitVerifier = null,
        IInventoryAuditChangeTrackingBaseline? changeTrackingBaseline = null)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
        _commitVerifier = commitVerifier;
        _changeTrackingBaseline = changeTrackingBaseline;
    }

    public async Task<Guid> Handle(StartInventoryAuditCommand request, CancellationToken cancellationToken)
    {
        _auth.RequireAuthenticated();

        if (await DailyClosureGuard.IsTodayClosedAsync(_unitOfWork, cancellationToken))
        {
            throw new InvalidOperationException("لا يمكن تنفيذ العملية، لقد تم إغلاق الصندوق لهذا اليوم.");
        }
        if (_changeTrackingBaseline is null)
        {
            throw new InvalidOperationException(
                "تعذر التحقق من Change Tracking؛ بدء الجرد محجوب للحماية.");
        }

        // Captured before the transaction begins and passed to ValidateAsync inside it, which
        // pairs the baseline with the transaction's snapshot reads.
        var trackingBaseline = await _changeTrackingBaseline
            .CaptureAsync(_unitOfWork, cancellationToken);
        // Snapshot isolation gives the item query below one consistent view while other
        // transactions change gold items.
        await _unitOfWork.BeginTransactionAsync(
            IsolationLevel.Snapshot, cancellationToken);
        try
        {
            await _changeTrackingBaseline
                .ValidateAsync(_unitOfWork, trackingBaseline, cancellationToken);
            // A start is blocked only by an in-progress session with SnapshotVersion 2 or higher
            // that carries all three baseline values. An in-progress session missing any of them,
            // or at version 1, does not block.
            if (await _unitOfWork.Repository<InventoryAuditSession>()
                .Query()
                .AnyAsync(
                    s => s.Status == InventoryAuditSessionStatus.InProgress &&
                         s.SnapshotVersion >= 2 &&
                         s.StartChangeTrackingVersion != null &&
                         s.StartGoldItemsObjectId != null &&
                         s.StartDatabaseId != null,
                    cancellationToken))
            {
                throw new InvalidOperationException(
                    "يوجد جرد موثوق مفتوح بالفعل. استأنف الجلسة السابقة قبل بدء جرد جديد.");
            }

            // Get expected items in store (InVault / Counter)
            var items = await _unitOfWork.Repository<GoldItem>().Query()
                .AsNoTracking()
                .Where(x => x.LocationStatus == LocationStatus.InVault ||
                            x.LocationStatus == LocationStatus.InShowroom)
                .ToListAsync(cancellationToken);

            // Create Session Snapshot
            string sessionNumber = "AUDIT-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            // The session number is "AUDIT-" followed by the UTC date and time to the second, in
            // yyyyMMdd-HHmmss form.
            var session = new InventoryAuditSession(sessionNumber, request.Notes);
            foreach (var item in items)
            {
                // Lines use session.Id, which is already available before the session is saved.
                session.AddLine(InventoryAuditLine.FromSnapshot(session.Id, item));
            }
            session.RecordChangeTrackingBaseline(
                trackingBaseline.Version,
                trackingBaseline.GoldItemsObjectId,
                trackingBaseline.DatabaseId);
            // The baseline is recorded first, then the snapshot is marked complete.
            session.MarkCompleteSnapshot();
            await _unitOfWork.Repository<InventoryAuditSession>().AddAsync(session);

            // Add lines to repository
            foreach (var line in session.Lines)
            {
                // Each line is also added through its own repository after the session is added.
                await _unitOfWork.Repository<InventoryAuditLine>().AddAsync(line);
            }

            await _unitOfWork.SaveChangesAsync(cancellationToken);
            try
            {
                // Commit, rollback and verification use CancellationToken.None, so request
                // cancellation does not interrupt them.
                await _unitOfWork.CommitTransactionAsync(CancellationToken.None);
            }
            catch (Exception commitError)
            {
                await _unitOfWork.RollbackTransactionAsync(CancellationToken.None);
                var outcome = _commitVerifier is null
                    ? InventoryAuditCommitOutcome.Unknown
                    : await _commitVerifier.VerifyStartAsync(session, CancellationToken.None);
                // If the verifier confirms the session was stored, its id is returned as if the
                // commit had succeeded.
                if (outcome == InventoryAuditCommitOutcome.Committed) return session.Id;
                if (outcome == InventoryAuditCommitOutcome.NotCommitted)
                {
                    throw new InventoryAuditCommitOutcomeNotCommittedException(
                        session.Id,
                        "Start",
                        commitError);
                }
                throw new InventoryAuditCommitOutcomeUnknownException(
                    session.Id,
                    "Start",
                    commitError);
            }
            return session.Id;
        }
        catch
        {
            // Every exception from the try block, including the outcome exceptions thrown above,
            // rolls back here and is rethrown unchanged.
            await _unitOfWork.RollbackTransactionAsync(CancellationToken.None);
            throw;
        }
    }
}
