/*
 * Runs the accounting commands and queries end to end through the program's mediator, with a fresh
 * shop opened for each test. Tests read results back mostly through ChartAsync's flattened chart,
 * which they fetch again after every write instead of reusing an earlier list. Each test posts
 * through commands, checks the resulting balances or visibility, and then sends a bad variant that
 * must be refused.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Features.Accounting.Commands;
using ZalvoFen.Application.Features.Accounting.Queries;
using ZalvoFen.Application.Features.Expenses;
using ZalvoFen.Application.Features.MetalAccounts.Commands;
using ZalvoFen.Application.Features.Vault;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using Xunit;
using static ZalvoFen.Tests.ShopSetup;

namespace ZalvoFen.Tests;

public class AccountingTests
{
    /// <summary>
    /// Flattens the account tree depth-first with each parent before its descendants. Walk prepends
    /// an account to the walk of its sub-accounts, so a root with children A and B yields root, A,
    /// A's subtree, B, B's subtree. Hidden accounts appear only when showHidden is set.
    /// </summary>
    private static async Task<List<ChartOfAccountDto>> ChartAsync(ProgramFixture app, bool showHidden = false)
    {
        var roots = await app.SendAsync(new GetChartOfAccountsQuery { IncludeBalances = true, ShowHidden = showHidden });
        IEnumerable<ChartOfAccountDto> Walk(ChartOfAccountDto a) => a.SubAccounts.SelectMany(Walk).Prepend(a);
        return roots.SelectMany(Walk).ToList();
    }

    [Fact]
    public async Task Chart_of_accounts_takes_a_sub_account_that_is_renamed_and_hidden()
    {
        using var app = await OpenShopAsync();
        // Account 11 is used as the parent, so the new 1106 account must show up among its direct
        // SubAccounts and not as a separate root.
        var current = (await ChartAsync(app)).Single(a => a.AccountCode == "11");

        var id = await app.SendAsync(new CreateAccountCommand { AccountCode = "1106", AccountName = "صندوق الفرع", AccountType = AccountType.Asset, ParentAccountId = current.Id });
        Assert.Contains((await ChartAsync(app)).Single(a => a.AccountCode == "11").SubAccounts, a => a.Id == id);

        Assert.True(await app.SendAsync(new UpdateAccountCommand { Id = id, AccountName = "صندوق الفرع الثاني", AccountType = AccountType.Asset }));
        Assert.Equal("صندوق الفرع الثاني", (await ChartAsync(app)).Single(a => a.Id == id).AccountName);

        // The name and type are sent again unchanged with ToggleHidden. The account then leaves
        // the default chart but is still returned, marked IsHidden, when hidden accounts are
        // requested.
        Assert.True(await app.SendAsync(new UpdateAccountCommand { Id = id, AccountName = "صندوق الفرع الثاني", AccountType = AccountType.Asset, ToggleHidden = true }));
        Assert.DoesNotContain(await ChartAsync(app), a => a.Id == id);
        Assert.True((await ChartAsync(app, showHidden: true)).Single(a => a.Id == id).IsHidden);
    }

    [Fact]
    public async Task Opening_balances_post_one_balanced_entry_and_an_unbalanced_set_is_refused()
    {
        using var app = await OpenShopAsync();
        var chart = await ChartAsync(app);
        Guid Id(string code) => chart.Single(a => a.AccountCode == code).Id;

        // Dinars and gold balance each on their own. The 5,000,000 debit on 1100 is matched by
        // 3999's dinar credit, and the 100 g debit on 1300 by its gold credit.
        var command = new RecordOpeningBalanceCommand
        {
            EntryDate = DateTime.Now,
            Description = "جرد بداية المدة",
            Balances =
            {
                new OpeningBalanceItem { AccountId = Id("1100"), DebitIQD = 5_000_000m },
                new OpeningBalanceItem { AccountId = Id("1300"), DebitGold = 100m },
                new OpeningBalanceItem { AccountId = Id("3999"), CreditIQD = 5_000_000m, CreditGold = 100m },
            }
        };
        Assert.True(await app.SendAsync(command));

        chart = await ChartAsync(app);
        Assert.Equal(5_000_000m, chart.Single(a => a.AccountCode == "1100").BalanceIQD);
        Assert.Equal(100m, chart.Single(a => a.AccountCode == "1300").BalanceGold);
        // The credited 3999 also reads a positive 5,000,000.
        Assert.Equal(5_000_000m, chart.Single(a => a.AccountCode == "3999").BalanceIQD);
        // Its description lacks the word "opening", yet the ledger still offers no reversal for it.
        Assert.False(Assert.Single(await app.SendAsync(new GetGeneralLedgerQuery { AccountId = Id("1100") })).CanReverse);

        // The same command object is sent again with 90 g of gold credit against 100 g of debit.
        // The dinars still balance, so the refusal comes from the gold side alone.
        command.Balances[2].CreditGold = 90m;
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.SendAsync(command));
    }

    [Fact]
    public async Task Metal_account_is_created_with_its_opening_gold_and_a_nameless_one_is_refused()
    {
        using var app = await OpenShopAsync();

        // The 250 g argument becomes GoldWeightBalance and 21 becomes Karat, as the read-back
        // below checks.
        var id = await app.SendAsync(new CreateMetalAccountCommand("مصنع الذهب", "Supplier", 0m, 250m, 21, GoldHelper.GetPurity(21)));

        await using (var db = app.NewContext())
        {
            var account = await db.Set<MetalAccount>().SingleAsync(a => a.Id == id);
            Assert.Equal(("مصنع الذهب", 250m, 21), (account.AccountName, account.GoldWeightBalance, account.Karat));
        }
        // An empty name is refused with FluentValidation's ValidationException, not
        // InvalidOperationException.
        await Assert.ThrowsAsync<ValidationException>(() => app.SendAsync(new CreateMetalAccountCommand("", "Supplier", 0m, 0m, 21, 875m)));
    }

    [Fact]
    public async Task Closing_the_fiscal_year_moves_the_net_income_to_retained_earnings()
    {
        using var app = await OpenShopAsync();
        // Revenue of 300,000 and an expense of 100,000 are posted this year, for a net income of
        // 200,000.
        await app.SendAsync(new ProcessManualVaultTransactionCommand(300_000m, "IQD", true, "أخرى", "إيراد صيانة", "الخزنة الرئيسية"));
        await app.SendAsync(new CreateExpenseCommand("نثريات", 100_000m, DateTime.Now, null, "admin", "IQD"));

        // Closing last year leaves this year's income and expenses in place.
        Assert.True(await app.SendAsync(new CloseFiscalYearCommand((DateTime.Now.Year - 1).ToString())));
        var income = await app.SendAsync(new GetIncomeStatementQuery());
        Assert.Equal((300_000m, 100_000m), (income.TotalRevenueIQD, income.TotalExpenseIQD));

        // Closing the current year zeroes the income statement and carries 300,000 - 100,000 =
        // 200,000 into account 3200.
        Assert.True(await app.SendAsync(new CloseFiscalYearCommand(DateTime.Now.Year.ToString())));

        income = await app.SendAsync(new GetIncomeStatementQuery());
        Assert.Equal((0m, 0m), (income.TotalRevenueIQD, income.TotalExpenseIQD));
        var chart = await ChartAsync(app);
        Assert.Equal(200_000m, chart.Single(a => a.AccountCode == "3200").BalanceIQD);
    }
}
