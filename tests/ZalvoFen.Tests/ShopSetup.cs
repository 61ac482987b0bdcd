using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Features.Accounting.Commands;
using ZalvoFen.Application.Features.Inventory;
using ZalvoFen.Application.Features.Purchases;
using ZalvoFen.Application.Features.Sales;
using ZalvoFen.Application.Features.Suppliers;
using ZalvoFen.Application.Features.Vault;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using Xunit;

namespace ZalvoFen.Tests;

/// <summary>
/// The shop's data as its screens create it: a supplier, a 21K gold purchase (the purchases screen,
/// gold-account deal), pieces made from that gold (the inventory screen), customers (the ledger screen).
/// </summary>
internal static class ShopSetup
{
    public const decimal Price21 = 110_000m; // the gold-price service's 21K price per gram
    public const decimal Capital = 10_000_000m;

    /// <summary>
    /// Chart of accounts and the administrator signed in; with a capital, that much deposited in the
    /// cash box against the capital account.
    /// </summary>
    public static async Task<ProgramFixture> OpenShopAsync(decimal capital = 0m, IDictionary<string, string?>? settings = null)
    {
        var app = new ProgramFixture(settings);
        await app.SeedChartOfAccountsAsync();
        await app.SignInAsAdminAsync();
        if (capital > 0m)
            await app.SendAsync(new RecordManualJournalEntryCommand
            {
                EntryDate = DateTime.Now, ReferenceNumber = "CAP-1", Description = "رأس مال",
                Lines =
                {
                    new ManualJournalEntryLine { AccountId = await AccountIdAsync(app, "1100"), DebitIQD = capital },
                    new ManualJournalEntryLine { AccountId = await AccountIdAsync(app, "3100"), CreditIQD = capital },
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

    /// <summary>A new supplier and a gold-account purchase of that many grams of 21K from him; returns his id.</summary>
    public static async Task<Guid> BuyGoldAsync(ProgramFixture app, decimal grams, string supplier = "مورد الذهب")
    {
        var supplierId = await SupplierAsync(app, supplier);
        await app.SendAsync(Purchase(supplierId, supplier, "GoldAccount", Gold21(grams, 0m)));
        return supplierId;
    }

    /// <summary>A single piece as InventoryCommandCenterViewModel.SaveItemAsync registers it (an empty barcode is generated).</summary>
    public static async Task<GoldItem> AddPieceAsync(ProgramFixture app, string barcode, decimal grams, decimal laborPerGram = 5_000m)
    {
        var saved = await app.SendAsync(new CreateGoldItemCommand(barcode, "خاتم " + barcode, "خاتم", 21, GoldHelper.GetPurity(21),
            grams, grams, laborPerGram, 0m, 0m, "مورد الذهب", 0m, false, 1, "صينية", "مشتريات من مورد (جديد)", null, null));
        return (await app.SendAsync(new GetItemByBarcodeQuery(saved)))!;
    }

    /// <summary>20 g of 21K bought, and the ring R-1 (5 g) and the chain C-1 (3 g) made from it.</summary>
    public static async Task<(GoldItem Ring, GoldItem Chain)> RingAndChainAsync(ProgramFixture app)
    {
        await BuyGoldAsync(app, 20m);
        return (await AddPieceAsync(app, "R-1", 5m), await AddPieceAsync(app, "C-1", 3m));
    }

    /// <summary>An empty tray as TrayManagementViewModel.SaveTrayAsync creates it.</summary>
    public static async Task<GoldItem> AddTrayAsync(ProgramFixture app, string name) =>
        await ItemAsync(app, await app.SendAsync(new CreateGoldItemCommand(string.Empty, name, "محابس", 21, 875m, 0m, 0m, 0m, 0m, 0m,
            "System", 0m, true, 0, "محابس", "مشتريات من مورد (جديد)")));

    /// <summary>A piece as stored, deleted or not.</summary>
    public static async Task<GoldItem> ItemAsync(ProgramFixture app, string barcode)
    {
        await using var db = app.NewContext();
        return await db.Set<GoldItem>().IgnoreQueryFilters().SingleAsync(x => x.Barcode == barcode);
    }

    public static async Task<Guid> AddCustomerAsync(ProgramFixture app, string name, decimal openingIqd = 0m)
    {
        var result = await app.SendAsync(new AddCustomerWithOpeningBalanceCommand(name, "0780" + name.Length, "البصرة", openingIqd, ""));
        Assert.True(result.Success, result.Message);
        return result.CustomerId!.Value;
    }

    /// <summary>The till's cash sale of whole pieces to the walk-in customer.</summary>
    public static ProcessSaleCommand CashSale(string number, decimal paid, params GoldItem[] pieces) =>
        new(number, pieces.Select(p => new SaleItemRequest(p.Id, WeightSold: p.NetWeight)).ToList(), "زبون نقدي", "", "نقدي", AmountPaid: paid);

    // 5 g at 110,000 + 5,000 labour a gram, plus 15% VAT: 661,250.
    public static ProcessSaleCommand CreditSale(string number, GoldItem piece, string customer, decimal paid) =>
        new(number, new List<SaleItemRequest> { new(piece.Id, WeightSold: piece.NetWeight) }, customer, "0780" + customer.Length, "آجل", AmountPaid: paid);

    // As the vault screen sends it: amount, currency, deposit?, category, description, account name.
    public static ProcessManualVaultTransactionCommand Deposit(decimal amount) =>
        new(amount, "IQD", true, "إيداع رأس مال", "إيداع نقدي", "الخزنة الرئيسية");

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

    /// <summary>The main cash box (account 1100) in IQD.</summary>
    public static async Task<decimal> CashAsync(ProgramFixture app) => (await AccountAsync(app, "1100")).IQD;

    /// <summary>The customer's receivable balance (account 1200) in IQD, as the ledger reads it.</summary>
    public static async Task<decimal> DebtAsync(ProgramFixture app, Guid customerId)
    {
        await using var db = app.NewContext();
        var lines = await db.Set<JournalEntryLine>().Where(l => l.Account.AccountCode == "1200" && l.EntityId == customerId).ToListAsync();
        return lines.Sum(l => l.DebitIQD - l.CreditIQD);
    }

    /// <summary>Something is posted, and every posted entry balances in IQD, in USD and in pure gold.</summary>
    public static async Task AssertJournalBalancesAsync(ProgramFixture app)
    {
        await using var db = app.NewContext();
        var entries = await db.JournalEntries.Include(e => e.Lines).ToListAsync();
        Assert.NotEmpty(entries);
        foreach (var entry in entries)
        {
            Assert.Equal(entry.Lines.Sum(l => l.DebitIQD), entry.Lines.Sum(l => l.CreditIQD));
            Assert.Equal(entry.Lines.Sum(l => l.DebitUSD), entry.Lines.Sum(l => l.CreditUSD));
            Assert.Equal(entry.TotalDebitGold24k, entry.TotalCreditGold24k);
        }
    }

    public static async Task RefusedAsync<TException>(Func<Task> send, string reason) where TException : Exception =>
        Assert.Contains(reason, (await Assert.ThrowsAsync<TException>(send)).Message);
}
