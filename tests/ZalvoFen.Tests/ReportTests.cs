/*
 * Checks the reporting queries against a small, known set of postings: PostDayAsync's deposit,
 * other revenue and expense, plus gold purchases, cash sales and customers from the shared shop
 * setup. Each expected figure is traced from those amounts, so changing PostDayAsync's numbers
 * shifts assertions in several tests at once. The tests that check roles switch the session to a
 * cashier and expect UnauthorizedAccessException.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Accounting.Commands;
using ZalvoFen.Application.Features.Accounting.Queries;
using ZalvoFen.Application.Features.Expenses;
using ZalvoFen.Application.Features.Reports;
using ZalvoFen.Application.Features.SystemAdmin.Commands;
using ZalvoFen.Application.Features.Vault;
using ZalvoFen.Domain.Enums;
using Xunit;
using static ZalvoFen.Tests.ShopSetup;

namespace ZalvoFen.Tests;

public class ReportTests
{
    // Capital 1,000,000 and other revenue 300,000 into the cash box, then a 100,000 expense out of it.
    private static async Task PostDayAsync(ProgramFixture app)
    {
        // The deposit is not counted as revenue: the income statement and the profit and loss
        // report later show only the 300,000 as revenue.
        await app.SendAsync(Deposit(1_000_000m));
        await app.SendAsync(new ProcessManualVaultTransactionCommand(300_000m, "IQD", true, "أخرى", "إيراد صيانة", "الخزنة الرئيسية"));
        await app.SendAsync(new CreateExpenseCommand("نثريات", 100_000m, DateTime.Now, null, "admin", "IQD"));
    }

    [Fact]
    public async Task Trial_balance_income_statement_and_balance_sheet_agree_with_the_postings()
    {
        using var app = await OpenShopAsync();
        await PostDayAsync(app);
        // 500 euros of other revenue into the cash box.
        await app.SendAsync(new RecordManualJournalEntryCommand
        {
            EntryDate = DateTime.Now, ReferenceNumber = "EUR-1", Description = "إيراد باليورو",
            Lines =
            {
                new ManualJournalEntryLine { AccountId = await AccountIdAsync(app, "1100"), DebitEUR = 500m },
                new ManualJournalEntryLine { AccountId = await AccountIdAsync(app, "4300"), CreditEUR = 500m },
            }
        });

        // The euro lines leave the dinar columns alone. Debits equal credits, and 1100 holds
        // 1,000,000 + 300,000 - 100,000 = 1,200,000.
        var trial = await app.SendAsync(new GetTrialBalanceQuery());
        Assert.Equal(trial.Sum(r => r.TotalDebitIQD), trial.Sum(r => r.TotalCreditIQD));
        Assert.Equal(1_200_000m, trial.Single(r => r.AccountCode == "1100").BalanceIQD);

        var income = await app.SendAsync(new GetIncomeStatementQuery());
        Assert.Equal((300_000m, 100_000m, 200_000m), (income.TotalRevenueIQD, income.TotalExpenseIQD, income.NetIncomeIQD));

        // Assets must equal liabilities plus equity in dinars, and separately in euros, where the
        // 500 stands on both sides.
        var sheet = await app.SendAsync(new GetBalanceSheetQuery { AsOfDate = DateTime.Now });
        Assert.Equal(1_200_000m, sheet.TotalAssetsIQD);
        Assert.Equal(sheet.TotalAssetsIQD, sheet.TotalLiabilitiesIQD + sheet.TotalEquityIQD);
        Assert.Equal((500m, 500m), (sheet.TotalAssetsEUR, sheet.TotalLiabilitiesEUR + sheet.TotalEquityEUR));
    }

    [Fact]
    public async Task Dashboard_and_profit_and_loss_show_the_days_cash_expenses_and_net_profit()
    {
        using var app = await OpenShopAsync();
        await PostDayAsync(app);

        // The dashboard reads the same 1,200,000 as its vault balance. The weekly chart has seven
        // points even on a day with no sales.
        var dashboard = await app.SendAsync(new GetDashboardQuery());
        Assert.Equal((1_200_000m, 100_000m), (dashboard.VaultBalance, dashboard.TodayExpenses));
        Assert.Equal(7, dashboard.WeeklySalesChart.Count);

        // The period runs from the first of the month to today, with both dates given as
        // DateTimeKind.Unspecified.
        var pl = await app.SendAsync(new GetProfitLossReportQuery(
            DateTime.SpecifyKind(new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1), DateTimeKind.Unspecified),
            DateTime.SpecifyKind(DateTime.Now.Date, DateTimeKind.Unspecified)));
        Assert.Equal((300_000m, 100_000m, 200_000m), (pl.OtherRevenue, pl.TotalExpenses, pl.NetProfit));
    }

    [Fact]
    public async Task A_trading_day_shows_its_net_gold_movement_on_the_dashboard_and_its_cash_flow_to_the_bot()
    {
        using var app = await OpenShopAsync();
        await PostDayAsync(app);
        await BuyGoldAsync(app, 30m);
        // 10 g of 21K sold at 110,000 + 5,000 labour a gram, plus 15% VAT: 1,322,500 in cash.
        await app.SendAsync(CashSale("INV-1", 1_322_500m, await AddPieceAsync(app, "R-1", 6m), await AddPieceAsync(app, "C-1", 4m)));

        // 30 g of 21K in, 10 g out: 20 g of 21K, 17.5 g pure, beside the pure 26.25 g bought.
        var dashboard = await app.SendAsync(new GetDashboardQuery());
        Assert.Equal((26.25m, 10m, 17.5m), (dashboard.TodayGoldBought, dashboard.TodayGoldSold, dashboard.NetGoldMovement));

        // TelegramBotService's financial position: the day's window over the main cash box.
        var flow = await app.SendAsync(new GetCashFlowQuery { FromDate = DateTime.UtcNow.Date, ToDate = DateTime.UtcNow.Date.AddDays(1) });
        // Inflows are 1,000,000 + 300,000 + 1,322,500 = 2,622,500 and the only outflow is the
        // 100,000 expense, so the gold purchase is not paid from this cash box.
        Assert.Equal((2_622_500m, 100_000m, 2_522_500m), (flow.CashInflowsIQD, flow.CashOutflowsIQD, flow.EndingBalanceIQD));
        // A window that starts after the day opens and ends on the cash the box already holds.
        flow = await app.SendAsync(new GetCashFlowQuery { FromDate = DateTime.UtcNow.AddMinutes(1), ToDate = DateTime.UtcNow.Date.AddDays(1) });
        // With the window opening a minute from now, nothing flows in. The whole 2,522,500 becomes
        // the starting balance and carries through to the end.
        Assert.Equal((0m, 2_522_500m, 2_522_500m), (flow.CashInflowsIQD, flow.StartingBalanceIQD, flow.EndingBalanceIQD));
    }

    [Fact]
    public async Task Customer_aging_lists_a_customers_open_debt()
    {
        using var app = await OpenShopAsync();
        await AddCustomerAsync(app, "سعد علي", 250_000m);

        // The customer's 250,000 opening balance is reported as dinar debt, 0 days old on the day
        // it was added.
        var row = Assert.Single(await app.SendAsync(new GetCustomerAgingReportQuery()));
        Assert.Equal(("سعد علي", 250_000m, 0m, "مديونية", 0), (row.CustomerName, row.BalanceIQD, row.BalanceUSD, row.BalanceType, row.DaysAged));

        // A cashier may not see customers' debts.
        app.Services.GetRequiredService<IUserSession>().StartSession(Guid.NewGuid(), "cashier", UserRole.Cashier);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => app.SendAsync(new GetCustomerAgingReportQuery()));
    }

    [Fact]
    public async Task Gold_movement_shows_purchased_gold_coming_in()
    {
        using var app = await OpenShopAsync();
        await BuyGoldAsync(app, 50m);

        // The window runs from yesterday to the last tick of tomorrow. The 50 g purchase is its
        // only line, and it also forms the net balance.
        var report = await app.SendAsync(new GetGoldMovementReportQuery
        {
            FromDate = DateTime.Today.AddDays(-1), ToDate = DateTime.Today.AddDays(1).AddTicks(-1), Currency = "الكل"
        });
        var line = Assert.Single(report.Lines);
        Assert.Equal(("شراء", 50m), (line.Type, line.WeightIn));
        Assert.Equal(50m, report.NetBalance);
    }

    [Fact]
    public async Task Demo_data_loads_once_and_the_summary_of_assets_drills_down_to_its_pieces()
    {
        using var app = await OpenShopAsync();
        // The second seeding call still answers true, yet the counts below show five pieces and
        // 116.1 g, so nothing is added twice.
        Assert.True(await app.SendAsync(new SeedMockDataCommand()));
        Assert.True(await app.SendAsync(new SeedMockDataCommand()));

        var summary = await app.SendAsync(new GetSummaryOfAssetsQuery
        {
            AsOfDate = DateTime.Now, CurrentGoldPrice21K = 100_000m, CurrentUsdToIqdRate = 1500m, CurrentEurToIqdRate = 1600m, IsManualGoldPrice = true
        });
        Assert.Equal((5, 116.1m), (summary.StoreNew.Pieces, summary.StoreNew.Weight));
        Assert.Equal(5, summary.DrillDown["StoreNew"].Count);
        Assert.Contains(summary.DrillDown["StoreNew"], d => d.Reference == "GOLD-21K-001");
    }

    [Fact]
    public async Task The_summary_of_assets_counts_cash_customers_debts_both_ways_and_the_net_worth()
    {
        // The argument sets the starting cash: 5,000,000 plus the 661,250 sale gives the 5,661,250
        // checked below.
        using var app = await OpenShopAsync(5_000_000m);
        await BuyGoldAsync(app, 20m);
        // 5 g at 110,000 + 5,000 labour a gram, plus 15% VAT: 661,250 into the cash box; 15 g stay unworked.
        await app.SendAsync(CashSale("INV-1", 661_250m, await AddPieceAsync(app, "R-1", 5m)));
        await AddCustomerAsync(app, "سعد علي", 250_000m);
        await AddCustomerAsync(app, "حسن", 120_000m);
        await AddCustomerAsync(app, "زينب", -80_000m);

        // As SummaryOfAssetsViewModel.LoadAsync asks for it, with the shop's price and rates.
        var summary = await app.SendAsync(new GetSummaryOfAssetsQuery
        {
            AsOfDate = DateTime.Now, CurrentGoldPrice21K = Price21, CurrentUsdToIqdRate = 1500m, CurrentEurToIqdRate = 1600m, IsManualGoldPrice = true
        });

        // The two positive balances, 250,000 + 120,000, give 370,000 of receivables. The negative
        // 80,000 is counted as a payable instead.
        Assert.Equal((5_661_250m, 370_000m, 2, 80_000m, 1), (summary.CashIQD, summary.ReceivablesIQD, summary.ReceivablesCount, summary.PayablesIQD, summary.PayablesCount));
        Assert.Equal(2, summary.DrillDown["Receivables"].Count);
        // 5,661,250 + 370,000 - 80,000 dinars, and 15 g of 21K (13.125 g pure); in 21K: 15 + 5,951,250 / 110,000.
        Assert.Equal((5_951_250m, 13.125m, 69.102m), (summary.NetIQD, summary.NetGold24K, Math.Round(summary.NetWorthIn21K, 3)));
        // A day before anything was posted holds no cash.
        Assert.Equal(0m, (await app.SendAsync(new GetSummaryOfAssetsQuery { AsOfDate = DateTime.Today.AddDays(-2) })).CashIQD);
    }

    [Fact]
    public async Task Ai_analytics_warns_of_cash_over_the_safety_limit_and_the_chat_without_a_service_hands_over_to_the_screen_assistant()
    {
        using var app = await OpenShopAsync();
        // 60,000,000 is above RiskPolicy.MaxCashBalance of 50,000,000, and the single alert raised
        // for it must be of type Error.
        await app.SendAsync(Deposit(60_000_000m));

        var analytics = await app.SendAsync(new GetAiAnalyticsQuery());
        Assert.Equal("Error", Assert.Single(analytics.Alerts).Type);

        // The fixture's settings are empty, so no AI service is configured, and the chat reply
        // must carry the fallback text.
        Assert.Contains("عذراً، لم أتمكن من العثور على إجابة", await app.SendAsync(new ProcessAiChatQuery("مبيعات اليوم")));
    }
}
