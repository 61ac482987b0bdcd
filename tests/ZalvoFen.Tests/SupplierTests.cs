/*
 * Exercises the supplier features end to end through app.SendAsync, each test on its own
 * ProgramFixture that is disposed at the end. Every test opens a shop with Capital, so 10,000,000
 * sits in cash box 1100, and most start from BuyGoldAsync: a new supplier and a 20 g gold-account
 * purchase with no IQD amount, so he is owed 20 g and nothing in IQD. The tests then pay, edit,
 * convert, waive, settle or deliver against that debt and check the supplier's balance, the cash
 * box, the scrap vault and the gold accounts. Most tests end by checking that every journal entry
 * balances.
 */
using ZalvoFen.Application.Features.Accounting.Queries;
using ZalvoFen.Application.Features.Purchases;
using ZalvoFen.Application.Features.ScrapGold.Commands;
using ZalvoFen.Application.Features.ScrapVault;
using ZalvoFen.Application.Features.Suppliers;
using ZalvoFen.Application.Features.Suppliers.Commands;
using Xunit;
using static ZalvoFen.Tests.ShopSetup;

namespace ZalvoFen.Tests;

public class SupplierTests
{
    [Fact]
    public async Task Suppliers_are_added_edited_found_and_deleted()
    {
        // The capital is needed because the later cash checks are written as Capital minus what
        // was paid out.
        using var app = await OpenShopAsync(Capital);
        var id = await SupplierAsync(app, "مورد قديم");

        Assert.True(await app.SendAsync(new UpdateSupplierCommand(id, "مورد الرافدين", "07801111111", "البصرة")));
        // The search text is only a prefix of the new name, so this also shows that the query
        // matches partial names; Single requires exactly one hit.
        var found = Assert.Single(await app.SendAsync(new GetAllSuppliersQuery("مورد الر")));
        Assert.Equal(("مورد الرافدين", "07801111111"), (found.Name, found.Phone));

        await app.SendAsync(new DeleteSupplierCommand(id));
        // With a null filter the list is empty, so the deleted supplier is gone from the listing
        // and not just renamed.
        Assert.Empty(await app.SendAsync(new GetAllSuppliersQuery(null)));
    }

