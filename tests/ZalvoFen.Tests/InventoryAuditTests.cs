/*
 * Tests an inventory count from the open session to its close. Each test opens a fresh shop,
 * stocks it with pieces or a tray, and writes an open session through
 * SessionStartedAsOnSqlServerAsync. Scanning, review and finalizing then go through the mediator.
 * Order matters here: scans need an existing session, and finalizing changes piece locations, so a
 * later session sees what an earlier one decided. The third test covers the guards. Closing or
 * cancelling needs single-shop mode, and once the daily cash session is closed every count write
 * is refused while the open session stays in progress.
 */
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Features.Accounting.Commands;
using ZalvoFen.Application.Features.Inventory;
using ZalvoFen.Application.Features.InventoryAudit.Commands;
using ZalvoFen.Application.Features.InventoryAudit.Queries;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using Xunit;
using static ZalvoFen.Tests.ShopSetup;

namespace ZalvoFen.Tests;

/// <summary>
/// StartInventoryAuditCommand runs only on SQL Server (change-tracking baseline in T-SQL, Snapshot
/// isolation), so an open session is written here as that handler writes it: every piece in stock
/// snapshotted through InventoryAuditLine.FromSnapshot, with the baseline SQL Server would report.
/// The steps after it run through the mediator.
/// </summary>
public class InventoryAuditTests
{
    /// <summary>
    /// Only pieces in the vault or showroom are snapshotted. A piece already marked Missing gets no
    /// expected line, which is why scanning it in a later count flags it as found.
    /// </summary>
    private static async Task<Guid> SessionStartedAsOnSqlServerAsync(ProgramFixture app)
    {
        await using var db = app.NewContext();
        var session = new InventoryAuditSession("AUDIT-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"), "بدء جرد المخزون");
        foreach (var item in await db.Set<GoldItem>().AsNoTracking()
                     .Where(x => x.LocationStatus == LocationStatus.InVault || x.LocationStatus == LocationStatus.InShowroom).ToListAsync())
            session.AddLine(InventoryAuditLine.FromSnapshot(session.Id, item));
        // The baseline is recorded and the snapshot marked complete before saving, so the session
        // carries both, like one opened on SQL Server.
        session.RecordChangeTrackingBaseline(1, 1, 1);
        session.MarkCompleteSnapshot();
        db.Add(session);
        await db.SaveChangesAsync();
        return session.Id;
    }

    [Fact]
    public async Task An_open_count_is_scanned_reviewed_and_finalized_marking_unscanned_pieces_missing_and_trimming_short_trays()
    {
        using var app = await OpenShopAsync();
        await BuyGoldAsync(app, 100m);
        var ring = (await AddPieceAsync(app, "", 5m)).Barcode;
        var chain = (await AddPieceAsync(app, "", 8m)).Barcode;
        var tray = await AddTrayAsync(app, "صينية محابس");
        // The tray holds 4 pieces with 10.4 g gross and 10 g net.
        Assert.True(await app.SendAsync(new AddToTrayCommand(tray.Id, 10.4m, 10m, 4, 0m)));
        var sessionId = await SessionStartedAsOnSqlServerAsync(app);

        var open = Assert.Single(await app.SendAsync(new GetOpenInventoryAuditsQuery()));
        // Six expected pieces: the ring, the chain and the tray's four.
        Assert.Equal((sessionId, 6, 0), (open.SessionId, open.ExpectedPieces, open.ScannedPieces));

        // InventoryAuditViewModel.PreviewBarcodeAsync saves a single piece at once, with its book weight.
        var info = await app.SendAsync(new GetAuditItemInfoQuery(sessionId, ring));
        Assert.NotNull(info);
        // The scanned weight is the book weight and IsWeightMeasured is false, so the piece is
        // counted without being weighed.
        Assert.True(await app.SendAsync(new ScanAuditItemCommand
            { SessionId = sessionId, Barcode = info.Barcode, ScannedPieces = 1, ScannedWeight = info.ExpectedWeight, IsWeightMeasured = false }));
        // ScanBarcodeAsync, for a tray: the counted pieces and the weighed weight.
        Assert.Equal(4, (await app.SendAsync(new GetAuditItemInfoQuery(sessionId, tray.Barcode)))!.ExpectedPieces);
        // Three of the tray's four pieces are counted and 7.8 g is weighed.
        Assert.True(await app.SendAsync(new ScanAuditItemCommand
            { SessionId = sessionId, Barcode = tray.Barcode, ScannedPieces = 3, ScannedWeight = 7.8m, IsWeightMeasured = true }));
        // An unknown barcode is refused and adds nothing to the scanned total.
        await RefusedAsync<Exception>(() => app.SendAsync(new ScanAuditItemCommand
            { SessionId = sessionId, Barcode = "NO-SUCH", ScannedPieces = 1 }), "not found");
        // Four scanned pieces: the ring plus the three counted in the tray.
        Assert.Equal(4, Assert.Single(await app.SendAsync(new GetOpenInventoryAuditsQuery())).ScannedPieces);

        // Off SQL Server change tracking cannot be read: the review says so and still lists every line.
        var report = await app.SendAsync(new GetInventoryAuditDifferencesQuery(sessionId, ForSettlementReview: false));
        Assert.False(report.ChangeTrackingVerified);
        // Shortage 2 is 6 expected minus 4 scanned: the unscanned chain and the tray's missing
        // piece.
        Assert.Equal((6, 4, 2), (report.ExpectedPieces, report.ScannedPieces, report.ShortagePieces));
        Assert.Equal(AuditLineStatus.Matched, report.Rows.Single(x => x.Barcode == ring).LineStatus);
        // The chain was never scanned, so it is still Pending, not yet Missing.
        Assert.Equal(AuditLineStatus.Pending, report.Rows.Single(x => x.Barcode == chain).LineStatus);
        Assert.Equal(AuditLineStatus.Shortage, report.Rows.Single(x => x.Barcode == tray.Barcode).LineStatus);

        var result = await app.SendAsync(new FinalizeInventoryAuditCommand(sessionId));
        // 6 expected, 4 scanned, 4 matched, 2 missing and one tray short.
        Assert.Equal((6, 4, 4, 2, 1), (result.TotalItemsExpected, result.TotalItemsScanned, result.MatchedItemsCount,
            result.MissingItemsCount, result.TraysWithShortageCount));
        // Finalizing turns the unscanned chain from Pending into Missing, while the scanned ring
        // keeps its location.
        Assert.Equal(LocationStatus.Missing, (await ItemAsync(app, chain)).LocationStatus);
        Assert.Equal(LocationStatus.InShowroom, (await ItemAsync(app, ring)).LocationStatus);
        var counted = await ItemAsync(app, tray.Barcode);
        // The tray takes the counted values. Its net is 0.3 g under gross, the same 0.1 g per
        // piece as the 0.4 g over four pieces it had before.
        Assert.Equal((3, 7.8m, 7.5m), (counted.PieceCount, counted.GrossWeight, counted.NetWeight));
        Assert.Empty(await app.SendAsync(new GetOpenInventoryAuditsQuery()));
        // A finalized session is no longer in progress, so finalizing it again is refused.
        await RefusedAsync<InvalidOperationException>(() => app.SendAsync(new FinalizeInventoryAuditCommand(sessionId)), "لم تعد قيد التنفيذ");
        await using var db = app.NewContext();
        // Finalizing writes an audit-log record of the approval.
        Assert.True(await db.Set<AuditLog>().AnyAsync(x => x.ActionType == "InventoryAuditApprovedAndFinalized"));
    }

    [Fact]
    public async Task A_missing_piece_scanned_in_a_later_count_is_flagged_found_and_offered_for_restoring()
    {
        using var app = await OpenShopAsync();
        await BuyGoldAsync(app, 100m);
        var ring = (await AddPieceAsync(app, "", 5m)).Barcode;
        var chain = await AddPieceAsync(app, "", 8m);
        var first = await SessionStartedAsOnSqlServerAsync(app);
        Assert.True(await app.SendAsync(new ScanAuditItemCommand { SessionId = first, Barcode = ring, ScannedPieces = 1, ScannedWeight = 5m }));
        // The chain is left unscanned in the first count, so finalizing marks it Missing.
        await app.SendAsync(new FinalizeInventoryAuditCommand(first));
        Assert.Equal(LocationStatus.Missing, (await ItemAsync(app, chain.Barcode)).LocationStatus);

        // The next count finds the chain again: InventoryAuditViewModel.CanRestoreFoundItem reads the flag,
        // which a piece in stock never gets.
        var next = await SessionStartedAsOnSqlServerAsync(app);
        // The chain was Missing when the second count started, so it has no snapshot line there,
        // yet its scan is still accepted.
        foreach (var (barcode, grams) in new[] { (chain.Barcode, 8m), (ring, 5m) })
            Assert.True(await app.SendAsync(new ScanAuditItemCommand { SessionId = next, Barcode = barcode, ScannedPieces = 1, ScannedWeight = grams }));
        var rows = (await app.SendAsync(new GetInventoryAuditDifferencesQuery(next))).Rows;
        var found = rows.Single(x => x.Barcode == chain.Barcode);
        Assert.True(found.FoundMissingItem);
        Assert.False(rows.Single(x => x.Barcode == ring).FoundMissingItem);
        // The found line's id leads back to the chain's own stock item.
        Assert.Equal(chain.Id, (await app.SendAsync(new GetFoundInventoryAuditItemQuery(next, found.AuditLineId!.Value))).Id);
    }

    [Fact]
    public async Task Closing_or_cancelling_a_count_needs_single_shop_mode_and_a_closed_day_refuses_every_count_write()
    {
        using var app = await OpenShopAsync();
        await BuyGoldAsync(app, 100m);
        var ring = (await AddPieceAsync(app, "", 5m)).Barcode;
        var sessionId = await SessionStartedAsOnSqlServerAsync(app);
        // The row version from the review is what close and cancel are given for the session.
        var version = (await app.SendAsync(new GetInventoryAuditDifferencesQuery(sessionId))).SessionRowVersion!;

        // Without single-shop mode the approval goes through the SQL approver login, not these commands.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            app.SendAsync(new CloseInventoryAuditWithDifferencesCommand(sessionId, version)));
        // Cancelling is refused the same way as closing.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            app.SendAsync(new CancelInvalidInventoryAuditCommand(sessionId, version)));

        // Closes today's cash session, which blocks the count writes below.
        Assert.True((await app.SendAsync(new CloseDailySessionCommand(0m, null, []))).Success);
        const string closed = "تم إغلاق الصندوق";
        await RefusedAsync<InvalidOperationException>(() => app.SendAsync(new StartInventoryAuditCommand { Notes = "بدء جرد المخزون" }), closed);
        await RefusedAsync<InvalidOperationException>(() => app.SendAsync(new ScanAuditItemCommand
            { SessionId = sessionId, Barcode = ring, ScannedPieces = 1, ScannedWeight = 5.5m }), closed);
        await RefusedAsync<InvalidOperationException>(() => app.SendAsync(new FinalizeInventoryAuditCommand(sessionId)), closed);
        // None of the refused writes changed the open session; it is still in progress.
        Assert.Equal(InventoryAuditSessionStatus.InProgress, Assert.Single(await app.SendAsync(new GetOpenInventoryAuditsQuery())).Status);
    }
}
