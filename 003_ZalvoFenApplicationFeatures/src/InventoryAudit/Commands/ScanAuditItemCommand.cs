/*
 * Records one barcode scan against an in-progress inventory audit session and returns true once it
 * is stored. After authentication, input checks and a closed-day check, it opens a serializable
 * transaction. It then either updates the session's existing line for the barcode or, if none
 * exists, creates a post-snapshot line from the matching gold item. Either way the line gets the
 * item's current row version and the scanned quantities, and the session records that an
 * observation was saved. If the commit throws, an optional verifier decides between returning
 * true, a not-committed exception and an unknown-outcome exception.
 */
using MediatR;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Application.Common;
using ZalvoFen.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Data;

namespace ZalvoFen.Application.Features.InventoryAudit.Commands;

public class ScanAuditItemCommand : IRequest<bool>
{
    public Guid SessionId { get; set; }
    public string Barcode { get; set; } = string.Empty;
    public decimal ScannedWeight { get; set; }
    /// <summary>
    /// Only used for bulk items; any other item is always scanned as one piece.
    /// </summary>
    public int ScannedPieces { get; set; }
    /// <summary>
    /// Only honoured for bulk items; for other items the handler passes false to ScanItem.
    /// </summary>
    public bool IsWeightMeasured { get; set; }
}

public class ScanAuditItemCommandHandler : IRequestHandler<ScanAuditItemCommand, bool>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;
    /// <summary>
    /// Optional; when null, a failed commit is always reported through
    /// InventoryAuditCommitOutcomeUnknownException.
    /// </summary>
    private readonly IInventoryAuditCommitVerifier? _commitVerifier;

    public ScanAuditItemCommandHandler(
        IUnitOfWork unitOfWork,
        IAuthorizationService auth,
        IInventoryAuditCommitVerifier? commitVerifier = null)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
        _commitVerifier = commitVerifier;
    }

    public async Task<bool> Handle(ScanAuditItemCommand request, CancellationToken cancellationToken)
    {
        _auth.RequireAuthenticated();
        
        if (string.IsNullOrWhiteSpace(request.Barcode)) throw new InvalidOperationException("يرجى إدخال باركود صحيح.");
        // Negative pieces or weight are rejected, but zero passes both checks.
        if (request.ScannedPieces < 0) throw new InvalidOperationException("عدد القطع لا يمكن أن يكون سالباً.");
        if (request.ScannedWeight < 0) throw new InvalidOperationException("الوزن لا يمكن أن يكون سالباً.");

        // Checked before the transaction opens, so a closed day rejects the scan without reading
        // or writing any audit rows.
        if (await DailyClosureGuard.IsTodayClosedAsync(_unitOfWork, cancellationToken))
        {
            throw new InvalidOperationException("لا يمكن تنفيذ العملية، لقد تم إغلاق الصندوق لهذا اليوم.");
        }

        // Serializable isolation makes the read of a line and the possible insert of a new one
        // behave as if concurrent scans ran one after another.
        await _unitOfWork.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);
        try
        {
            // Find the line by session and barcode
            var line = await _unitOfWork.Repository<InventoryAuditLine>().Query()
                .FirstOrDefaultAsync(l => l.AuditSessionId == request.SessionId && l.ItemBarcode == request.Barcode, cancellationToken);

            // Tracked so that RecordObservationSaved below is saved with the line. Only an
            // InProgress session matches, so a scan into a missing or finished session throws even
            // when its line exists.
            var session = await _unitOfWork.Repository<InventoryAuditSession>().Query()
                .AsTracking()
                .FirstOrDefaultAsync(
                    s => s.Id == request.SessionId
                        && s.Status == InventoryAuditSessionStatus.InProgress,
                    cancellationToken);
            if (session == null)
            {
                throw new InvalidOperationException("جلسة الجرد غير موجودة أو غير مفتوحة.");
            }

            // A barcode that is not in the snapshot is looked up among gold items; a found item
            // gets a post-snapshot line, and an unknown barcode throws, which rolls back through
            // the outer catch.
            if (line == null)
            {
                var item = await _unitOfWork.Repository<GoldItem>().Query()
                    .AsNoTracking()
                    .FirstOrDefaultAsync(g => g.Barcode == request.Barcode, cancellationToken);
                if (item != null)
                {
                    line = InventoryAuditLine.ForPostSnapshotItem(request.SessionId, item);
                    line.RecordScannedItemVersion(item.RowVersion);
                    // A non-bulk item always counts as one piece with the measured flag false. For
                    // example, ScannedPieces 5 for a single ring is stored as 1.
                    line.ScanItem(
                        request.ScannedWeight,
                        item.IsBulkItem ? request.ScannedPieces : 1,
                        item.IsBulkItem && request.IsWeightMeasured);
                    await _unitOfWork.Repository<InventoryAuditLine>().AddAsync(line);
                }
                else
                {
                    throw new Exception($"Item with barcode {request.Barcode} not found in database.");
                }
            }
            else
            {
                // IgnoreQueryFilters lets the version be read even for an item excluded by global
                // query filters; if no row matches, the recorded version is null.
                var scannedItemVersion = await _unitOfWork.Repository<GoldItem>().Query()
                    .AsNoTracking()
                    .IgnoreQueryFilters()
                    .Where(g => g.Id == line.GoldItemId)
                    .Select(g => g.RowVersion)
                    .FirstOrDefaultAsync(cancellationToken);
                line.RecordScannedItemVersion(scannedItemVersion);
                line.ScanItem(
                    request.ScannedWeight,
                    line.IsBulkItem ? request.ScannedPieces : 1,
                    line.IsBulkItem && request.IsWeightMeasured);
                _unitOfWork.Repository<InventoryAuditLine>().Update(line);
            }

            session.RecordObservationSaved();
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            try
            {
                // Commit, rollback and verification use CancellationToken.None, so a cancelled
                // request does not interrupt them.
                await _unitOfWork.CommitTransactionAsync(CancellationToken.None);
            }
            catch (Exception commitError)
            {
                // A commit that throws may still have been applied, so after rolling back, the
                // verifier is asked, using the in-memory line, whether the scan landed.
                await _unitOfWork.RollbackTransactionAsync(CancellationToken.None);
                var outcome = _commitVerifier is null
                    ? InventoryAuditCommitOutcome.Unknown
                    : await _commitVerifier.VerifyScanAsync(line, CancellationToken.None);
                // A confirmed commit counts as success despite the exception.
                if (outcome == InventoryAuditCommitOutcome.Committed) return true;
                if (outcome == InventoryAuditCommitOutcome.NotCommitted)
                {
                    throw new InventoryAuditCommitOutcomeNotCommittedException(
                        request.SessionId,
                        "Scan",
                        commitError);
                }

                throw new InventoryAuditCommitOutcomeUnknownException(
                    request.SessionId,
                    "Scan",
                    commitError);
            }
            return true;
        }
        catch
        {
            // Every exception from the try block, including the outcome exceptions thrown above,
            // passes through here and is rethrown unchanged.
            await _unitOfWork.RollbackTransactionAsync(CancellationToken.None);
            throw;
        }
    }
}
