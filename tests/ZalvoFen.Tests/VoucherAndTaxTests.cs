/*
 * Tests receipt and payment vouchers and the zakat and tax reports, each on a shop opened without
 * capital. A voucher moves the cashier drawer (1101) against the chosen account, and the net
 * debits of both are then read from the journal. The refusals checked are: paying more than the
 * drawer holds, using a system account, and posting after the day is closed. The last test
 * declares stock, adds a partner and takes in fees, then checks the assessments, a report window
 * that excludes the postings, and the audit log.
 */
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Application.Features.Accounting.Commands;
using ZalvoFen.Application.Features.Inventory;
using ZalvoFen.Application.Features.Partners;
using ZalvoFen.Application.Features.Reports;
using ZalvoFen.Application.Features.SystemAdmin;
using Xunit;
using static ZalvoFen.Tests.ShopSetup;

namespace ZalvoFen.Tests;

public class VoucherAndTaxTests
{
    [Fact]
    public async Task Receipt_and_payment_vouchers_move_the_cashier_drawer_against_the_chosen_account()
    {
        using var app = await OpenShopAsync();

        var accounts = await app.SendAsync(new GetVoucherAccountsQuery());
        // The drawer is offered as a voucher account in the "Cash" category.
        Assert.Contains(accounts, a => a.AccountCode == AccountCodes.CashierDrawer && a.Category == "Cash");

        // true marks a receipt; the 500,000 goes into the drawer against 4300.
        Assert.True(await app.SendAsync(new ProcessVoucherCommand(true, "4300", 500_000m, "IQD", "أجور تصليح")));
        Assert.True(await app.SendAsync(new ProcessVoucherCommand(false, "5200", 200_000m, "IQD", "إيجار")));

        // The drawer holds 500,000 − 200,000 = 300,000; 4300 is credited 500,000 and 5200 is
        // debited 200,000.
        Assert.Equal(300_000m, (await AccountAsync(app, "1101")).IQD);
        Assert.Equal(-500_000m, (await AccountAsync(app, "4300")).IQD);
        Assert.Equal(200_000m, (await AccountAsync(app, "5200")).IQD);
    }

    [Fact]
    public async Task Vouchers_are_refused_past_the_drawer_balance_against_a_system_account_and_on_a_closed_day()
    {
        using var app = await OpenShopAsync();
        Assert.True(await app.SendAsync(new ProcessVoucherCommand(true, "4300", 100_000m, "IQD", "قبض")));

        // The drawer holds 100,000, so a payment just one above it is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            app.SendAsync(new ProcessVoucherCommand(false, "5200", 100_001m, "IQD", "صرف")));
        // Account 1100 is refused as the voucher's counterpart account.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            app.SendAsync(new ProcessVoucherCommand(true, "1100", 1_000m, "IQD", "تحويل")));

        // The day is closed with 100,000 counted, matching the drawer.
        Assert.True((await app.SendAsync(new CloseDailySessionCommand(100_000m, null, []))).Success);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            app.SendAsync(new ProcessVoucherCommand(true, "4300", 1_000m, "IQD", "بعد الإغلاق")));
        // None of the three refused vouchers moved the drawer.
        Assert.Equal(100_000m, (await AccountAsync(app, "1101")).IQD);
    }

    [Fact]
    public async Task Zakat_and_tax_are_assessed_on_the_stock_and_cash_posted_and_the_audit_log_lists_the_declaration()
    {
        using var app = await OpenShopAsync();

        // 100 g of 24K declared into stock, 10,000,000 of partner capital into the cash box,
        // 300,000 of labour fees and 45,000 of VAT received.
        Assert.True(await app.SendAsync(new RecordInventoryDeclarationCommand("سبيكة", "سبائك", 24, 100m, 1, "جرد افتتاحي")));
        // The partner's 10,000,000 of capital is the cash that the zakat query counts.
        await app.SendAsync(new CreatePartnerCommand("علي", "07700000001", 100m, 10_000_000m));
        Assert.True(await app.SendAsync(new ProcessVoucherCommand(true, "4200", 300_000m, "IQD", "أجور صياغة")));
        Assert.True(await app.SendAsync(new ProcessVoucherCommand(true, "2200", 45_000m, "IQD", "ضريبة")));

        // The zakat query is given 100,000 as the price of a gram of 24K.
        var zakat = await app.SendAsync(new GetZakatAssessmentQuery(100_000m));
        Assert.Equal((100m, 10_000_000m, true), (zakat.Total24kEquivalentWeight, zakat.TotalVaultCash, zakat.IsNisabReached));
        // (100 × 100,000 + 10,000,000) × 0.025 = 20,000,000 × 0.025 = 500,000.
        Assert.Equal((100m * 100_000m + 10_000_000m) * 0.025m, zakat.EstimatedZakatAmount);

        var tax = await app.SendAsync(new GetTaxAssessmentQuery(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1)));
        // The labour fees credited to 4200 and the VAT credited to 2200 come back unchanged.
        Assert.Equal((300_000m, 45_000m), (tax.TotalTaxableLabor, tax.CalculatedVAT));
        var report = await app.SendAsync(new GetTaxAndZakatReportQuery(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1)));
        Assert.Equal((100m, 0m), (report.TotalAvailableGoldGrams, report.TotalSalesAmount));
        // A window that ends yesterday excludes today's postings, so both totals are 0.
        var lastYear = await app.SendAsync(new GetTaxAssessmentQuery(DateTime.UtcNow.AddYears(-1), DateTime.UtcNow.AddDays(-1)));
        Assert.Equal((0m, 0m), (lastYear.TotalTaxableLabor, lastYear.CalculatedVAT));

        // Only the inventory declaration wrote an audit entry, recorded under the signed-in
        // administrator.
        var log = Assert.Single(await app.SendAsync(new GetAuditLogsQuery()));
        Assert.Equal(("GoldItem", "Inventory Declaration", "admin"), (log.TableName, log.ActionType, log.UserId));
        Assert.Contains("سبيكة", log.NewValues);
    }
}
