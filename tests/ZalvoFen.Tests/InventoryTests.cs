/*
 * Checks that stock pieces and trays draw grams from the remaining weight of purchase invoice
 * items, and that edits, karat changes and deletes give grams back. It also checks how
 * reservation, sale and dismantling block deletes, merges and transfers, and that closing the
 * daily session refuses later stock writes. Each test opens its own shop, buys 100 g of gold and
 * sends commands and queries through the fixture. Where the commands return no figures,
 * PurchasedGoldLeftAsync reads the gold balance back from the database.
 */
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Features.Accounting.Commands;
using ZalvoFen.Application.Features.Inventory;
using ZalvoFen.Application.Features.Inventory.Commands;
using ZalvoFen.Application.Features.Suppliers;
using ZalvoFen.Application.Features.Vault;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using Xunit;
using static ZalvoFen.Tests.ShopSetup;

namespace ZalvoFen.Tests;

public class InventoryTests
{
    /// <summary>
    /// Gold-source text passed to AddToTrayCommand so the tray's grams are taken from purchased
    /// gold.
    /// </summary>
    private const string FromSupplier = "مشتريات من مورد (جديد)";

    /// <summary>
    /// Sums RemainingWeight over every purchase invoice item in memory after loading the rows. With
    /// the single 100 g purchase each test makes, the result is the purchased gold not yet used.
    /// </summary>
    private static async Task<decimal> PurchasedGoldLeftAsync(ProgramFixture app)
    {
        // A context opened for this one read and disposed when the method returns.
        await using var db = app.NewContext();
        return (await db.Set<PurchaseInvoiceItem>().ToListAsync()).Sum(x => x.RemainingWeight);
    }

    [Fact]
    public async Task Pieces_and_trays_draw_on_the_purchased_gold_and_edits_and_deletes_give_it_back()
    {
        using var app = await OpenShopAsync();
        // All later expectations count down from these 100 grams.
        await BuyGoldAsync(app, 100m);

        // A 5 g piece draws 5 g, so 95 g remain before the tray is filled.
        var ring = (await AddPieceAsync(app, "", 5m)).Barcode;
        var tray = await AddTrayAsync(app, "صينية محابس");
        // InventoryCommandCenterViewModel, "add to tray": weights, pieces, labour and gold source only.
        Assert.True(await app.SendAsync(new AddToTrayCommand(tray.Id, 10.4m, 10m, 4, 0m, FromSupplier)));
        // The tray takes 10 g net (10.4 g gross) as 4 pieces, so 100 − 5 − 10 = 85.
        Assert.Equal(85m, await PurchasedGoldLeftAsync(app));

        var metrics = await app.SendAsync(new GetInventoryDashboardMetricsQuery());
        // Five items are the ring plus the tray's four pieces. 5 + 10 = 15 g of 21K is 15 × 21 /
        // 24 = 13.125 g at 24K.
        Assert.Equal((5, 15m, 13.125m), (metrics.TotalItemCount, metrics.Weight21K, metrics.Total24kEquivalentWeight));
        // The unfiltered query lists two rows, the ring and the tray; IncludeOnlyBulk narrows it
        // to the tray alone.
        Assert.Equal(2, (await app.SendAsync(new GetFilteredInventoryQuery())).Count);
        Assert.Equal(tray.Barcode, (await app.SendAsync(new GetFilteredInventoryQuery { IncludeOnlyBulk = true })).Single().Barcode);

        // The edit form: one more gram comes from the purchased gold.
        Assert.True(await app.SendAsync(new UpdateGoldItemCommand(ring, "خاتم معدل", "خاتم", 21, 6.5m, 6m, 12_000m, 0m,
            "مورد", "Inventory Edit", 1, null, null)));
        var edited = await ItemAsync(app, ring);
        Assert.Equal(("خاتم معدل", 6m, 12_000m), (edited.ProductName, edited.NetWeight, edited.LaborCost));
        // The net weight rose from 5 g to 6 g, so one more gram leaves purchased gold: 85 − 1 =
        // 84.
        Assert.Equal(84m, await PurchasedGoldLeftAsync(app));
        // Down to 18K at the same weight: the 0.75 g of pure gold it no longer holds goes back as 0.857 g of 21K.
        Assert.True(await app.SendAsync(new UpdateGoldItemCommand(ring, "خاتم معدل", "خاتم", 18, 6.5m, 6m, 12_000m, 0m,
            "مورد", "Inventory Edit", 1, null, null)));
        // At 6 g, 21K holds 5.25 g pure and 18K holds 4.5 g. The 0.75 g difference is 0.75 × 24 /
        // 21 ≈ 0.857 g of 21K, so 84 + 0.857.
        Assert.Equal(84.857m, await PurchasedGoldLeftAsync(app));

        // The reason text mirrors what the inventory screen sends for a manual zeroing of the
        // piece.
        Assert.True(await app.SendAsync(new DeleteGoldItemCommand(ring, $"تصفير يدوي: خاتم معدل ({ring})")));
        Assert.True((await ItemAsync(app, ring)).IsDeleted);
        // The delete soft-deletes the ring and returns its 18K gold as 21K grams (about 5.143 g).
        // That leaves 100 minus only the tray's 10 g.
        Assert.Equal(90m, await PurchasedGoldLeftAsync(app));
        // Only the tray's four pieces remain counted once the deleted ring drops out.
        Assert.Equal(4, (await app.SendAsync(new GetInventoryDashboardMetricsQuery())).TotalItemCount);
    }

