/*
 * Runs expenses, vault deposits and withdrawals, internal transfers and the daily closure through
 * the mediator on a fresh shop for each test. Each test checks balances after every write and then
 * confirms refusals: an overdraft, a transfer within one account, an unknown account name, a
 * cashier reading vault balances, and money writes after the day is closed. Expected figures are
 * traced from the amounts posted in the same test.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Application.Features.Accounting.Commands;
using ZalvoFen.Application.Features.Accounting.Queries;
using ZalvoFen.Application.Features.Expenses;
using ZalvoFen.Application.Features.Reports;
using ZalvoFen.Application.Features.Vault;
using ZalvoFen.Domain.Enums;
using Xunit;
using static ZalvoFen.Tests.ShopSetup;

namespace ZalvoFen.Tests;

public class ExpenseAndVaultTests
{
    [Fact]
    public async Task Expenses_are_paid_from_the_cash_box_edited_deleted_and_summed_by_category()
    {
        using var app = await OpenShopAsync();
        // The first day of the current month is the start of the window for the category summary
        // and the expense list.
        var monthStart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);

        var power = await app.SendAsync(new CreateExpenseCommand("كهرباء ومياه", 150_000m, DateTime.Now, "فاتورة", "admin", "IQD"));
        await app.SendAsync(new CreateExpenseCommand("إيجار", 100m, DateTime.Now, null, "admin", "USD"));
        var cash = await app.SendAsync(new GetExpenseCashBalanceQuery());
        // With nothing deposited, expenses take the cash balance below zero, and each currency is
        // kept apart: -150,000 dinars and -100 dollars.
        Assert.Equal((-150_000m, -100m), (cash.BalanceIQD, cash.BalanceUSD));

        // An update replaces the amount instead of adding to it: 150,000 becomes 200,000, so the
        // balance reads -200,000, not -350,000.
        Assert.True(await app.SendAsync(new UpdateExpenseCommand(power, "كهرباء ومياه", 200_000m, DateTime.Now, "فاتورة", "IQD")));
        Assert.Equal(-200_000m, (await app.SendAsync(new GetExpenseCashBalanceQuery())).BalanceIQD);

        var summary = await app.SendAsync(new GetExpenseCategorySummaryQuery(monthStart, DateTime.Now));
        Assert.Equal(200_000m, summary.Single(s => s.Category == "كهرباء ومياه").TotalAmount);
        Assert.Equal(150_000m, summary.Single(s => s.Category == "إيجار").TotalAmount); // 100 USD at the default 1500

        // Deleting the dinar expense brings the dinar balance back to 0 and leaves only the dollar
        // expense listed. A second delete of the same id is refused.
        Assert.True(await app.SendAsync(new DeleteExpenseCommand(power)));
        Assert.Equal(0m, (await app.SendAsync(new GetExpenseCashBalanceQuery())).BalanceIQD);
        Assert.Equal("إيجار", Assert.Single(await app.SendAsync(new GetExpensesQuery(monthStart, DateTime.Now))).Category);
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.SendAsync(new DeleteExpenseCommand(power)));
    }

    [Fact]
    public async Task Vault_deposit_and_withdrawal_move_the_vault_balance_and_a_withdrawal_is_reversed_from_todays_log()
    {
        using var app = await OpenShopAsync();

        // A 500,000 deposit less a 200,000 withdrawal leaves 300,000, so a 400,000 withdrawal
        // would overdraw the vault and is refused.
        Assert.True(await app.SendAsync(Deposit(500_000m)));
        Assert.True(await app.SendAsync(new ProcessManualVaultTransactionCommand(200_000m, "IQD", false, "سحوبات شخصية", "سحب المالك", "الخزنة الرئيسية")));
        Assert.Equal(300_000m, (await app.SendAsync(new GetCurrentVaultBalancesQuery())).TotalIQD);
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.SendAsync(
            new ProcessManualVaultTransactionCommand(400_000m, "IQD", false, "سحوبات شخصية", "سحب", "الخزنة الرئيسية")));

        // The log is filtered to the Deposit and Withdrawal sources. The refused withdrawal adds
        // no entry, which leaves two.
        var log = await app.SendAsync(new GetTodayJournalLogQuery(new[] { "Deposit", "Withdrawal" }, false));
        Assert.Equal(2, log.Count);
        var withdrawal = log.Single(e => e.Source == "Withdrawal");
        Assert.Equal(200_000m, withdrawal.AmountIQD);

        // Reversing the withdrawal restores 500,000. The original entry stays in the log, flagged
        // IsReversed, instead of being removed.
        Assert.True(await app.SendAsync(new ReverseJournalEntryCommand(withdrawal.JournalEntryId, "خطأ في الإدخال")));
        Assert.Equal(500_000m, (await app.SendAsync(new GetCurrentVaultBalancesQuery())).TotalIQD);
        log = await app.SendAsync(new GetTodayJournalLogQuery(new[] { "Deposit", "Withdrawal" }, false));
        Assert.True(log.Single(e => e.JournalEntryId == withdrawal.JournalEntryId).IsReversed);

        // Three rows are expected in a window of one hour either side of now: the deposit, the
        // withdrawal and the reversal, with the refused withdrawal adding none.
        var vaultLog = await app.SendAsync(new GetVaultTransactionsQuery(DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1), TransactionTypeFilter.All));
        Assert.Equal(3, vaultLog.Count);
    }

    [Fact]
    public async Task Internal_transfer_moves_cash_from_the_main_vault_to_the_bank()
    {
        using var app = await OpenShopAsync();
        await app.SendAsync(Deposit(1_000_000m));

        // 1,000,000 deposited, then 400,000 moved to the bank account, leaves 600,000 in the main
        // vault. The transfer appears as the single recent transfer.
        Assert.True(await app.SendAsync(new ExecuteInternalTransferCommand(400_000m, "IQD", "الخزنة الرئيسية", "الحساب البنكي", "إيداع في البنك")));

        var balances = await app.SendAsync(new GetVaultBalancesQuery());
        Assert.Equal(600_000m, balances["الخزنة الرئيسية"]);
        Assert.Equal(400_000m, balances["الحساب البنكي"]);
        Assert.Equal(400_000m, Assert.Single(await app.SendAsync(new GetRecentTransfersQuery())).Amount);
        // A transfer whose source and destination are the same account is refused. So is one whose
        // source name matches no known account.
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.SendAsync(
            new ExecuteInternalTransferCommand(1m, "IQD", "درج الكاشير", "درج الكاشير", "x")));
        await RefusedAsync<InvalidOperationException>(() => app.SendAsync(
            new ExecuteInternalTransferCommand(1m, "IQD", "حساب مجهول", "الخزنة الرئيسية", "x")), "غير معروف");

        // A cashier may not see the vault balances.
        app.Services.GetRequiredService<IUserSession>().StartSession(Guid.NewGuid(), "cashier", UserRole.Cashier);
        // The session is switched on the provider's IUserSession, the same service SignInAsync
        // starts, so this send runs as a cashier.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => app.SendAsync(new GetVaultBalancesQuery()));
    }

    [Fact]
    public async Task Z_report_shows_the_expected_cash_and_closing_the_day_refuses_later_money_writes()
    {
        using var app = await OpenShopAsync();
        await app.SendAsync(Deposit(1_000_000m));
        await app.SendAsync(new CreateExpenseCommand("نثريات", 50_000m, DateTime.Now, null, "admin", "IQD"));
        await BuyGoldAsync(app, 20m);
        // 5 g at 110,000 + 5,000 labour a gram, plus 15% VAT: 661,250, with nothing to round.
        await app.SendAsync(CashSale("INV-1", 661_250m, await AddPieceAsync(app, "R-1", 5m)));

        // Expected cash is 1,000,000 + 661,250 - 50,000 = 1,611,250, so the gold purchase does not
        // enter it.
        var z = await app.SendAsync(new GetZReportSnapshotQuery());
        Assert.Equal((1_611_250m, 50_000m), (z.ExpectedCashIQD, z.TotalExpenses));
        Assert.Equal((661_250m, 0m), (z.TotalSales, z.RoundingDifference));

        // The closure takes a counted amount and its own closing expenses. A second closure
        // reports AlreadyClosed instead of failing.
        var closed = await app.SendAsync(new CloseDailySessionCommand(940_000m, "جرد", new List<DailyClosureExpenseInput> { new("ماء", 10_000m) }));
        Assert.True(closed.Success, closed.Message);
        Assert.True((await app.SendAsync(new CloseDailySessionCommand(0m, null, new List<DailyClosureExpenseInput>()))).AlreadyClosed);

        // After the closure, an expense, a deposit and a transfer are all refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.SendAsync(new CreateExpenseCommand("نثريات", 1m, DateTime.Now, null, "admin", "IQD")));
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.SendAsync(Deposit(1m)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.SendAsync(
            new ExecuteInternalTransferCommand(1m, "IQD", "الخزنة الرئيسية", "درج الكاشير", "x")));
    }
}
