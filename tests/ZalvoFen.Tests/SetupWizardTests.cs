/*
 * Runs the setup wizard command that Wizard builds and checks what it saves: store profile, karat
 * prices, exchange rate, the optional admin, and an opening-balance journal entry under reference
 * OP-BAL. The first test starts from a shop opened by OpenShopAsync. The second starts from a bare
 * fixture with a signed-in admin, so the wizard first fails with no chart of accounts, then runs
 * once after the chart is seeded. A completed wizard refuses a second run.
 */
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Features.Security;
using ZalvoFen.Application.Features.Settings;
using ZalvoFen.Domain.Entities;
using Xunit;
using static ZalvoFen.Tests.ShopSetup;

namespace ZalvoFen.Tests;

public class SetupWizardTests
{
    /// <summary>
    /// The command as SetupWizardViewModel.FinishSetupAsync builds it: the other karat prices
    /// derived from 21K, no bank or vault figures, the rows with a name or a weight, the optional
    /// admin and the logo.
    /// </summary>
    private static CompleteSetupWizardCommand Wizard(string adminUsername) => new(
        "مجوهرات النور",
        "بغداد - المنصور",
        "TAX-77",
        "07701234567",
        1480m,
        Math.Round(110000m * 24m / 21m, 0),
        Math.Round(110000m * 22m / 21m, 0),
        110000m,
        Math.Round(110000m * 18m / 21m, 0),
        2_000_000m,
        500m,
        InitialCashInBank: 0,
        InitialCashInBankUSD: 0,
        InitialGoldInVaultWeight: 0,
        InitialGoldInVaultPieces: 0,
        Categories: null,
        Contacts: new List<SetupContactWithDebtInput>
        {
            new("مورد الذهب", "07800000001", true, 250_000m),
            new("زبون قديم", "07800000002", false, 150_000m),
        },
        InitialItems: new List<SetupItemInput>
        {
            new("ذهب كسر", 10m, 18, "", true, 1),
            new("قطعة ذهب", 5m, 21, "بدون أجور", false, 1),
        },
        AdminUser: new SetupAdminUserInput("مدير المحل", adminUsername, "Shop@123"),
        StoreLogoBase64: "iVBORw0KGgo=");

    [Fact]
    public async Task Wizard_saves_profile_prices_admin_and_balanced_opening_balances()
    {
        using var app = await OpenShopAsync();
        Assert.False((await app.SendAsync(new GetSystemSettingsQuery())).IsSetupComplete);
        Assert.False(await app.SendAsync(new CheckUserExistsQuery("manager")));

        Assert.True(await app.SendAsync(Wizard("manager")));

        var settings = await app.SendAsync(new GetSystemSettingsQuery());
        Assert.True(settings.IsSetupComplete);
        Assert.Equal(("مجوهرات النور", "بغداد - المنصور", "TAX-77", "07701234567", "iVBORw0KGgo="),
            (settings.StoreName, settings.StoreAddress, settings.TaxNumber, settings.ContactPhone, settings.StoreLogoBase64));
        // Other karats derive from 21 K at 110,000: × 24 / 21 = 125,714.29 → 125,714, × 22 / 21 =
        // 115,238.10 → 115,238, × 18 / 21 = 94,285.71 → 94,286.
        Assert.Equal((1480m, 110000m, 125714m, 115238m, 94286m),
            (settings.UsdToIqdRate, settings.ManualGoldPrice, settings.ManualGoldPrice24K, settings.ManualGoldPrice22K, settings.ManualGoldPrice18K));
        Assert.True(await app.SendAsync(new CheckUserExistsQuery("manager")));
        Assert.True((await app.SendAsync(new AuthenticateUserCommand("manager", "Shop@123"))).IsSuccess);

        await using var db = app.NewContext();
        var accounts = await db.ChartOfAccounts.ToDictionaryAsync(a => a.Id, a => a.AccountCode);
        // Only the opening-balance entry is read, and IQD, USD and gold must each balance on their
        // own.
        var lines = await db.Set<JournalEntryLine>().Where(l => l.JournalEntry.ReferenceNumber == "OP-BAL").ToListAsync();
        // Debit sums one chosen amount over the lines whose account maps to the given code through
        // the id-to-code dictionary.
        decimal Debit(string code, Func<JournalEntryLine, decimal> amount) => lines.Where(l => accounts[l.AccountId] == code).Sum(amount);
        Assert.Equal(lines.Sum(l => l.DebitIQD), lines.Sum(l => l.CreditIQD));
        Assert.Equal(lines.Sum(l => l.DebitUSD), lines.Sum(l => l.CreditUSD));
        Assert.Equal(lines.Sum(l => l.DebitGold), lines.Sum(l => l.CreditGold));
        Assert.Equal(2_000_000m, Debit("1101", l => l.DebitIQD));
        Assert.Equal(500m, Debit("1101", l => l.DebitUSD));
        // Items are valued at their karat's price: 10 g × 94,286 for the 18 K row plus 5 g ×
        // 110,000 = 1,492,860.
        Assert.Equal(10m * 94286m + 5m * 110000m, Debit("1300", l => l.DebitIQD));
        // Gold is counted in 21 K grams: 10 × 18 / 21 = 8.571 plus 5 gives 13.571.
        Assert.Equal(13.571m, Math.Round(Debit("1300", l => l.DebitGold), 3));

        var customer = await db.Set<CustomerLedger>().SingleAsync();
        var supplier = await db.Set<Supplier>().SingleAsync();
        // The contact flag sorts the rows: the false row becomes a customer debited 150,000 on
        // 1200, the true row a supplier credited 250,000 on 2100, each line tagged with that
        // entity's id.
        Assert.Equal(150_000m, lines.Single(l => l.EntityId == customer.Id && accounts[l.AccountId] == "1200").DebitIQD);
        Assert.Equal(250_000m, lines.Single(l => l.EntityId == supplier.Id && accounts[l.AccountId] == "2100").CreditIQD);
        Assert.Equal(2, await db.Set<GoldItem>().CountAsync());
    }

    [Fact]
    public async Task Wizard_rolls_back_without_a_capital_account_and_refuses_to_run_after_completion()
    {
        using var app = new ProgramFixture();
        await app.SignInAsAdminAsync();

        // Without account 3100 the wizard throws and keeps nothing: setup stays incomplete and the
        // admin is not created.
        var noCapital = await Assert.ThrowsAsync<InvalidOperationException>(() => app.SendAsync(Wizard("manager")));
        Assert.Contains("3100", noCapital.Message);
        Assert.False((await app.SendAsync(new GetSystemSettingsQuery())).IsSetupComplete);
        Assert.False(await app.SendAsync(new CheckUserExistsQuery("manager")));

        // Seeding the chart also clears the engine's account cache, after which the same command
        // succeeds.
        await app.SeedChartOfAccountsAsync();
        Assert.True(await app.SendAsync(Wizard("manager")));

        // After completion a second run is refused, creates no user and posts no second OP-BAL
        // entry.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => app.SendAsync(Wizard("other")));
        Assert.False(await app.SendAsync(new CheckUserExistsQuery("other")));
        await using var db = app.NewContext();
        Assert.Equal(1, await db.Set<JournalEntry>().CountAsync(e => e.ReferenceNumber == "OP-BAL"));
    }
}
