using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Features.Accounting.Commands;
using ZalvoFen.Application.Features.Purchases;
using ZalvoFen.Application.Features.Suppliers;
using ZalvoFen.Domain.Common;
using Xunit;

namespace ZalvoFen.Tests;

public class PurchaseTests
{
    [Fact]
    public async Task Cash_and_gold_account_purchases_bring_gold_into_stock_and_owe_the_supplier_the_rest()
    {
        using var app = await Shop.OpenAsync();
        var supplier = await Shop.SupplierAsync(app, "مورد الذهب");

        // A cash deal: 10 g at 1,000,000 IQD, 400,000 paid now (4 g settled, 6 g owed).
        await app.SendAsync(Shop.Purchase(supplier, "مورد الذهب", "Cash", Shop.Gold21(10m, 1_000_000m), paidIQD: 400_000m));
        // A gold-account deal: 20 g owed in weight, its 50,000 IQD labour paid from the drawer.
        await app.SendAsync(Shop.Purchase(supplier, "مورد الذهب", "GoldAccount", Shop.Gold21(20m, 0m, labor: 50_000m)));

        var stock = await app.SendAsync(new GetUnconvertedPurchasesQuery());
        Assert.Equal(new[] { 10m, 20m }, stock.Select(i => i.RemainingWeight).OrderBy(w => w));
        Assert.Equal(30m, (await Shop.AccountAsync(app, "1300")).Gold);
        Assert.Equal(Shop.Capital - 450_000m, (await Shop.AccountAsync(app, "1100")).IQD);

        var balance = await Shop.SupplierBalanceAsync(app, supplier);
        Assert.Equal(26m, balance.BalanceGold);
        Assert.Equal(0m, balance.BalanceIQD);
        await Shop.AssertJournalsBalancedAsync(app);
    }

    [Fact]
    public async Task Editing_a_purchase_reposts_it_under_a_new_number_and_deleting_it_undoes_everything()
    {
        using var app = await Shop.OpenAsync();
        var supplier = await Shop.SupplierAsync(app, "مورد");
        var number = await app.SendAsync(Shop.Purchase(supplier, "مورد", "Cash", Shop.Gold21(10m, 1_000_000m), paidIQD: 1_000_000m));
        var original = await app.SendAsync(new GetPurchaseInvoiceByNumberQuery(number));

        // The screen loads the invoice by id and sends it back with the edited rows.
        var loaded = await app.SendAsync(new GetPurchaseInvoiceByIdQuery(original.Id));
        var edited = Shop.Purchase(supplier, "مورد", loaded.DealType, Shop.Gold21(12m, 1_200_000m), paidIQD: 600_000m);
        var newNumber = await app.SendAsync(new UpdatePurchaseInvoiceCommand(
            loaded.Id, edited.SupplierId, edited.SupplierName, edited.InvoiceCurrency, edited.GoldRate, edited.Notes,
            edited.Items, edited.PaidAmountIQD, edited.PaidAmountUSD, edited.PaidAmountGold, edited.PaidGoldKarat,
            edited.DealType, edited.Expenses));

        Assert.NotEqual(number, newNumber);
        Assert.Null(await app.SendAsync(new GetPurchaseInvoiceByNumberQuery(number)));
        Assert.Equal(6m, (await Shop.SupplierBalanceAsync(app, supplier)).BalanceGold);
        Assert.Equal(12m, (await Shop.AccountAsync(app, "1300")).Gold);
        Assert.Equal(Shop.Capital - 600_000m, (await Shop.AccountAsync(app, "1100")).IQD);

        var current = await app.SendAsync(new GetPurchaseInvoiceByNumberQuery(newNumber));
        await app.SendAsync(new DeletePurchaseInvoiceCommand(current.Id));

        Assert.Empty(await app.SendAsync(new GetPurchaseInvoicesQuery()));
        Assert.Equal(0m, (await Shop.SupplierBalanceAsync(app, supplier)).BalanceGold);
        Assert.Equal(0m, (await Shop.AccountAsync(app, "1300")).Gold);
        Assert.Equal(Shop.Capital, (await Shop.AccountAsync(app, "1100")).IQD);
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.SendAsync(new DeletePurchaseInvoiceCommand(current.Id)));
        await Shop.AssertJournalsBalancedAsync(app);
    }

    [Fact]
    public async Task A_purchase_paid_with_more_cash_or_scrap_than_the_shop_holds_is_refused()
    {
        using var app = await Shop.OpenAsync();
        var supplier = await Shop.SupplierAsync(app, "مورد");

        await Assert.ThrowsAsync<InvalidOperationException>(() => app.SendAsync(
            Shop.Purchase(supplier, "مورد", "Cash", Shop.Gold21(10m, 20_000_000m), paidIQD: Shop.Capital + 1m)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.SendAsync(
            Shop.Purchase(supplier, "مورد", "GoldAccount", Shop.Gold21(10m, 0m), paidGold: 1m)));

        Assert.Empty(await app.SendAsync(new GetPurchaseInvoicesQuery()));
    }
}

