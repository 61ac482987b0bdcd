/*
 * Tests trade-ins, returns and resale guards on shops opened without capital, so the cash box
 * starts at 0 and every cash check equals exactly the money taken in or paid back. TradeInAsync
 * builds the common starting point: 20 g bought, the ring and chain made from it, and both traded
 * against 5 g of scrap. One test edits that receipt and then deletes it, checking after each step
 * that stock, scrap and cash match a single posting. The other tests sell pieces for cash, return
 * a line, and confirm that a sold piece or a returned line cannot be used a second time.
 * ScrapAsync reads the net 21K scrap weight straight from the database.
 */
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Features.Inventory;
using ZalvoFen.Application.Features.Sales;
using ZalvoFen.Application.Features.Sales.Queries;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using Xunit;
using static ZalvoFen.Tests.ShopSetup;

namespace ZalvoFen.Tests;

public class TradeInAndReturnTests
{
    // The trade-in screen: 5 g of 21K scrap at 100,000 a gram in, the ring (5 g) and the chain (3 g)
    // out at the live price plus labour; the customer pays the difference, 420,000, in cash.
    private static async Task<(string Number, GoldItem Ring, GoldItem Chain)> TradeInAsync(ProgramFixture app)
    {
        // Each piece comes from AddPieceAsync with 5,000 labour a gram.
        var (ring, chain) = await RingAndChainAsync(app);
        // The scrap is worth 5 × 100,000 = 500,000.
        var scrap = new List<IncomingScrapItem> { new(21, GoldHelper.GetPurity(21), 5m, 100_000m) };
        // Ring 5 × 110,000 + 25,000 = 575,000; chain 3 × 110,000 + 15,000 = 345,000; together
        // 920,000, against 500,000 of scrap, leaves the 420,000 difference.
        var sold = new List<OutgoingNewItem>
        {
            new(ring.Id, 5m * Price21 + 25_000m, false, 1, 5m, 25_000m),
            new(chain.Id, 3m * Price21 + 15_000m, false, 1, 3m, 15_000m),
        };
        // 420,000 is passed both as the net settlement and as the amount paid, so the customer
        // pays the whole difference.
        var number = await app.SendAsync(new ProcessTradeInCommand(scrap, sold, 420_000m, "زبون نقدي", "", "نقدي", 420_000m, "د.ع", -420_000m, null, "admin"));
        return (number, ring, chain);
    }

    [Fact]
    public async Task Trade_in_takes_scrap_into_the_vault_sells_the_new_pieces_and_lists_the_receipt()
    {
        using var app = await OpenShopAsync();
        var (number, _, _) = await TradeInAsync(app);

        Assert.Equal(LocationStatus.Sold, (await app.SendAsync(new GetItemByBarcodeQuery("R-1")))!.LocationStatus);
        Assert.Equal(LocationStatus.Sold, (await app.SendAsync(new GetItemByBarcodeQuery("C-1")))!.LocationStatus);
        Assert.Equal(5m, await ScrapAsync(app));
        // With no capital, the cash box holds exactly the 420,000 paid.
        Assert.Equal(420_000m, await CashAsync(app));
        await AssertJournalBalancesAsync(app);

        var listed = await app.SendAsync(new GetTradeInReceiptsQuery(1, 10, null, null));
        var receipt = Assert.Single(listed.Items);
        Assert.Equal(number, receipt.ReceiptNumber);
        Assert.Equal(500_000m, receipt.TotalScrapValue);
        // 920,000 is the ring and chain together, as priced in TradeInAsync.
        Assert.Equal(920_000m, receipt.TotalPurchaseValue);
        Assert.Equal(5m, listed.TotalScrapWeight);
    }

