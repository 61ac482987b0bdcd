using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ZalvoFen.Application.Features.Purchases;
using ZalvoFen.Application.Features.Sales;
using ZalvoFen.Application.Features.Suppliers;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Infrastructure.Services;
using Xunit;
using static ZalvoFen.Tests.ShopSetup;

namespace ZalvoFen.Tests;

public class BotReportTests
{
    [Fact]
    public async Task Bot_report_computes_todays_sales_and_purchases_from_saved_invoices()
    {
        using var app = await OpenShopAsync();
        // A cash purchase as the purchases screen sends it: 20 g of 21K for 2,000,000, average 100,000 a gram.
        var supplierId = await app.SendAsync(new CreateSupplierCommand("مورد الذهب", "0770", "بغداد"));
        var items = new List<PurchaseItemInput> { new("سبيكة (Ingot)", 21, 875m, 20m, 2_000_000m, 0m, "IQD", false, 1, 0m) };
        await app.SendAsync(new CreatePurchaseInvoiceCommand(supplierId, "مورد الذهب", "IQD", 100_000m, "", items,
            0m, 0m, 0m, 21, "Cash", new List<PurchaseExpenseInput>(), 0m, 0m));
        var ring = await AddPieceAsync(app, "R-1", 5m);
        var chain = await AddPieceAsync(app, "C-1", 3m);
        await app.SendAsync(new ProcessSaleCommand("INV-1001",
            new List<SaleItemRequest> { new(ring.Id, WeightSold: 5m), new(chain.Id, WeightSold: 3m) }, "زبون نقدي", "", "نقدي", AmountPaid: 1_058_000m));

        // Read back as the bot's sales and purchases reports read them: today's window, a day's
        // margin in UTC, then the local-day filter.
        var window = BotReportCalculator.ComputeReportWindow(0);
        bool InWindow(DateTime utc) => BotReportCalculator.ToLocalTimeUtc(utc) >= window.LocalStart
            && BotReportCalculator.ToLocalTimeUtc(utc) < window.LocalStart.AddDays(window.DayCount);
        using var scope = app.Services.CreateScope();
        var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
        var invoices = (await uow.Repository<Invoice>().Query().Include(x => x.SaleItems)
            .Where(x => x.InvoiceDate >= window.UtcStart.AddDays(-1) && x.InvoiceDate <= window.UtcEndExclusive.AddDays(1))
            .ToListAsync()).Where(i => InWindow(i.InvoiceDate)).ToList();
        var purchases = (await uow.Repository<PurchaseInvoice>().Query()
            .Where(x => x.InvoiceDate >= window.UtcStart.AddDays(-1) && x.InvoiceDate <= window.UtcEndExclusive.AddDays(1))
            .ToListAsync()).Where(p => InWindow(p.InvoiceDate)).ToList();

        Assert.Equal(1, BotReportCalculator.ComputeActiveInvoiceCount(invoices));
        Assert.Equal(1_058_000m, BotReportCalculator.ComputeNetSalesIQD(invoices, 1500m));
        Assert.Equal(40_000m, BotReportCalculator.ComputeProfitLaborIQD(invoices, 1500m));
        Assert.Equal(8m, BotReportCalculator.ComputeSoldWeight(invoices));
        Assert.Equal(2_000_000m, BotReportCalculator.ComputePurchaseAmountIQD(purchases, 1500m));
        Assert.Equal(20m, BotReportCalculator.ComputePurchaseWeight(purchases));
    }
}