    [Fact]
    public async Task Merging_and_declaring_stock_while_reserved_and_sold_pieces_can_be_neither_deleted_nor_merged()
    {
        using var app = await OpenShopAsync();
        await BuyGoldAsync(app, 100m);
        // Labour of 8,000 on 4 g and 13,000 on 6 g; the merge below averages these by weight.
        var a = await AddPieceAsync(app, "", 4m, 8_000m);
        var b = await AddPieceAsync(app, "", 6m, 13_000m);

        // Reserved (the sales cart's request): no delete, no merge, until the inventory screen releases it.
        Assert.True(await app.SendAsync(new ReserveItemCommand(Guid.NewGuid(), a.Id, 1, 4m)));
        // RefusedAsync is given the exception type and a fragment of the refusal message for each
        // blocked action.
        await RefusedAsync<InvalidOperationException>(() => app.SendAsync(new DeleteGoldItemCommand(a.Barcode, "تصفير")), "محجوزة");
        await RefusedAsync<ArgumentException>(() => app.SendAsync(new MergeGoldItemsCommand([a.Id, b.Id], "طقم", "خاتم", "")), "غير محجوزة");
        Assert.True(await app.SendAsync(new ReleaseGoldItemReservationCommand(a.Barcode)));
        // Releasing a reservation puts the piece back in the vault.
        Assert.Equal(LocationStatus.InVault, (await ItemAsync(app, a.Barcode)).LocationStatus);

        // InventoryCommandCenterViewModel.ExecuteMergeAsync: the size is always sent empty.
        Assert.True(await app.SendAsync(new MergeGoldItemsCommand([a.Id, b.Id], "طقم خواتم", a.ItemType, string.Empty)));
        // Merging soft-deletes both source pieces and creates one new item in their place.
        Assert.True((await ItemAsync(app, a.Barcode)).IsDeleted && (await ItemAsync(app, b.Barcode)).IsDeleted);
        var merged = (await app.SendAsync(new GetFilteredInventoryQuery())).Single();
        // Net weights add to 10 g and pieces to 2. Labour is weighted by grams: (4 × 8,000 + 6 ×
        // 13,000) / 10 = 11,000.
        Assert.Equal(("طقم خواتم", 10m, 2, 11_000m), (merged.ProductName, merged.NetWeight, merged.PieceCount, merged.LaborCost));

        // Unrecorded stock found in the shop is declared without drawing on any gold.
        Assert.True(await app.SendAsync(new RecordInventoryDeclarationCommand("سوار مصرح", "آخر", 21, 7m, 1, "وجد في الخزنة")));
        var declared = (await app.SendAsync(new GetFilteredInventoryQuery())).Single(x => x.ProductName == "سوار مصرح");
        // A declaration lands in the showroom under a fixed supplier name rather than any real
        // supplier.
        Assert.Equal((7m, LocationStatus.InShowroom, "تصريح داخلي"), (declared.NetWeight, declared.LocationStatus, declared.SupplierName));

        // Dismantled pieces count as sold: no delete, no merge.
        Assert.True(await app.SendAsync(new ProcessDismantlingCommand([declared.Barcode], "تفكيك")));
        await RefusedAsync<InvalidOperationException>(() => app.SendAsync(new DeleteGoldItemCommand(declared.Barcode, "تصفير")), "مباعة");
        // The merge is refused with the same message as for a reserved piece, even though the
        // merged item itself is unreserved.
        await RefusedAsync<ArgumentException>(() => app.SendAsync(new MergeGoldItemsCommand([declared.Id, merged.Id], "طقم", "خاتم", "")), "غير محجوزة");
    }

