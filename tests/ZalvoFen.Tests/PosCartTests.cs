using MediatR;
using Microsoft.Extensions.DependencyInjection;
using ZalvoFen.Application.Features.Inventory;
using ZalvoFen.Application.Features.Sales;
using ZalvoFen.Domain.Enums;
using Xunit;
using static ZalvoFen.Tests.ShopSetup;

namespace ZalvoFen.Tests;

public class PosCartTests
{
    [Fact]
    public async Task A_piece_held_in_the_cart_is_sold_under_the_till_session_and_refused_to_another()
    {
        using var app = await OpenShopAsync();
        await BuyGoldAsync(app, 20m);
        var ring = await AddPieceAsync(app, "R-1", 5m, laborPerGram: 10_000m);
        var chain = await AddPieceAsync(app, "C-1", 3m, laborPerGram: 10_000m);
        var till = Guid.NewGuid();

        // PosViewModel.ScanBarcodeAsync: the cart holds the piece under the register session.
        Assert.True(await app.SendAsync(new ReserveItemCommand(till, ring.Id, 1, 5m)));
        Assert.Equal(LocationStatus.Reserved, (await ItemAsync(app, ring.Barcode)).LocationStatus);
        // PosViewModel.RemoveItemAsync puts it back in the vault, and a second scan holds it again.
        Assert.True(await app.SendAsync(new ReleaseItemCommand(till, ring.Id)));
        Assert.Equal(LocationStatus.InVault, (await ItemAsync(app, ring.Barcode)).LocationStatus);
        Assert.True(await app.SendAsync(new ReserveItemCommand(till, ring.Id, 1, 5m)));
        // The chain is scanned and taken off the cart again: back in the vault, it stays for sale.
        Assert.True(await app.SendAsync(new ReserveItemCommand(till, chain.Id, 1, 3m)));
        Assert.True(await app.SendAsync(new ReleaseItemCommand(till, chain.Id)));

        // 5 g at 110,000 (21K) plus 10,000 labour a gram, and 15% VAT; a cash sale is paid in full.
        await RefusedAsync<InvalidOperationException>(() => app.SendAsync(
            new ProcessSaleCommand("INV-1", [new SaleItemRequest(ring.Id, WeightSold: 5m)], "", "", "نقدي", AmountPaid: 690_000m, SessionId: Guid.NewGuid())), "غير صالحة للبيع");

        // PosViewModel.CheckoutAsync: the till's own sale takes the held ring and the chain from the vault
        // (3 g the same way: 414,000).
        Assert.NotEqual(Guid.Empty, await app.SendAsync(new ProcessSaleCommand("INV-2",
            [new SaleItemRequest(ring.Id, WeightSold: 5m), new SaleItemRequest(chain.Id, WeightSold: 3m)], "", "", "نقدي", AmountPaid: 1_104_000m, SessionId: till)));
        var sold = await ItemAsync(app, ring.Barcode);
        Assert.Equal((LocationStatus.Sold, (Guid?)null), (sold.LocationStatus, sold.ReservedBySessionId));
        Assert.Equal(LocationStatus.Sold, (await ItemAsync(app, chain.Barcode)).LocationStatus);

        // PosViewModel.ReleaseReservationsAsync sends its releases through the screen's one scope: a
        // piece that is gone answers false, and the next release on that scope still runs.
        using var screen = app.Services.CreateScope();
        var mediator = screen.ServiceProvider.GetRequiredService<IMediator>();
        Assert.False(await mediator.Send(new ReleaseItemCommand(till, Guid.NewGuid())));
        Assert.True(await mediator.Send(new ReleaseItemCommand(till, ring.Id)));
    }
}