    [Fact]
    public async Task Paying_a_supplier_in_cash_and_in_scrap_gold_lowers_the_debt_and_more_scrap_than_held_is_refused()
    {
        using var app = await OpenShopAsync(Capital);
        var supplier = await BuyGoldAsync(app, 20m);
        // 10 g of 21K scrap bought for 1,000,000 in cash: it fills the scrap vault that the
        // payment below draws on.
        await app.SendAsync(new PurchaseScrapGoldCommand(10m, 21, 875m, 1_000_000m, "زبون"));

        // The payment is 200,000 IQD, no USD and 8 g of scrap, going by the balances checked
        // below.
        Assert.True(await app.SendAsync(new PaySupplierCommand(supplier, 200_000m, 0m, 8m, "تسديد")));

        var balance = await SupplierBalanceAsync(app, supplier);
        // Gold owed 20 − 8 = 12 g; IQD 0 − 200,000 = −200,000, because the purchase carried no IQD
        // debt.
        Assert.Equal((-200_000m, 12m), (balance.BalanceIQD, balance.BalanceGold));
        Assert.Equal(2m, Assert.Single(await app.SendAsync(new GetScrapVaultBalancesQuery())).TotalWeight);
        // 10,000,000 − 1,000,000 for the scrap − 200,000 paid = Capital − 1,200,000.
        Assert.Equal(Capital - 1_200_000m, await CashAsync(app));
        Assert.Equal(8m, Assert.Single(await app.SendAsync(new GetPurchaseInvoicesQuery())).PaidAmountGold);

        // Only 2 g of scrap is left, so paying 3 g is refused, and the next line shows that the
        // gold balance did not move.
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.SendAsync(new PaySupplierCommand(supplier, 0m, 0m, 3m, "تسديد")));
        Assert.Equal(12m, (await SupplierBalanceAsync(app, supplier)).BalanceGold);
        await AssertJournalBalancesAsync(app);
    }

    [Fact]
    public async Task Editing_a_payment_in_cash_and_scrap_replaces_it_and_keeps_the_scrap_vault_with_its_account()
    {
        using var app = await OpenShopAsync(Capital);
        var supplier = await BuyGoldAsync(app, 20m);
        await app.SendAsync(new PurchaseScrapGoldCommand(10m, 21, 875m, 1_000_000m, "زبون"));
        // Before the edit: 300,000 IQD and 4 g of scrap paid, leaving 6 g in the vault.
        await app.SendAsync(new PaySupplierCommand(supplier, 300_000m, 0m, 4m, "تسديد"));

        // SupplierLedgerViewModel.EditTransaction: the payment's line opens in EditSupplierTransactionDialog.
        var ledger = await app.SendAsync(new GetGeneralLedgerQuery { AccountId = await AccountIdAsync(app, "2100"), EntityId = supplier });
        // Going by the ledger test below, the purchase line has IsSupplierSource false and the
        // payment has true, so this picks the payment.
        var payment = ledger.First(l => l.IsSupplierSource);
        Assert.True(await app.SendAsync(new EditSupplierPaymentCommand(payment.JournalEntryId, supplier, 250_000m, 0m, 4m, "تسديد معدل")));

        var balance = await SupplierBalanceAsync(app, supplier);
        // −250,000 rather than −550,000 shows that the edit replaced the first payment instead of
        // adding a second one; gold stays at 20 − 4 = 16 g.
        Assert.Equal((-250_000m, 16m), (balance.BalanceIQD, balance.BalanceGold));
        // 10,000,000 − 1,000,000 − 250,000: only the edited amount leaves the cash box.
        Assert.Equal(Capital - 1_250_000m, await CashAsync(app));
        Assert.Equal(6m, Assert.Single(await app.SendAsync(new GetScrapVaultBalancesQuery())).TotalWeight);
        // The vault's 6 g and the net gold debit of account 1310 must still agree after the edit
        // reposts the payment.
        Assert.Equal(6m, (await AccountAsync(app, "1310")).Gold);
        await AssertJournalBalancesAsync(app);
    }

    [Fact]
    public async Task A_supplier_balance_is_converted_waived_and_settled_into_gold()
    {
        using var app = await OpenShopAsync(Capital);
        var supplier = await SupplierAsync(app, "مورد");
        // The supplier lends the shop 1,000 USD: the shop now owes him dollars.
        await app.SendAsync(new PaySupplierCommand(supplier, 0m, 1_000m, 0m, "قرض", IsReceiving: true));

        // 1,000 USD at 1,500 becomes 1,500,000 IQD owed, which clears the USD balance.
        Assert.True(await app.SendAsync(new ConvertSupplierCurrencyCommand(supplier, 1_000m, 1_500m, "تسكير")));
        Assert.True(await app.SendAsync(new WaiveSupplierAmountCommand(supplier, 100_000m, 0m, 0m, 21, 875m, "سماح")));
        // At 110,000 a gram, 1,100,000 IQD buys 10 g of 21K; the command returns the grams and the
        // IQD deducted.
        var (grams, deducted) = await app.SendAsync(new SettleSupplierToGoldCommand(supplier, "IQD", 1_100_000m, 110_000m, 21, 875m));

        Assert.Equal((10m, 1_100_000m), (grams, deducted));
        var balance = await SupplierBalanceAsync(app, supplier);
        // 1,500,000 − 100,000 waived − 1,100,000 settled = 300,000 left in IQD, and 0 in USD.
        Assert.Equal((0m, 300_000m), (balance.BalanceUSD, balance.BalanceIQD));
        // The 10 g settled shows as a net gold credit of 10 on account 1300.
        Assert.Equal(-10m, (await AccountAsync(app, "1300")).Gold);
        await AssertJournalBalancesAsync(app);
    }

    [Fact]
    public async Task A_piece_delivered_to_the_supplier_settles_weight_and_a_supplier_whose_gold_was_worked_cannot_be_deleted()
    {
        using var app = await OpenShopAsync(Capital);
        var supplier = await BuyGoldAsync(app, 20m);
        // A piece made from the purchased gold, as the inventory screen adds it.
        await AddPieceAsync(app, "R-100", 5m, 0m);

        // R-100 was made with labour 0, so only its 5 g of weight is at stake in the delivery.
        Assert.True(await app.SendAsync(new DeliverItemToSupplierCommand(supplier, "R-100")));

        // ItemAsync ignores query filters, so the piece can still be read after the delivery
        // soft-deletes it.
        Assert.True((await ItemAsync(app, "R-100")).IsDeleted);
        // 20 − 5 = 15 g still owed.
        Assert.Equal(15m, (await SupplierBalanceAsync(app, supplier)).BalanceGold);
        Assert.Equal(15m, Assert.Single(await app.SendAsync(new GetUnconvertedPurchasesQuery())).RemainingWeight);
        // xUnit's ThrowsAsync<Exception> passes only when the exception's type is exactly
        // Exception, not a subclass.
        await Assert.ThrowsAsync<Exception>(() => app.SendAsync(new DeliverItemToSupplierCommand(supplier, "R-100")));
        // The refusal leaves the supplier in place, as the next line checks.
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.SendAsync(new DeleteSupplierCommand(supplier)));
        Assert.Single(await app.SendAsync(new GetAllSuppliersQuery(null)));
        await AssertJournalBalancesAsync(app);
    }

    [Fact]
    public async Task The_supplier_ledger_lists_his_purchase_and_payment_with_a_running_balance()
    {
        using var app = await OpenShopAsync(Capital);
        var supplier = await BuyGoldAsync(app, 20m);
        await SupplierAsync(app, "مورد آخر");
        await app.SendAsync(new PaySupplierCommand(supplier, 150_000m, 0m, 0m, "دفعة"));

        // As SupplierLedgerViewModel asks for it: account 2100, this supplier, gold shown at 21 karat.
        var ledger = await app.SendAsync(new GetGeneralLedgerQuery
        {
            AccountId = await AccountIdAsync(app, "2100"), EntityId = supplier, GoldDisplayKarat = 21
        });

        // One purchase line and one payment line, in that order; nothing from the other supplier
        // appears.
        Assert.Equal(2, ledger.Count);
        Assert.Equal(new[] { false, true }, ledger.Select(l => l.IsSupplierSource));
        // After both lines the running balance is +150,000 IQD from the payment and −20 g from the
        // purchase; these signs are the reverse of SupplierBalanceAsync, where a payment made the
        // IQD balance negative.
        Assert.Equal((150_000m, -20m), (ledger[^1].RunningBalanceIQD, ledger[^1].RunningBalanceGold));
    }
}