/// <summary>The shop as the tests of purchases, suppliers and workshops start it, and the screens' requests.</summary>
internal static class Shop
{
    public const decimal Capital = 10_000_000m;

    /// <summary>Chart of accounts, the administrator signed in, and capital deposited in the cash box.</summary>
    public static async Task<ProgramFixture> OpenAsync()
    {
        var app = new ProgramFixture();
        await app.SeedChartOfAccountsAsync();
        await app.SignInAsAdminAsync();
        var cash = await AccountIdAsync(app, "1100");
        var capital = await AccountIdAsync(app, "3100");
        await app.SendAsync(new RecordManualJournalEntryCommand
        {
            EntryDate = DateTime.Now, ReferenceNumber = "CAP-1", Description = "رأس مال",
            Lines =
            {
                new ManualJournalEntryLine { AccountId = cash, DebitIQD = Capital },
                new ManualJournalEntryLine { AccountId = capital, CreditIQD = Capital },
            }
        });
        return app;
    }

    public static Task<Guid> SupplierAsync(ProgramFixture app, string name) =>
        app.SendAsync(new CreateSupplierCommand(name, "07700000000", "بغداد"));

    public static async Task<SupplierDto> SupplierBalanceAsync(ProgramFixture app, Guid id) =>
        (await app.SendAsync(new GetAllSuppliersQuery(null))).Single(s => s.Id == id);

    /// <summary>A row as PurchaseEntryViewModel.AddItem adds it (21 karat, purity from the karat, one piece).</summary>
    public static PurchaseItemInput Gold21(decimal weight, decimal amount, decimal labor = 0m) =>
        new("سبيكة (Ingot)", 21, GoldHelper.GetPurity(21), weight, amount, labor, "IQD", false, 1, 0m);

    /// <summary>The invoice as PurchaseEntryViewModel.SavePurchase sends it (IQD, average price per gram).</summary>
    public static CreatePurchaseInvoiceCommand Purchase(Guid supplierId, string supplierName, string dealType,
        PurchaseItemInput item, decimal paidIQD = 0m, decimal paidGold = 0m) =>
        new(supplierId, supplierName, "IQD", dealType == "GoldAccount" ? 0m : Math.Round(item.Amount / item.Weight, 3),
            string.Empty, new List<PurchaseItemInput> { item }, paidIQD, 0m, paidGold, 21, dealType, new List<PurchaseExpenseInput>());

    public static async Task<Guid> AccountIdAsync(ProgramFixture app, string code)
    {
        await using var db = app.NewContext();
        return (await db.ChartOfAccounts.SingleAsync(a => a.AccountCode == code)).Id;
    }

    /// <summary>Net debit of an account in IQD and in grams.</summary>
    public static async Task<(decimal IQD, decimal Gold)> AccountAsync(ProgramFixture app, string code)
    {
        await using var db = app.NewContext();
        var lines = await db.JournalEntryLines.Where(l => l.Account.AccountCode == code).ToListAsync();
        return (lines.Sum(l => l.DebitIQD - l.CreditIQD), lines.Sum(l => l.DebitGold - l.CreditGold));
    }

    /// <summary>Every posted entry balances in each currency and in pure gold.</summary>
    public static async Task AssertJournalsBalancedAsync(ProgramFixture app)
    {
        await using var db = app.NewContext();
        foreach (var entry in await db.JournalEntries.Include(e => e.Lines).ToListAsync())
        {
            Assert.Equal(entry.Lines.Sum(l => l.DebitIQD), entry.Lines.Sum(l => l.CreditIQD));
            Assert.Equal(entry.Lines.Sum(l => l.DebitUSD), entry.Lines.Sum(l => l.CreditUSD));
            Assert.Equal(entry.TotalDebitGold24k, entry.TotalCreditGold24k);
        }
    }
}
