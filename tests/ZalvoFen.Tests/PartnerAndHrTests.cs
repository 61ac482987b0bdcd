/*
 * Checks partner capital, current accounts and profit shares, and staff loans, salaries, extra
 * hours and leave, both on the screens' queries and on journal lines by account code. LinesAsync
 * reads the lines of one account code with their journal entries, so amounts can be checked per
 * account and per entity. The last test checks that refused commands leave no journal entries
 * behind.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ZalvoFen.Application.Features.Hr;
using ZalvoFen.Application.Features.Partners;
using ZalvoFen.Domain.Entities;
using Xunit;
using static ZalvoFen.Tests.ShopSetup;

namespace ZalvoFen.Tests;

public class PartnerAndHrTests
{
    /// <summary>
    /// Joins each line to the chart by AccountId so lines can be picked by account code. Including
    /// JournalEntry lets callers read the entry's reference.
    /// </summary>
    private static async Task<List<JournalEntryLine>> LinesAsync(ProgramFixture app, string accountCode)
    {
        await using var db = app.NewContext();
        return await db.JournalEntryLines.Include(l => l.JournalEntry)
            .Where(l => db.ChartOfAccounts.Any(a => a.Id == l.AccountId && a.AccountCode == accountCode))
            .ToListAsync();
    }

    [Fact]
    public async Task Partners_take_capital_deposits_withdrawals_and_profit_shares_on_their_accounts_and_the_ledger()
    {
        using var app = await OpenShopAsync();

        // 60% share and 10,000,000 capital for the first partner. The second is created with a 40%
        // share and no capital.
        var ali = await app.SendAsync(new CreatePartnerCommand("علي", "07700000001", 60m, 10_000_000m));
        var omar = await app.SendAsync(new CreatePartnerCommand("عمر", "07700000002", 40m));
        Assert.True(await app.SendAsync(new RecordPartnerDepositCommand(ali, 1_000_000m, "إيداع")));
        Assert.True(await app.SendAsync(new RecordPartnerWithdrawalCommand(ali, 400_000m, "سحب")));
        // 1,000,000 of profit splits by share: 600,000 and 400,000.
        Assert.True(await app.SendAsync(new DistributeProfitCommand(1_000_000m, DateTime.Today.AddMonths(-1), DateTime.Today)));

        var partners = await app.SendAsync(new GetAllPartnersQuery());
        Assert.Equal(2, partners.Count);
        var a = partners.Single(p => p.Id == ali);
        // Current account: 1,000,000 deposit − 400,000 withdrawal + 600,000 profit = 1,200,000.
        Assert.Equal((10_000_000m, 1_200_000m, 600_000m), (a.CapitalBalance, a.CurrentAccountBalance, a.ProfitShareDue));
        var o = await app.SendAsync(new GetPartnerByIdQuery(omar));
        Assert.Equal((0m, 400_000m, 400_000m), (o!.CapitalBalance, o.CurrentAccountBalance, o.ProfitShareDue));

        // Capital: cash 1100 against 3101; deposit and withdrawal move cash against 3110; profit 3210 against 3110.
        Assert.Equal(10_000_000m, (await LinesAsync(app, "3101")).Single(l => l.EntityId == ali).CreditIQD);
        // Cash holds the capital plus the deposit minus the withdrawal. The profit distribution
        // moves no cash.
        Assert.Equal(10_000_000m + 1_000_000m - 400_000m, await CashAsync(app));
        var current = await LinesAsync(app, "3110");
        Assert.Equal(1_000_000m - 400_000m + 600_000m, current.Where(l => l.EntityId == ali).Sum(l => l.CreditIQD - l.DebitIQD));
        Assert.Equal(400_000m, current.Where(l => l.EntityId == omar).Sum(l => l.CreditIQD - l.DebitIQD));
        // All distributed profit is debited to account 3210, 1,000,000 in total.
        Assert.Equal(1_000_000m, (await LinesAsync(app, "3210")).Sum(l => l.DebitIQD));

        // On the partners screen's one scope, a deposit for a partner that is gone answers false and
        // the next deposit still goes through.
        using var screen = app.Services.CreateScope();
        var mediator = screen.ServiceProvider.GetRequiredService<IMediator>();
        // An unknown partner id answers false instead of throwing.
        Assert.False(await mediator.Send(new RecordPartnerDepositCommand(Guid.NewGuid(), 1m, null)));
        // The same scope still records a later deposit after the failed one.
        Assert.True(await mediator.Send(new RecordPartnerDepositCommand(omar, 100_000m, null)));
    }

    [Fact]
    public async Task Employee_gets_a_loan_repays_part_and_the_salary_deducts_the_rest_then_logs_extra_hours_and_leave()
    {
        using var app = await OpenShopAsync();

        // A base salary of 1,000,000 is what the payroll below adds its extra amount to.
        var id = await app.SendAsync(new RegisterEmployeeCommand("سارة", "sara", "Sara@123", "بائعة", "07701111111", "199012345678", 1_000_000m));
        Assert.True(await app.SendAsync(new IssueStaffLoanCommand(id, 300_000m)));
        Assert.True(await app.SendAsync(new RepayStaffLoanCommand(id, 100_000m)));
        // 300,000 lent minus 100,000 repaid leaves 200,000 outstanding.
        Assert.Equal(200_000m, (await app.SendAsync(new GetHrDashboardMetricsQuery())).TotalOutstandingLoans);

        // 50,000 on top of the base salary makes a gross of 1,050,000, from which the remaining
        // 200,000 loan is taken.
        Assert.True(await app.SendAsync(new ProcessSalaryCommand(id, 50_000m)));
        Assert.Equal(0m, (await app.SendAsync(new GetEmployeesQuery())).Single(e => e.Id == id).CurrentLoanBalance);
        // Gross 1,050,000: 200,000 clears the loan (1210), 850,000 leaves the cash box (1100).
        var salary = (await LinesAsync(app, "5210")).Single().JournalEntry;
        Assert.StartsWith("SAL-", salary.ReferenceNumber);
        Assert.Equal(1_050_000m, (await LinesAsync(app, "5210")).Single().DebitIQD);
        Assert.Equal(300_000m - 100_000m - 200_000m, (await AccountAsync(app, "1210")).IQD);
        // Cash: −300,000 lent + 100,000 repaid − 850,000 net salary = −1,050,000.
        Assert.Equal(-300_000m + 100_000m - 850_000m, await CashAsync(app));
        // The same month's salary is not paid twice.
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.SendAsync(new ProcessSalaryCommand(id, 0m)));

        // Every 7 extra hours earn a vacation day: 15 hours give 2 days and keep 1 hour.
        Assert.True(await app.SendAsync(new LogExtraHoursCommand(id, 15m)));
        Assert.True(await app.SendAsync(new LogVacationTakenCommand(id, 1)));
        var leave = (await app.SendAsync(new GetLeaveAccumulationsQuery())).Single(e => e.EmployeeId == id);
        // Two days earned and one used leave one available.
        Assert.Equal((1m, 2, 1, 1), (leave.AccumulatedExtraHours, leave.EarnedVacationDays, leave.UsedVacationDays, leave.AvailableVacationDays));
        // Two days asked with one available throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.SendAsync(new LogVacationTakenCommand(id, 2)));
    }

    [Fact]
    public async Task Withdrawal_past_the_partner_balance_and_salary_for_an_unknown_employee_are_refused_and_write_nothing()
    {
        using var app = await OpenShopAsync();

        // A 100% share for the only partner, with no capital.
        var partner = await app.SendAsync(new CreatePartnerCommand("علي", "07700000001", 100m));
        Assert.True(await app.SendAsync(new RecordPartnerDepositCommand(partner, 500_000m, null)));
        // 500,001 is one more than the 500,000 deposited, so the withdrawal throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            app.SendAsync(new RecordPartnerWithdrawalCommand(partner, 500_001m, "أكثر من الرصيد")));
        // The refused withdrawal left the current account at the deposit alone.
        Assert.Equal(500_000m, (await app.SendAsync(new GetPartnerByIdQuery(partner)))!.CurrentAccountBalance);

        await Assert.ThrowsAsync<Exception>(() => app.SendAsync(new ProcessSalaryCommand(Guid.NewGuid(), 0m)));

        await using var db = app.NewContext();
        // Only the deposit's entry exists; neither refused command added one.
        Assert.Equal(1, await db.JournalEntries.CountAsync());
    }
}
