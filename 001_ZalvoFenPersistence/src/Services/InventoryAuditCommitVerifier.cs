/*
 * After a save whose outcome is unknown, checks whether an inventory audit start, scan or
 * completion actually reached the database. It reads the stored rows back and compares them field
 * by field with the values the caller meant to write. Each public method hands a check lambda to
 * VerifyAsync, which creates and opens a new context under a five-second budget linked to the
 * caller's token, then disposes it. The result is NotCommitted when the row shows the write never
 * happened, Committed when every compared field and row version matches, and Conflict otherwise,
 * including on any exception or timeout.
 */
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.InventoryAudit.Commands;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Persistence.Data;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Persistence.Services;

/// <summary>
/// Verifies an audit commit with an unknown outcome using a freshly created
/// context, never the failed command context. A timeout linked to the
/// caller's token bounds the check.
/// </summary>
public sealed class InventoryAuditCommitVerifier(
    IDbContextFactory<ZalvoFenDbContext> contextFactory)
    : IInventoryAuditCommitVerifier
{
    /// <summary>
    /// Serves both as the linked-token deadline and, in whole seconds, as the command timeout, so 5
    /// seconds gives SetCommandTimeout(5).
    /// </summary>
    private static readonly TimeSpan VerificationTimeout = TimeSpan.FromSeconds(5);

    public Task<InventoryAuditCommitOutcome> VerifyStartAsync(
        InventoryAuditSession expected,
        CancellationToken cancellationToken)
        => VerifyAsync(async (db, ct) =>
            {
                var session = await db.InventoryAuditSessions.AsNoTracking()
                    .SingleOrDefaultAsync(x => x.Id == expected.Id, ct);
                // A missing session means the start insert never landed, so this reports
                // NotCommitted, while completion treats a missing session as Conflict.
                if (session is null)
                    return InventoryAuditCommitOutcome.NotCommitted;

                // SameVersion is false when either row version is null or empty, so an expected
                // session without a populated RowVersion always ends as Conflict here.
                if (!SameVersion(expected.RowVersion, session.RowVersion)
                    || session.Status != expected.Status
                    || session.SnapshotVersion != expected.SnapshotVersion
                    || session.StartChangeTrackingVersion != expected.StartChangeTrackingVersion
                    || session.StartGoldItemsObjectId != expected.StartGoldItemsObjectId
                    || session.StartDatabaseId != expected.StartDatabaseId
                    || session.SessionNumber != expected.SessionNumber
                    || session.StartDate != expected.StartDate)
                {
                    return InventoryAuditCommitOutcome.Conflict;
                }

                var expectedLines = expected.Lines.ToArray();
                var actualLines = await db.InventoryAuditLines.AsNoTracking()
                    .Where(x => x.AuditSessionId == expected.Id)
                    .ToListAsync(ct);
                // The loop below walks only the expected lines and would miss extra stored lines,
                // so the count is checked first: 3 expected lines against 4 stored gives Conflict.
                if (expectedLines.Length != actualLines.Count)
                    return InventoryAuditCommitOutcome.Conflict;
                foreach (var line in expectedLines)
                {
                    // If two stored lines share an Id, SingleOrDefault throws, and the catch in
                    // VerifyAsync turns that into Conflict.
                    var actual = actualLines.SingleOrDefault(x => x.Id == line.Id);
                    if (actual is null || !SameLine(line, actual))
                        return InventoryAuditCommitOutcome.Conflict;
                }
                return InventoryAuditCommitOutcome.Committed;
            }, cancellationToken);

    public Task<InventoryAuditCommitOutcome> VerifyScanAsync(
        InventoryAuditLine expected,
        CancellationToken cancellationToken)
        => VerifyAsync(async (db, ct) =>
            {
                var line = await db.InventoryAuditLines.AsNoTracking()
                    .SingleOrDefaultAsync(x => x.Id == expected.Id, ct);
                // A scan has no NotCommitted result: a missing line or any mismatch, including an
                // older RowVersion, is reported as Conflict.
                return line is not null
                    && SameVersion(expected.RowVersion, line.RowVersion)
                    && SameLine(expected, line)
                    ? InventoryAuditCommitOutcome.Committed
                    : InventoryAuditCommitOutcome.Conflict;
            }, cancellationToken);

    public Task<InventoryAuditCommitOutcome> VerifyCompletionAsync(
        InventoryAuditSession expected,
        CancellationToken cancellationToken)
        => VerifyAsync(async (db, ct) =>
            {
                var session = await db.InventoryAuditSessions.AsNoTracking()
                    .SingleOrDefaultAsync(x => x.Id == expected.Id, ct);
                if (session is null)
                    return InventoryAuditCommitOutcome.Conflict;
                // InProgress means the completion update never applied. Any other status goes
                // through the full comparison below, which also requires Completed.
                if (session.Status == InventoryAuditSessionStatus.InProgress)
                    return InventoryAuditCommitOutcome.NotCommitted;
                return SameVersion(expected.RowVersion, session.RowVersion)
                    && session.Status == InventoryAuditSessionStatus.Completed
                    && session.EndDate == expected.EndDate
                    && session.TotalExpectedWeight == expected.TotalExpectedWeight
                    && session.TotalScannedWeight == expected.TotalScannedWeight
                    && session.TotalItemsExpected == expected.TotalItemsExpected
                    && session.TotalItemsScanned == expected.TotalItemsScanned
                    ? InventoryAuditCommitOutcome.Committed
                    : InventoryAuditCommitOutcome.Conflict;
            }, cancellationToken);

    private async Task<InventoryAuditCommitOutcome> VerifyAsync(
        Func<ZalvoFenDbContext, CancellationToken, Task<InventoryAuditCommitOutcome>> check,
        CancellationToken callerToken)
    {
        // The linked source cancels on whichever comes first, the caller's cancellation or the
        // five-second deadline.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(callerToken);
        timeout.CancelAfter(VerificationTimeout);
        try
        {
            // The factory gives a separate context, so nothing tracked by the command's own
            // context affects what is read here.
            var db = await contextFactory.CreateDbContextAsync(timeout.Token);
            try
            {
                // The cast truncates, so a fractional timeout such as 5.9 seconds becomes 5.
                db.Database.SetCommandTimeout((int)VerificationTimeout.TotalSeconds);
                // Opening the connection explicitly keeps one connection for the whole check and
                // lets connection failures fall under the timeout token.
                await db.Database.OpenConnectionAsync(timeout.Token);
                return await check(db, timeout.Token);
            }
            finally
            {
                // Disposing in finally releases the context and its open connection even when the
                // check throws.
                await db.DisposeAsync();
            }
        }
        catch
        {
            // Every failure maps to Conflict, including the OperationCanceledException thrown when
            // the caller cancels, so callers cannot tell cancellation from a real mismatch.
            return InventoryAuditCommitOutcome.Conflict;
        }
    }

    /// <summary>
    /// Both versions must be non-empty, so two nulls compare as unequal here, unlike in
    /// NullableVersionEqual.
    /// </summary>
    private static bool SameVersion(byte[]? expected, byte[]? actual)
        => expected is { Length: > 0 } && actual is { Length: > 0 }
           && expected.AsSpan().SequenceEqual(actual);

    /// <summary>
    /// Id is not compared because both callers already matched the rows by Id. RowVersion is
    /// checked here as well as by VerifyScanAsync.
    /// </summary>
    private static bool SameLine(InventoryAuditLine expected, InventoryAuditLine actual)
        => expected.AuditSessionId == actual.AuditSessionId
           && expected.GoldItemId == actual.GoldItemId
           && expected.ItemBarcode == actual.ItemBarcode
           && expected.ProductName == actual.ProductName
           && expected.IsBulkItem == actual.IsBulkItem
           && expected.ExpectedWeight == actual.ExpectedWeight
           && expected.ExpectedPieces == actual.ExpectedPieces
           && expected.Karat == actual.Karat
           && expected.Purity == actual.Purity
           && expected.ScannedWeight == actual.ScannedWeight
           && expected.ScannedPieces == actual.ScannedPieces
           && expected.IsWeightMeasured == actual.IsWeightMeasured
           && expected.Status == actual.Status
           && SameVersion(expected.RowVersion, actual.RowVersion)
           && NullableVersionEqual(expected.ScannedItemRowVersion, actual.ScannedItemRowVersion)
           && NullableVersionEqual(expected.SnapshotRowVersion, actual.SnapshotRowVersion)
           && expected.SnapshotNetWeight == actual.SnapshotNetWeight
           && expected.SnapshotPurchasePrice == actual.SnapshotPurchasePrice
           && expected.SnapshotLocationStatus == actual.SnapshotLocationStatus
           && expected.IsAddedAfterSnapshot == actual.IsAddedAfterSnapshot;

    /// <summary>
    /// Two nulls are equal, null against a value is unequal, and two empty arrays compare equal.
    /// </summary>
    private static bool NullableVersionEqual(byte[]? expected, byte[]? actual)
        => expected is null ? actual is null
            : actual is not null && expected.AsSpan().SequenceEqual(actual);
}
