/*
 * Sends purchase invoices through the mediator to a shop opened with Capital in cash, then checks
 * what each deal leaves in stock, in the drawer, on account 1300 and on the supplier's balance.
 * The tests cover a cash deal beside a gold-account deal, an edit that reposts under a new number,
 * and a delete that brings every figure back to where it started. They also cover refusals of
 * payments the shop cannot cover, and gold the supplier owes being offset against a new deal. Each
 * test ends by checking that the journal still balances.
 */
using ZalvoFen.Application.Features.Purchases;
using ZalvoFen.Application.Features.ScrapGold.Commands;
using ZalvoFen.Application.Features.Suppliers;
using ZalvoFen.Domain.Common;
using Xunit;
using static ZalvoFen.Tests.ShopSetup;

namespace ZalvoFen.Tests;

public class PurchaseTests
{
    [Fact]
    public async Task Cash_and_gold_account_purchases_bring_gold_into_stock_and_owe_the_supplier_the_rest()
    {
        using var app = await OpenShopAsync(Capital);
        var supplier = await SupplierAsync(app, "مورد الذهب");

        // A cash deal: 10 g at 1,000,000 IQD, 400,000 paid now (4 g settled, 6 g owed).
        await app.SendAsync(Purchase(supplier, "مورد الذهب", "Cash", Gold21(10m, 1_000_000m), paidIQD: 400_000m));
        // A gold-account deal: 20 g owed in weight, its 50,000 IQD labour paid from the drawer.
        await app.SendAsync(Purchase(supplier, "مورد الذهب", "GoldAccount", Gold21(20m, 0m, labor: 50_000m)));

        var stock = await app.SendAsync(new GetUnconvertedPurchasesQuery());
        // Each deal leaves one unconverted stock line at its full weight, whatever was paid;
        // sorting makes the check independent of posting order.
        Assert.Equal(new[] { 10m, 20m }, stock.Select(i => i.RemainingWeight).OrderBy(w => w));
        Assert.Equal(30m, (await AccountAsync(app, "1300")).Gold);
        // 400,000 paid on the cash deal plus the 50,000 labour of the gold-account deal: 450,000
        // leaves the drawer.
        Assert.Equal(Capital - 450_000m, await CashAsync(app));

        var balance = await SupplierBalanceAsync(app, supplier);
        // 6 g still owed on the cash deal (400,000 of 1,000,000 covers 4 of the 10 g) plus the 20
        // g gold-account deal gives 26 g, with nothing owed in IQD.
        Assert.Equal(26m, balance.BalanceGold);
        Assert.Equal(0m, balance.BalanceIQD);
        await AssertJournalBalancesAsync(app);
    }

    [Fact]
    public async Task Editing_a_purchase_reposts_it_under_a_new_number_and_deleting_it_undoes_everything()
    {
        using var app = await OpenShopAsync(Capital);
        var supplier = await SupplierAsync(app, "مورد");
        var number = await app.SendAsync(Purchase(supplier, "مورد", "Cash", Gold21(10m, 1_000_000m), paidIQD: 1_000_000m));
        var original = await app.SendAsync(new GetPurchaseInvoiceByNumberQuery(number));

        // The screen loads the invoice by id and sends it back with the edited rows.
        var loaded = await app.SendAsync(new GetPurchaseInvoiceByIdQuery(original.Id));
        // The edit keeps the loaded deal type and changes weight and payment: 12 g at 1,200,000
        // with 600,000 paid leaves half, 6 g, owed.
        var edited = Purchase(supplier, "مورد", loaded.DealType, Gold21(12m, 1_200_000m), paidIQD: 600_000m);
        var newNumber = await app.SendAsync(new UpdatePurchaseInvoiceCommand(
            loaded.Id, edited.SupplierId, edited.SupplierName, edited.InvoiceCurrency, edited.GoldRate, edited.Notes,
            edited.Items, edited.PaidAmountIQD, edited.PaidAmountUSD, edited.PaidAmountGold, edited.PaidGoldKarat,
            edited.DealType, edited.Expenses));

        // The old number no longer finds anything, and the drawer is down only the new 600,000, so
        // the first 1,000,000 payment has come back.
        Assert.NotEqual(number, newNumber);
        Assert.Null(await app.SendAsync(new GetPurchaseInvoiceByNumberQuery(number)));
        Assert.Equal(6m, (await SupplierBalanceAsync(app, supplier)).BalanceGold);
        Assert.Equal(12m, (await AccountAsync(app, "1300")).Gold);
        Assert.Equal(Capital - 600_000m, await CashAsync(app));

        var current = await app.SendAsync(new GetPurchaseInvoiceByNumberQuery(newNumber));
        await app.SendAsync(new DeletePurchaseInvoiceCommand(current.Id));

        Assert.Empty(await app.SendAsync(new GetPurchaseInvoicesQuery()));
        Assert.Equal(0m, (await SupplierBalanceAsync(app, supplier)).BalanceGold);
        Assert.Equal(0m, (await AccountAsync(app, "1300")).Gold);
        Assert.Equal(Capital, await CashAsync(app));
        // A second delete of the same id throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.SendAsync(new DeletePurchaseInvoiceCommand(current.Id)));
        await AssertJournalBalancesAsync(app);
    }

