using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Application.Features.Accounting.Commands;
using ZalvoFen.Application.Features.Inventory;
using ZalvoFen.Application.Features.Purchases;
using ZalvoFen.Application.Features.Suppliers;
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

    public static async Task<ProgramFixture> OpenShopAsync()
    {
        var app = new ProgramFixture();
        await app.SeedChartOfAccountsAsync();
        await app.SignInAsAdminAsync();
        return app;
    }

    public static async Task<Guid> BuyGoldAsync(ProgramFixture app, decimal grams, string supplier = "مورد الذهب")
    {
        var supplierId = await app.SendAsync(new CreateSupplierCommand(supplier, "0770", "بغداد"));
        var items = new List<PurchaseItemInput> { new("سبيكة (Ingot)", 21, GoldHelper.GetPurity(21), grams, 0m, 0m, "IQD", false, 1, 0m) };
        await app.SendAsync(new CreatePurchaseInvoiceCommand(supplierId, supplier, "IQD", 0m, "", items,
            0m, 0m, 0m, 21, "GoldAccount", new List<PurchaseExpenseInput>(), 0m, 0m));
        return supplierId;
    }

    public static async Task<GoldItem> AddPieceAsync(ProgramFixture app, string barcode, decimal grams, decimal laborPerGram = 5_000m)
    {
        await app.SendAsync(new CreateGoldItemCommand(barcode, "خاتم " + barcode, "خاتم", 21, GoldHelper.GetPurity(21),
            grams, grams, laborPerGram, 0m, 0m, "مورد الذهب", 0m, false, 1, "صينية", "مشتريات من مورد (جديد)", null, null));
        return (await app.SendAsync(new GetItemByBarcodeQuery(barcode)))!;
    }

    public static async Task<Guid> AddCustomerAsync(ProgramFixture app, string name, decimal openingIqd = 0m)
    {
        var result = await app.SendAsync(new AddCustomerWithOpeningBalanceCommand(name, "0780" + name.Length, "البصرة", openingIqd, ""));
        Assert.True(result.Success, result.Message);
        return result.CustomerId!.Value;
    }

    /// <summary>The customer's receivable balance (account 1200) in IQD, as the ledger reads it.</summary>
    public static async Task<decimal> DebtAsync(ProgramFixture app, Guid customerId)
    {
        await using var db = app.NewContext();
        var lines = await db.Set<JournalEntryLine>().Where(l => l.Account.AccountCode == "1200" && l.EntityId == customerId).ToListAsync();
        return lines.Sum(l => l.DebitIQD - l.CreditIQD);
    }

    /// <summary>The main cash box (account 1100) in IQD.</summary>
    public static async Task<decimal> CashAsync(ProgramFixture app)
    {
        await using var db = app.NewContext();
        var lines = await db.Set<JournalEntryLine>().Where(l => l.Account.AccountCode == "1100").ToListAsync();
        return lines.Sum(l => l.DebitIQD - l.CreditIQD);
    }

    /// <summary>The journal balances in IQD, in USD and in pure gold.</summary>
    public static async Task AssertJournalBalancesAsync(ProgramFixture app)
    {
        await using var db = app.NewContext();
        var lines = await db.Set<JournalEntryLine>().ToListAsync();
        Assert.NotEmpty(lines);
        Assert.Equal(lines.Sum(l => l.DebitIQD), lines.Sum(l => l.CreditIQD));
        Assert.Equal(lines.Sum(l => l.DebitUSD), lines.Sum(l => l.CreditUSD));
        Assert.Equal(Math.Round(lines.Sum(l => GoldHelper.To24kEquivalent(l.DebitGold, l.Purity)), 3),
            Math.Round(lines.Sum(l => GoldHelper.To24kEquivalent(l.CreditGold, l.Purity)), 3));
    }
}