    [Fact]
    public async Task Editing_a_trade_in_reposts_it_once_and_deleting_it_undoes_stock_scrap_and_cash()
    {
        using var app = await OpenShopAsync();
        await TradeInAsync(app);
        var listed = Assert.Single((await app.SendAsync(new GetTradeInReceiptsQuery(1, 10, null, null))).Items);

        // Edit: the screen loads the receipt, the chain is taken off, the customer now pays 75,000.
        var loaded = (await app.SendAsync(new GetTradeInReceiptDetailsQuery(listed.Id)))!;
        // The price per gram is rebuilt from the stored line: 500,000 / 5 = 100,000.
        var scrap = loaded.Items.Where(i => i.IsIncoming)
            .Select(i => new IncomingScrapItem(i.Karat, GoldHelper.GetPurity(i.Karat), i.Weight, i.Value / i.Weight, null, 1)).ToList();
        // Only the 5 g outgoing line is kept, which is the ring; the 3 g chain line is dropped.
        var kept = loaded.Items.Where(i => !i.IsIncoming && i.Weight == 5m)
            .Select(i => new OutgoingNewItem(i.GoldItemId!.Value, i.Value, i.IsBulkItem, 1, i.Weight, 0m)).ToList();
        // The refused edit and the accepted one share every field except the item list.
        UpdateTradeInCommand Edit(List<OutgoingNewItem> items) => new()
        {
            OldReceiptId = loaded.Id, ScrapItems = scrap, NewItems = items, NetSettlementAmount = 75_000m,
            CustomerName = loaded.CustomerName, CustomerPhone = "", PaymentMethod = "نقدي", AmountPaid = 75_000m, CashierUsername = "admin",
        };
        // A piece that is no longer in stock is not charged for: the edit is refused and changes nothing.
        await RefusedAsync<InvalidOperationException>(() => app.SendAsync(Edit([.. kept, new OutgoingNewItem(Guid.NewGuid(), 100_000m, false, 1, 1m, 0m)])),
            "غير موجودة في المخزون");
        // The chain is still sold after the refusal, so the old receipt was left untouched.
        Assert.Equal(LocationStatus.Sold, (await app.SendAsync(new GetItemByBarcodeQuery("C-1")))!.LocationStatus);
        // Ring 575,000 − scrap 500,000 = the 75,000 settlement.
        await app.SendAsync(Edit(kept));

        Assert.Equal(LocationStatus.InVault, (await app.SendAsync(new GetItemByBarcodeQuery("C-1")))!.LocationStatus);
        // Still 5 g rather than 10 g: the edit reposted the scrap once instead of adding it again.
        Assert.Equal(5m, await ScrapAsync(app));
        // 75,000 replaces the earlier 420,000 instead of adding to it.
        Assert.Equal(75_000m, await CashAsync(app));
        var edited = Assert.Single((await app.SendAsync(new GetTradeInReceiptsQuery(1, 10, null, null))).Items);
        Assert.Equal(575_000m, edited.TotalPurchaseValue);
        await AssertJournalBalancesAsync(app);

        await app.SendAsync(new DeleteTradeInReceiptCommand(edited.Id));

        // Deleting the receipt puts the ring back in the vault, empties the scrap and brings cash
        // back to its starting 0.
        Assert.Equal(LocationStatus.InVault, (await app.SendAsync(new GetItemByBarcodeQuery("R-1")))!.LocationStatus);
        Assert.Equal(0m, await ScrapAsync(app));
        Assert.Equal(0m, await CashAsync(app));
        Assert.Empty((await app.SendAsync(new GetTradeInReceiptsQuery(1, 10, null, null))).Items);
        await AssertJournalBalancesAsync(app);
    }

