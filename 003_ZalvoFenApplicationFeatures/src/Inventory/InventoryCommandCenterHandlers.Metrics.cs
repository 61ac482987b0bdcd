using Microsoft.EntityFrameworkCore;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Application.Features.Inventory;

public partial class InventoryCommandCenterHandlers
{
    /// <summary>
    /// Covers the pieces in stock (vault or showroom). The karat weights and the 24K equivalent
    /// use net weight, a tray counts its pieces, TotalAvailableIQD is the purchase cost of the
    /// stock and TotalScrapGoldWeight is the scrap vault balance.
    /// </summary>
    public async Task<InventoryDashboardMetricsDto> Handle(GetInventoryDashboardMetricsQuery request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.Cashier);
        var items = await _unitOfWork.Repository<GoldItem>().Query().AsNoTracking()
            .Where(x => x.LocationStatus == LocationStatus.InVault || x.LocationStatus == LocationStatus.InShowroom)
            .ToListAsync(cancellationToken);

        // The scrap balance is the sum of every scrap vault movement, added up in memory.
        var scrapWeights = await _unitOfWork.Repository<ScrapVaultTransaction>().Query().AsNoTracking()
            .Select(x => x.Weight)
            .ToListAsync(cancellationToken);

        return new InventoryDashboardMetricsDto(
            TotalGrossWeight: items.Sum(x => x.GrossWeight),
            Total24kEquivalentWeight: items.Sum(x => GoldHelper.To24kEquivalent(x.NetWeight, GoldHelper.ResolvePurity(x.Karat, x.Purity))),
            TotalItemCount: items.Sum(x => x.IsBulkItem ? x.PieceCount : 1),
            Weight18K: items.Where(x => x.Karat == 18).Sum(x => x.NetWeight),
            Weight21K: items.Where(x => x.Karat == 21).Sum(x => x.NetWeight),
            Weight22K: items.Where(x => x.Karat == 22).Sum(x => x.NetWeight),
            Weight24K: items.Where(x => x.Karat == 24).Sum(x => x.NetWeight),
            TotalAvailableIQD: items.Sum(x => x.PurchasePrice),
            TotalScrapGoldWeight: scrapWeights.Sum());
    }
}