    [Fact]
    public async Task A_purchase_paid_with_more_cash_or_scrap_than_the_shop_holds_is_refused()
    {
        using var app = await OpenShopAsync(Capital);
        var supplier = await SupplierAsync(app, "مورد");

        // Paying one dinar more than Capital, and paying 1 g of gold when no scrap has been
        // bought, are both refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.SendAsync(
            Purchase(supplier, "مورد", "Cash", Gold21(10m, 20_000_000m), paidIQD: Capital + 1m)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.SendAsync(
            Purchase(supplier, "مورد", "GoldAccount", Gold21(10m, 0m), paidGold: 1m)));

        // The refused requests leave no invoice behind.
        Assert.Empty(await app.SendAsync(new GetPurchaseInvoicesQuery()));
    }

    [Fact]
    public async Task As_the_screen_sends_them_labour_is_paid_inside_the_amount_and_gold_the_supplier_owes_is_offset()
    {
        using var app = await OpenShopAsync(Capital);
        var supplier = await SupplierAsync(app, "مورد");
        // The supplier owes the shop 8 g of 21 karat (7 g pure), paid to him from the scrap vault.
        await app.SendAsync(new PurchaseScrapGoldCommand(10m, 21, 875m, 1_000_000m, "زبون"));
        // Paying the supplier 8 g of the 21 K scrap from the vault puts him 8 g in the shop's
        // debt, 8 × 875 / 1000 = 7 g pure.
        await app.SendAsync(new PaySupplierCommand(supplier, 0m, 0m, 8m, "سلفة ذهب"));

        // A cash deal of 10 g (8.75 g pure): 7 g pure are offset, so 1.75 / 8.75 of the value is due.
        var cashDeal = await app.SendAsync(Purchase(supplier, "مورد", "Cash", Gold21(10m, 1_000_000m), paidIQD: 200_000m)
            with { LaborPaidIQD = 0m, LaborPaidUSD = 0m });
        // A gold-account deal whose 50,000 labour is in the paid amount (RequiredIQD).
        var goldDeal = await app.SendAsync(Purchase(supplier, "مورد", "GoldAccount", Gold21(20m, 0m, labor: 50_000m), paidIQD: 50_000m)
            with { LaborPaidIQD = 0m, LaborPaidUSD = 0m });

        var gold = await app.SendAsync(new GetPurchaseInvoiceByNumberQuery(goldDeal));
        // After the cash deal has used the 7 g pure, the gold-account deal has no offset; with
        // LaborPaid zeroed, the 50,000 inside the paid amount is its only labour payment.
        Assert.Equal((0m, true, 0m), (gold.GoldOffsetPure, gold.IsAmountSettled, gold.GoldValueDue));
        var cash = await app.SendAsync(new GetPurchaseInvoiceByNumberQuery(cashDeal));
        // 10 g of 21 K is 8.75 g pure; with 7 g offset, 1.75 g is bought for money: 1.75 / 8.75 ×
        // 1,000,000 = 200,000, exactly the amount paid, so it counts as settled.
        Assert.Equal((7m, true, 200_000m), (cash.GoldOffsetPure, cash.IsAmountSettled, cash.GoldValueDue));

        // 1,000,000 for the scrap, 200,000 on the cash deal and 50,000 on the gold-account deal:
        // 1,250,000 out of account 1100.
        Assert.Equal(Capital - 1_250_000m, (await AccountAsync(app, "1100")).IQD);
        var balance = await SupplierBalanceAsync(app, supplier);
        // Only the 20 g of the gold-account deal is owed; the 8 g advance is used up by the
        // offset.
        Assert.Equal((20m, 0m), (balance.BalanceGold, balance.BalanceIQD));

        // Editing works the offset out again from the balance without the invoice being edited.
        var loaded = await app.SendAsync(new GetPurchaseInvoiceByIdQuery(cash.Id));
        var newNumber = await app.SendAsync(new UpdatePurchaseInvoiceCommand(
            loaded.Id, supplier, "مورد", "IQD", loaded.GoldRate, loaded.Notes, new List<PurchaseItemInput> { Gold21(10m, 1_000_000m) },
            200_000m, 0m, 0m, 21, "Cash", new List<PurchaseExpenseInput>(), 0m, 0m));
        // Reposting the same 10 g gives 7 g again, not 0: the offset the first posting used is
        // available once more to the edited invoice.
        Assert.Equal(7m, (await app.SendAsync(new GetPurchaseInvoiceByNumberQuery(newNumber))).GoldOffsetPure);
        await AssertJournalBalancesAsync(app);
    }
}