    [Fact]
    public async Task Moving_dismantling_and_delivering_to_a_supplier_and_a_closed_day_refuses_stock_writes()
    {
        using var app = await OpenShopAsync();
        var supplier = await BuyGoldAsync(app, 100m);
        var ring = (await AddPieceAsync(app, "", 5m, 10_000m)).Barcode;
        var chain = (await AddPieceAsync(app, "", 8m, 0m)).Barcode;

        // A transfer takes the barcodes and a target location name; the trailing string is left
        // empty.
        Assert.True(await app.SendAsync(new TransferItemsCommand([ring, chain], "Vault", "")));
        Assert.Equal(LocationStatus.InVault, (await ItemAsync(app, chain)).LocationStatus);
        Assert.True(await app.SendAsync(new TransferItemsCommand([ring], "Showroom", "")));
        Assert.Equal(LocationStatus.InShowroom, (await ItemAsync(app, ring)).LocationStatus);

        // Dismantling: the pieces leave stock and their gold goes to the scrap account, labour is written off.
        Assert.Equal([5m, 8m], (await app.SendAsync(new GetItemsByBarcodesQuery([ring, chain]))).Select(x => x.NetWeight).Order());
        // The query confirms the 5 g and 8 g weights that dismantling has to carry into the scrap
        // posting.
        Assert.True(await app.SendAsync(new ProcessDismantlingCommand([ring, chain], "تفكيك")));
        Assert.Equal(LocationStatus.Sold, (await ItemAsync(app, ring)).LocationStatus);
        // A piece that is already dismantled cannot be dismantled again; the command answers false
        // rather than throwing.
        Assert.False(await app.SendAsync(new ProcessDismantlingCommand([ring], "تفكيك")));
        await RefusedAsync<InvalidOperationException>(() => app.SendAsync(new TransferItemsCommand([ring], "Vault", "")), "مباعة");
        await using (var db = app.NewContext())
        {
            // Dismantling posts under the reference DSMTL- followed by the barcode, so only the
            // ring's lines are read here.
            var lines = await db.Set<JournalEntryLine>().Where(l => l.JournalEntry.ReferenceNumber == $"DSMTL-{ring}").ToListAsync();
            Assert.Equal(5m, lines.Sum(l => l.DebitGold));
            // 50,000 is the ring's 5 g times 10,000 labour a gram. The chain was added with no
            // labour, so it would add nothing.
            Assert.Equal(50_000m, lines.Sum(l => l.DebitIQD));
        }

        // DeliverToSupplierDialog: a sold piece is not handed back.
        await RefusedAsync<Exception>(() => app.SendAsync(new DeliverItemToSupplierCommand(supplier, ring)), "مباعة");

        // A fresh piece, added while the day is still open, is used to show that refusals come
        // from the closed day and not from the piece's state.
        var other = (await AddPieceAsync(app, "", 3m)).Barcode;
        // Closing the session here comes before the transfer, delivery and balance attempts below,
        // which all need a closed day.
        Assert.True((await app.SendAsync(new CloseDailySessionCommand(0m, null, []))).Success);
        await RefusedAsync<InvalidOperationException>(() => app.SendAsync(new TransferItemsCommand([other], "Vault", "")), "مغلق");
        await RefusedAsync<InvalidOperationException>(() => app.SendAsync(new DeliverItemToSupplierCommand(supplier, other)), "مغلق");
        // PhysicalGoldBalanceViewModel.SaveBalancesAsync; past this guard its duplicate check (Math.Abs over
        // decimals) is not translated by SQLite, so the posting itself runs only on SQL Server.
        await RefusedAsync<InvalidOperationException>(() =>
            app.SendAsync(new AddPhysicalGoldBalanceCommand(21, 10m, "جديد", "رصيد افتتاحي")), "مغلق");
        // The refused transfer left the piece where it was added.
        Assert.Equal(LocationStatus.InShowroom, (await ItemAsync(app, other)).LocationStatus);
    }
}