    [Fact]
    public async Task Returning_one_piece_of_a_cash_sale_puts_it_back_on_display_and_refunds_its_price()
    {
        using var app = await OpenShopAsync();
        var (ring, chain) = await RingAndChainAsync(app);
        // Ring (110,000 + 5,000) × 5 × 1.15 = 661,250 plus chain 115,000 × 3 × 1.15 = 396,750
        // gives 1,058,000 paid.
        await app.SendAsync(CashSale("INV-7001", 1_058_000m, ring, chain));

        // The returns screen finds the invoice by number and puts the chain's line in the cart;
        // a full refund in cash of the line's price, 396,750.
        var invoice = (await app.SendAsync(new GetInvoicesQuery(null, null, "INV-7001", 1, 50))).Single(i => i.InvoiceNumber == "INV-7001");
        var line = invoice.Items.Single(i => i.Barcode == "C-1");
        var returned = new List<ReturnedItemInfo> { new(line.Id, false, line.Total, null, 1, line.Weight) };
        // The line's own total is used both as the amount returned and as the cash refunded.
        await app.SendAsync(new ProcessReturnCommand(invoice.Id, "RET-7001", returned, line.Total, invoice.CustomerName, "نقدي", line.Total, true));

        // A returned piece goes to the showroom, while pieces taken back by a trade-in edit go to
        // the vault.
        Assert.Equal(LocationStatus.InShowroom, (await app.SendAsync(new GetItemByBarcodeQuery("C-1")))!.LocationStatus);
        Assert.Equal(LocationStatus.Sold, (await app.SendAsync(new GetItemByBarcodeQuery("R-1")))!.LocationStatus);
        var after = (await app.SendAsync(new GetInvoicesQuery(null, null, "INV-7001", 1, 50))).Single();
        Assert.True(after.Items.Single(i => i.Barcode == "C-1").IsReturned);
        // 1,058,000 − 396,750 = 661,250, the ring alone, and the cash box matches it.
        Assert.Equal(661_250m, after.ActiveGrandTotal);
        Assert.Equal(661_250m, await CashAsync(app));
        await AssertJournalBalancesAsync(app);
    }

    [Fact]
    public async Task A_sold_piece_cannot_be_sold_reserved_traded_or_added_again_and_a_returned_line_not_returned_twice()
    {
        using var app = await OpenShopAsync();
        var (ring, chain) = await RingAndChainAsync(app);
        var bangle = await AddPieceAsync(app, "B-1", 4m);
        var sold = await app.SendAsync(CashSale("INV-9001", 1_058_000m, ring, chain));
        // The bangle sells for 4 × 115,000 × 1.15 = 529,000.
        var other = await app.SendAsync(CashSale("INV-9002", 529_000m, bangle));

        await Assert.ThrowsAsync<InvalidOperationException>(() => app.SendAsync(CashSale("INV-9003", 661_250m, ring)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.SendAsync(new ReserveItemCommand(Guid.NewGuid(), ring.Id, 1, 5m)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.SendAsync(new ProcessTradeInCommand(
            new List<IncomingScrapItem> { new(21, 875m, 1m, 100_000m) }, new List<OutgoingNewItem> { new(ring.Id, 575_000m, false, 1, 5m, 25_000m) },
            475_000m, "زبون نقدي", "", "نقدي", 475_000m)));
        // This tries to slip the sold ring into the bangle's sale; the next line shows the sale
        // still has only the bangle.
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.SendAsync(new UpdateSaleCommand(other,
            new List<SaleItemRequest> { new(bangle.Id, WeightSold: 4m), new(ring.Id, WeightSold: 5m) }, "زبون نقدي", "", "نقدي", 2_000_000m)));
        Assert.Single((await app.SendAsync(new GetSaleForEditQuery(other))).Items);

        var line = (await app.SendAsync(new GetInvoicesQuery(null, null, "INV-9001", 1, 50))).Single().Items.Single(i => i.Barcode == "C-1");
        // Each call makes a fresh return number, so the second call can only be refused because
        // the line was already returned, not because the number repeats.
        var returnChain = () => app.SendAsync(new ProcessReturnCommand(sold, "RET-" + Guid.NewGuid().ToString()[..4],
            new List<ReturnedItemInfo> { new(line.Id, false, line.Total, null, 1, line.Weight) }, line.Total, "زبون نقدي", "نقدي", line.Total, true));
        await returnChain();
        await Assert.ThrowsAsync<InvalidOperationException>(returnChain);
        // 1,190,250 in cash: both sales, less one refund of the chain.
        Assert.Equal(1_058_000m + 529_000m - 396_750m, await CashAsync(app));
    }

    private static async Task<decimal> ScrapAsync(ProgramFixture app)
    {
        await using var db = app.NewContext();
        // The net 21K scrap weight is the sum of all its transaction weights, which falls back to
        // 0 once a trade-in is deleted.
        return (await db.Set<ScrapVaultTransaction>().Where(t => t.Karat == 21).ToListAsync()).Sum(t => t.Weight);
    }
}
