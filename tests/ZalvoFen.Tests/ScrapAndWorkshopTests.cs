/*
 * Exercises the scrap vault and the workshop cycle through the mediator on a shop opened with
 * Capital. It covers scrap bought for cash, scrap turned back into tray stock, and job orders that
 * send vault scrap to a workshop and are then either cancelled or received as pieces with waste.
 * It also covers a repair order that is taken in and later delivered. Assertions read back vault
 * balances per karat, account gold or IQD figures, workshop balances and the drawer after each
 * step. The repair test calls the accounting engine and unit of work directly in two DI scopes, in
 * the order the repair screen uses them, and every test ends with a balanced journal.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Application.Features.Inventory;
using ZalvoFen.Application.Features.Manufacturing;
using ZalvoFen.Application.Features.ScrapGold.Commands;
using ZalvoFen.Application.Features.ScrapVault;
using ZalvoFen.Application.Features.Workshops;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using Xunit;
using static ZalvoFen.Tests.ShopSetup;

namespace ZalvoFen.Tests;

public class ScrapAndWorkshopTests
{
    [Fact]
    public async Task Scrap_bought_for_cash_fills_the_vault_by_karat_and_a_price_above_the_market_is_refused()
    {
        using var app = await OpenShopAsync(Capital);

        // Two lots at different karats: 10 g of 21 K for 1,000,000 and 5 g of 18 K for 400,000,
        // 1,400,000 in all.
        await app.SendAsync(new PurchaseScrapGoldCommand(10m, 21, 875m, 1_000_000m, "زبون"));
        await app.SendAsync(new PurchaseScrapGoldCommand(5m, 18, 750m, 400_000m, "زبون آخر"));
        // The market price of 21 karat is 110,000 a gram; 2% above it is the limit.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            app.SendAsync(new PurchaseScrapGoldCommand(1m, 21, 875m, 113_000m, "زبون")));

        // The refused 113,000 purchase (over 110,000 × 1.02 = 112,200) adds nothing: the vault
        // shows only the two accepted lots, ordered by karat, and the history has two entries.
        var balances = await app.SendAsync(new GetScrapVaultBalancesQuery());
        Assert.Equal(new[] { (18, 5m), (21, 10m) }, balances.Select(b => (b.Karat, b.TotalWeight)));
        Assert.Equal(2, (await app.SendAsync(new GetScrapVaultHistoryQuery())).Count);
        // Account 1310 carries raw weight, 10 + 5 = 15 g, not the 12.5 g of pure gold.
        Assert.Equal(15m, (await AccountAsync(app, "1310")).Gold);
        Assert.Equal(Capital - 1_400_000m, await CashAsync(app));
        await AssertJournalBalancesAsync(app);
    }

    [Fact]
    public async Task Scrap_converted_into_a_tray_restocks_it_and_more_than_the_vault_holds_is_refused()
    {
        using var app = await OpenShopAsync(Capital);
        await BuyGoldAsync(app, 20m);
        var tray = await AddTrayAsync(app, "صينية مستعمل");
        await app.SendAsync(new PurchaseScrapGoldCommand(10m, 21, 875m, 1_000_000m, "زبون"));

        // Converting 6 g of 21 K scrap puts that weight on the tray given by its id; the tray ends
        // at 6 g and one piece.
        Assert.True(await app.SendAsync(new ConvertScrapToInventoryCommand("ذهب مستعمل", 21, 875m, 6m, "خاتم", 0m, null, tray.Id)));
        // Only 4 g is left, so asking for 5 g throws and changes nothing.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            app.SendAsync(new ConvertScrapToInventoryCommand("ذهب مستعمل", 21, 875m, 5m, "خاتم", 0m, null, tray.Id)));

        await using var db = app.NewContext();
        var restocked = await db.GoldItems.SingleAsync(i => i.Id == tray.Id);
        Assert.Equal((6m, 1), (restocked.NetWeight, restocked.PieceCount));
        Assert.Equal(4m, Assert.Single(await app.SendAsync(new GetScrapVaultBalancesQuery())).TotalWeight);
        // The vault and account 1310 both drop from 10 g to 4 g.
        Assert.Equal(4m, (await AccountAsync(app, "1310")).Gold);
        await AssertJournalBalancesAsync(app);
    }

    [Fact]
    public async Task A_job_order_sends_vault_scrap_to_a_workshop_and_cancelling_it_brings_the_gold_and_the_fees_back()
    {
        using var app = await OpenShopAsync(Capital);
        var workshop = await app.SendAsync(new CreateWorkshopCommand("ورشة النجف", "07809999999"));
        await app.SendAsync(new PurchaseScrapGoldCommand(20m, 21, 875m, 2_000_000m, "زبون"));

        // 25 g is more than the 20 g in the vault; xUnit's ThrowsAsync matches the exact type, so
        // this refusal is a plain Exception, not a subclass.
        await Assert.ThrowsAsync<Exception>(() => app.SendAsync(IssueOrder(workshop, 25m)));
        var order = await app.SendAsync(IssueOrder(workshop, 12m));

        // 12 g is now with the workshop and its 50,000 fees sit on its account under the Debt mode
        // IssueOrder uses; the vault keeps 8 g.
        Assert.Equal(12m, await app.SendAsync(new GetTotalGoldInWorkshopsQuery()));
        Assert.Equal(50_000m, Assert.Single(await app.SendAsync(new GetWorkshopsQuery())).AccountBalance);
        Assert.Equal(8m, Assert.Single(await app.SendAsync(new GetScrapVaultBalancesQuery())).TotalWeight);

        Assert.True(await app.SendAsync(new CancelJobOrderCommand(order)));

        // Cancelling undoes each part: no active order, nothing with the workshop, no fee owed,
        // the full 20 g back in the vault and account 1320 at zero.
        Assert.Empty(await app.SendAsync(new GetActiveJobOrdersQuery()));
        var shop = Assert.Single(await app.SendAsync(new GetWorkshopsQuery()));
        Assert.Equal((0m, 0m), (shop.TotalGoldWithWorkshop, shop.AccountBalance));
        Assert.Equal(20m, Assert.Single(await app.SendAsync(new GetScrapVaultBalancesQuery())).TotalWeight);
        Assert.Equal(0m, (await AccountAsync(app, "1320")).Gold);
        await AssertJournalBalancesAsync(app);
    }

    [Fact]
    public async Task Pieces_received_with_labour_and_waste_close_the_order_and_the_workshop_is_paid()
    {
        using var app = await OpenShopAsync(Capital);
        var workshop = await app.SendAsync(new CreateWorkshopCommand("ورشة النجف", "07809999999"));
        await app.SendAsync(new PurchaseScrapGoldCommand(20m, 21, 875m, 2_000_000m, "زبون"));
        var order = await app.SendAsync(IssueOrder(workshop, 10m));
        // Two pieces and 0.5 g of waste, as FinalizeOrder sends the receipt cart.
        var pieces = new List<ManufacturingReceiptItemDto>
        {
            new("محبس", "محبس", 4m, 21, 875m, 20_000m, 4m, null, 1),
            new("سوار", "سوار", 5.5m, 21, 875m, 40_000m, 5.5m, null, 1),
        };

        // One piece plus waste, 4 + 0.5 = 4.5 of the 10 g issued, is refused with a plain
        // Exception; both pieces make 4 + 5.5 + 0.5 = 10 g and are accepted.
        await Assert.ThrowsAsync<Exception>(() => app.SendAsync(new ReceiveJobOrderCommand(order, pieces.Take(1).ToList(), 0.5m)));
        await app.SendAsync(new ReceiveJobOrderCommand(order, pieces, 0.5m));

        Assert.Empty(await app.SendAsync(new GetActiveJobOrdersQuery()));
        var shop = Assert.Single(await app.SendAsync(new GetWorkshopsQuery()));
        // The order closes with no gold left at the workshop and 0.5 g recorded as its waste.
        Assert.Equal((0m, 0.5m), (shop.TotalGoldWithWorkshop, shop.TotalWaste));
        Assert.Equal(new[] { 4m, 5.5m }, (await app.SendAsync(new GetFilteredInventoryQuery())).Select(i => i.NetWeight).Order());
        // After the receipt, account 1320 gold and account 5500 IQD both end at zero.
        Assert.Equal((0m, 0m), ((await AccountAsync(app, "1320")).Gold, (await AccountAsync(app, "5500")).IQD));

        // The estimated 50,000 owed; WorkshopsViewModel pays in cash.
        Assert.True(await app.SendAsync(new PayWorkshopDebtCommand(workshop, 50_000m, "Cash")));
        Assert.Equal(0m, Assert.Single(await app.SendAsync(new GetWorkshopsQuery())).AccountBalance);
        // Cash out: 2,000,000 for the scrap and 50,000 to the workshop.
        Assert.Equal(Capital - 2_050_000m, await CashAsync(app));
        await AssertJournalBalancesAsync(app);
    }

    [Fact]
    public async Task A_repair_taken_in_and_delivered_collects_its_cost_and_releases_the_customers_gold()
    {
        using var app = await OpenShopAsync(Capital);
        Guid id;
        // JewelryRepairViewModel.CreateOrder: the deposit and the custody go through the engine, then the order is saved.
        using (var scope = app.Services.CreateScope())
        {
            // The engine calls use order.OrderNumber before the order is saved; the order holds 6
            // g of 21 K, an expected cost of 50,000 and 20,000 paid at intake.
            var (uow, engine) = (scope.ServiceProvider.GetRequiredService<IUnitOfWork>(), scope.ServiceProvider.GetRequiredService<IAccountingEngine>());
            var order = new JewelryRepairOrder("زبون", "07701234567", "محبس", "لحام", 6m, 21, 50_000m, 20_000m, DateTime.Now.AddDays(2));
            await engine.RecordRepairRevenueAsync(order.OrderNumber, order.CustomerName, order.AmountPaid, CancellationToken.None);
            await engine.RecordRepairAssetCustodyAsync(order.OrderNumber, order.CustomerName, order.Weight, order.Karat, CancellationToken.None);
            await uow.Repository<JewelryRepairOrder>().AddAsync(order);
            await uow.SaveChangesAsync();
            id = order.Id;
        }
        // After intake the order's 6 g shows on account 9100.
        Assert.Equal(6m, (await AccountAsync(app, "9100")).Gold);

        // MarkAsDelivered on the order picked from the list (LoadOrders reads them all).
        using (var scope = app.Services.CreateScope())
        {
            var (uow, engine) = (scope.ServiceProvider.GetRequiredService<IUnitOfWork>(), scope.ServiceProvider.GetRequiredService<IAccountingEngine>());
            // Every order is loaded and this one picked, as the list screen does.
            var order = (await uow.Repository<JewelryRepairOrder>().GetAllAsync()).Single(o => o.Id == id);
            // 50,000 expected less 20,000 paid: 30,000 is collected at delivery, posted as revenue
            // and registered on the order.
            var remaining = order.ExpectedCost - order.AmountPaid;
            await engine.RecordRepairRevenueAsync(order.OrderNumber, order.CustomerName, remaining, CancellationToken.None);
            order.RegisterPayment(remaining);
            // Releasing with the same weight and karat takes account 9100 back to zero.
            await engine.ReleaseRepairAssetCustodyAsync(order.OrderNumber, order.CustomerName, order.Weight, order.Karat, CancellationToken.None);
            order.UpdateStatus("Delivered");
            uow.Repository<JewelryRepairOrder>().Update(order);
            await uow.SaveChangesAsync();
        }

        await using var db = app.NewContext();
        var delivered = await db.JewelryRepairOrders.SingleAsync();
        Assert.Equal(("Delivered", 50_000m), (delivered.Status, delivered.AmountPaid));
        Assert.Equal(0m, (await AccountAsync(app, "9100")).Gold);
        // Account 4301 holds 20,000 + 30,000 as a credit, shown as -50,000; the drawer gains the
        // same 50,000.
        Assert.Equal(-50_000m, (await AccountAsync(app, "4301")).IQD);
        Assert.Equal(Capital + 50_000m, await CashAsync(app));
        await AssertJournalBalancesAsync(app);
    }

    /// <summary>As ManufacturingCommandCenterViewModel.SendToWorkshop sends it: vault scrap, 50,000 IQD fees on the workshop's account.</summary>
    private static IssueJobOrderCommand IssueOrder(Guid workshop, decimal grams) =>
        new(workshop, grams, 21, 875m, 50_000m, "Debt", null, grams, 0m, 0m, string.Empty);
}
