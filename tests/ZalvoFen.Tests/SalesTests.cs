/*
 * Exercises the sales side of the application end to end. Each test builds its own shop through
 * the ShopSetup helpers, sends commands and queries through the fixture's SendAsync, and checks
 * the results through further queries and fresh database contexts. Prices follow CreditSale's rate
 * of 115,000 a gram plus 15% VAT: 661,250 for the 5 g ring R-1, 3 × 115,000 × 1.15 = 396,750 for
 * the 3 g chain C-1, and 1,058,000 for both. The checks cover each piece's LocationStatus, journal
 * lines filtered by account code and entity, and whether every journal entry balances.
 */
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Features.Accounting.Commands;
using ZalvoFen.Application.Features.Inventory;
using ZalvoFen.Application.Features.Reports;
using ZalvoFen.Application.Features.Sales;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using Xunit;
using static ZalvoFen.Tests.ShopSetup;

namespace ZalvoFen.Tests;

public class SalesTests
{
    [Fact]
    public async Task Cash_sale_of_two_pieces_takes_them_out_of_stock_posts_a_balanced_entry_and_is_found_by_number()
    {
        // Each test opens its own fixture and disposes it when the test ends.
        using var app = await OpenShopAsync();
        var (ring, chain) = await RingAndChainAsync(app);

        // The till scans each barcode, then sends the sale.
        var scanned = await app.SendAsync(new GetItemByBarcodeQuery("R-1"));
        // The piece starts in the showroom, so the Sold status checked later comes from this sale.
        Assert.Equal(LocationStatus.InShowroom, scanned!.LocationStatus);
        // 2,000,000 is handed over for a 1,058,000 sale.
        var invoiceId = await app.SendAsync(CashSale("INV-1001", 2_000_000m, ring, chain));

        Assert.Equal(LocationStatus.Sold, (await app.SendAsync(new GetItemByBarcodeQuery("R-1")))!.LocationStatus);
        Assert.Equal(LocationStatus.Sold, (await app.SendAsync(new GetItemByBarcodeQuery("C-1")))!.LocationStatus);
        await AssertJournalBalancesAsync(app);

        string number;
        // A separate context, disposed before the next SendAsync, reads what the sale stored.
        await using (var db = app.NewContext())
        {
            // Include loads the sale lines with the invoice, so the count below reads the stored
            // lines.
            var invoice = await db.Set<Invoice>().Include(i => i.SaleItems).SingleAsync(i => i.Id == invoiceId);
            Assert.Equal(2, invoice.SaleItems.Count);
            // The stored paid amount is the invoice total, 1,058,000, not the 2,000,000 handed
            // over.
            Assert.Equal(1_058_000m, invoice.AmountPaid);
            number = invoice.InvoiceNumber;
        }
        Assert.Equal(1_058_000m, await CashAsync(app)); // the change given back stays out of the till
        // The search text is the number as stored, and the window from yesterday to tomorrow
        // covers today's sale at any hour.
        var found = await app.SendAsync(new GetFilteredInvoicesQuery(number, DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1)));
        Assert.Equal(invoiceId, Assert.Single(found).Id);
    }

    [Fact]
    public async Task Credit_limits_set_on_the_ledger_refuse_a_credit_sale_past_the_hard_limit_and_take_it_within()
    {
        using var app = await OpenShopAsync();
        var (ring, _) = await RingAndChainAsync(app);
        var customer = await AddCustomerAsync(app, "علي");
        // This sale would leave a debt of 661,250 − 161,250 = 500,000, which is above the 400,000
        // set here.
        await app.SendAsync(new UpdateCustomerCreditLimitCommand(customer, 400_000m, 0m, 0m, true, 0m));

        var sale = CreditSale("INV-2001", ring, "علي", 161_250m);
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.SendAsync(sale));
        // The refused sale leaves nothing behind: the ring stays in the showroom and no receivable
        // is posted.
        Assert.Equal(LocationStatus.InShowroom, (await app.SendAsync(new GetItemByBarcodeQuery("R-1")))!.LocationStatus);
        Assert.Equal(0m, await DebtAsync(app, customer));

        // Raising the figure to 600,000 puts the 500,000 debt within it, so the same command
        // object is now accepted.
        await app.SendAsync(new UpdateCustomerCreditLimitCommand(customer, 600_000m, 0m, 0m, true, 0m));
        await app.SendAsync(sale);
        Assert.Equal(500_000m, await DebtAsync(app, customer));
        var credit = await app.SendAsync(new GetCustomerCreditInfoQuery(customer));
        Assert.Equal(500_000m, credit.CurrentDebtIQD);
        // 500,000 against a 600,000 limit trips no limit.
        Assert.False(credit.IsOverAnyLimit);
    }

    [Fact]
    public async Task Editing_a_credit_sale_adds_a_piece_and_reposts_the_debt_once()
    {
        using var app = await OpenShopAsync();
        var (ring, chain) = await RingAndChainAsync(app);
        var customer = await AddCustomerAsync(app, "علي");
        // This sale leaves 661,250 − 161,250 = 500,000 owed.
        var invoiceId = await app.SendAsync(CreditSale("INV-2001", ring, "علي", 161_250m));

        // The archive opens the invoice in the POS, which loads it, adds the chain and saves.
        var loaded = await app.SendAsync(new GetSaleForEditQuery(invoiceId));
        Assert.Equal(ring.Id, Assert.Single(loaded.Items).GoldItemId);
        // UpdateSaleCommand takes the full item list, so the loaded lines are turned back into
        // requests to keep the ring on the invoice.
        var items = loaded.Items.Select(i => new SaleItemRequest(i.GoldItemId, i.IsBulkItem, i.PiecesSold, i.Weight)).ToList();
        items.Add(new SaleItemRequest(chain.Id, WeightSold: chain.NetWeight));
        await app.SendAsync(new UpdateSaleCommand(invoiceId, items, loaded.CustomerName, loaded.CustomerPhone, loaded.PaymentMethod, loaded.AmountPaid));

        var edited = await app.SendAsync(new GetSaleForEditQuery(invoiceId));
        Assert.Equal(2, edited.Items.Count);
        // 661,250 for the ring plus 396,750 for the chain.
        Assert.Equal(1_058_000m, edited.GrandTotal);
        Assert.Equal(LocationStatus.Sold, (await app.SendAsync(new GetItemByBarcodeQuery("C-1")))!.LocationStatus);
        // 896,750 shows the edit replaced the posted debt. A second posting on top of the first
        // 500,000 would have given 1,396,750.
        Assert.Equal(1_058_000m - 161_250m, await DebtAsync(app, customer));

        // Scrap paid into a tray goes into it once, however often the invoice is edited.
        var tray = await AddTrayAsync(app, "صينية كسر");
        // One scrap payment into the tray. The 2 here is what the tray's weight is checked against
        // below.
        var scrap = new List<ScrapPaymentRequest> { new(21, 875m, 2m, 100_000m, tray.Id) };
        var pendant = await AddPieceAsync(app, "P-1", 2m);
        // `with` copies the credit sale and sets its ScrapPayments. No money is paid.
        var scrapSale = await app.SendAsync(CreditSale("INV-2002", pendant, "علي", 0m) with { ScrapPayments = scrap });
        // The edit resends the same scrap list, which must not reach the tray a second time.
        await app.SendAsync(new UpdateSaleCommand(scrapSale, [new SaleItemRequest(pendant.Id, WeightSold: 2m)], "علي", "0782", "آجل", ScrapPayments: scrap));
        // The tray is read again because the earlier object was loaded before any scrap arrived.
        tray = await ItemAsync(app, tray.Barcode);
        // After one sale and one edit the tray holds 2 g in one piece. Adding the scrap twice
        // would show 4 g.
        Assert.Equal((2m, 1), (tray.NetWeight, tray.PieceCount));
        await AssertJournalBalancesAsync(app);
    }

    [Fact]
    public async Task Cancelling_a_paid_sale_from_the_archive_refunds_it_and_puts_the_pieces_back()
    {
        using var app = await OpenShopAsync();
        var (ring, _) = await RingAndChainAsync(app);
        var invoiceId = await app.SendAsync(CashSale("INV-3001", 661_250m, ring));
        Assert.Equal(661_250m, await CashAsync(app));

        // The window runs from midnight to the last tick of today, and empty search text lists
        // every invoice in it.
        var listed = Assert.Single(await app.SendAsync(new GetFilteredInvoicesQuery("", DateTime.Today, DateTime.Today.AddDays(1).AddTicks(-1))));
        Assert.True(listed.CanBeCancelled);
        // The refund passed is the paid amount shown in the list.
        Assert.True(await app.SendAsync(new CancelSalesInvoiceCommand(invoiceId, "خطأ في الوزن", listed.AmountPaid)));

        // The refund takes the 661,250 back out of the cash box.
        Assert.Equal(0m, await CashAsync(app));
        Assert.Equal(LocationStatus.InShowroom, (await app.SendAsync(new GetItemByBarcodeQuery("R-1")))!.LocationStatus);
        // Once cancelled, the invoice no longer appears in the list.
        Assert.Empty(await app.SendAsync(new GetFilteredInvoicesQuery("", DateTime.Today, DateTime.Today.AddDays(1).AddTicks(-1))));
        await AssertJournalBalancesAsync(app);
    }

    [Fact]
    public async Task Archive_filters_by_customer_and_date_and_shows_an_invoices_lines_and_labour()
    {
        using var app = await OpenShopAsync();
        var (ring, chain) = await RingAndChainAsync(app);
        await AddCustomerAsync(app, "علي");
        await AddCustomerAsync(app, "سارة");
        var first = await app.SendAsync(CreditSale("INV-4001", ring, "علي", 661_250m));
        await app.SendAsync(CreditSale("INV-4002", chain, "سارة", 396_750m));

        var today = DateTime.Today;
        var end = today.AddDays(1).AddTicks(-1);
        Assert.Equal(2, (await app.SendAsync(new GetFilteredInvoicesQuery("", today, end))).Count);
        // The first customer's name as search text picks out only that customer's invoice.
        Assert.Equal(first, Assert.Single(await app.SendAsync(new GetFilteredInvoicesQuery("علي", today, end))).Id);
        // A window from ten days ago to yesterday excludes today's sales.
        Assert.Empty(await app.SendAsync(new GetFilteredInvoicesQuery("", today.AddDays(-10), today.AddDays(-1))));

        var details = await app.SendAsync(new GetInvoiceDetailsQuery(first));
        Assert.Equal("INV-4001", details.InvoiceNumber);
        Assert.Equal("R-1", Assert.Single(details.Items).Barcode);
        // 5 g × 5,000 labour a gram.
        Assert.Equal(25_000m, details.TotalLabor);
        var summary = await app.SendAsync(new GetInvoicesLaborSummaryQuery("", today, end));
        // Both invoices together come to 661,250 + 396,750, regardless of how much of each was
        // paid.
        Assert.Equal(1_058_000m, summary.TotalSales);
        // 8 g across both pieces × 5,000 a gram.
        Assert.Equal(40_000m, summary.Labor.CustomerLabor);
    }

    [Fact]
    public async Task Wholesale_fixing_turns_the_gold_owed_to_a_supplier_into_money_at_the_ounce_price()
    {
        using var app = await OpenShopAsync();
        // 20 g × 0.875 = 17.5 g pure.
        var supplierId = await BuyGoldAsync(app, 20m); // we owe the supplier 20 g of 21K: 17.5 g pure

        // The screen shows the balance in 24K, takes the ounce price from the price feed at the
        // settings' rate, and values the pure weight in ounces.
        const decimal ounce = 31.1034768m, rate = 1500m;
        // 3,887,934.6 / 1,500 = 2,591.9564, which rounds to 2,591.96 USD an ounce.
        var priceUsd = Math.Round(3_887_934.6m / rate, 2);
        // 17.5 / 31.1034768 ≈ 0.56264, which rounds to 0.5626 oz. Then 0.5626 × 2,591.96 =
        // 1,458.2367, rounding to 1,458.24 USD. Finally 1,458.24 × 1,500 = 2,187,360 IQD.
        var total = Math.Round(Math.Round(Math.Round(17.5m / ounce, 4) * priceUsd, 2) * rate, 0);
        await app.SendAsync(new ProcessWholesaleSettlementCommand(supplierId, "مورد الذهب", "0770", "IQD",
            17.5m, ounce, priceUsd, rate, total, "", false, 24));

        await using var db = app.NewContext();
        var lines = await db.Set<JournalEntryLine>().Where(l => l.EntityId == supplierId).ToListAsync();
        // The 24K-equivalent gold credited and debited against the supplier cancels out, so no
        // gold is owed to him any more.
        Assert.Equal(0m, lines.Sum(l => GoldHelper.To24kEquivalent(l.CreditGold, l.Purity) - GoldHelper.To24kEquivalent(l.DebitGold, l.Purity)));
        // Instead the supplier is now owed the fixed money amount, 2,187,360 IQD.
        Assert.Equal(total, lines.Sum(l => l.CreditIQD - l.DebitIQD));
        await AssertJournalBalancesAsync(app);
    }

    [Fact]
    public async Task Once_the_day_is_closed_no_sale_edit_cancellation_return_trade_in_payment_or_fixing_is_taken()
    {
        using var app = await OpenShopAsync();
        var supplierId = await BuyGoldAsync(app, 20m);
        var ring = await AddPieceAsync(app, "R-1", 5m);
        var chain = await AddPieceAsync(app, "C-1", 3m);
        var customer = await AddCustomerAsync(app, "علي");
        var invoiceId = await app.SendAsync(CreditSale("INV-8001", ring, "علي", 661_250m));
        // The closing result's message is passed as the assertion text, so a failed close shows
        // its reason.
        var closed = await app.SendAsync(new CloseDailySessionCommand(661_250m, null, new List<DailyClosureExpenseInput>(), 0m, false));
        Assert.True(closed.Success, closed.Message);

        // Each action is wrapped in a lambda so that it runs inside ThrowsAsync. Together they
        // cover sale, edit, cancellation, return, trade-in, debt payment and fixing.
        var refused = new Func<Task>[]
        {
            () => app.SendAsync(CashSale("INV-8002", 396_750m, chain)),
            () => app.SendAsync(new UpdateSaleCommand(invoiceId, new List<SaleItemRequest> { new(ring.Id, WeightSold: 5m) }, "علي", "", "آجل", 0m)),
            () => app.SendAsync(new CancelSalesInvoiceCommand(invoiceId, "خطأ", 661_250m)),
            () => app.SendAsync(new ProcessReturnCommand(invoiceId, "RET-8001", new List<ReturnedItemInfo> { new(ring.Id, false, 661_250m, null, 1, 5m) }, 661_250m, "علي", "نقدي", 661_250m, true)),
            () => app.SendAsync(new ProcessTradeInCommand(new List<IncomingScrapItem> { new(21, 875m, 1m, 100_000m) }, new List<OutgoingNewItem> { new(chain.Id, 345_000m, false, 1, 3m, 15_000m) }, 245_000m, "زبون نقدي", "", "نقدي", 245_000m)),
            () => app.SendAsync(new SettleCustomerDebtCommand(customer, "IQD", 10_000m, 0m, 1500m, 0m, 21, 0m, "", "")),
            () => app.SendAsync(new ProcessWholesaleSettlementCommand(supplierId, "مورد الذهب", "0770", "IQD", 1m, 31.1034768m, 0m, 1500m, 100_000m, "", false, 24)),
        };
        // Every action must fail with an InvalidOperationException whose message contains the same
        // word.
        foreach (var send in refused)
            Assert.Contains("مغلق", (await Assert.ThrowsAsync<InvalidOperationException>(send)).Message);

        // Neither the refused cash sale nor the refused trade-in sold the chain.
        Assert.Equal(LocationStatus.InShowroom, (await app.SendAsync(new GetItemByBarcodeQuery("C-1")))!.LocationStatus);
        // The paid amount is unchanged, so the refused edit, cancellation and return altered
        // nothing.
        Assert.Equal(661_250m, (await app.SendAsync(new GetSaleForEditQuery(invoiceId))).AmountPaid);
    }
}
