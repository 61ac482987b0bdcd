/*
 * Resolves requested barcodes into the data needed to dismantle gold items, alongside DTOs for
 * printable inventory and a sticker layout. The handler queries gold items matching the barcodes
 * that sit in the vault or showroom. It then maps each one to a DismantleItemDto, substituting
 * gross weight when no net weight is recorded.
 */
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Inventory;

public record GoldItemDto(
    string Barcode,
    decimal Weight,
    int Karat,
    string Status,
    string Type = "Gold",
    string ProductName = "",
    decimal GrossWeight = 0,
    decimal LaborCost = 0);

public record StickerLayout(
    double WidthMm,
    double HeightMm,
    double FontSize,
    double BarcodeHeightPercent,
    bool ShowLabor,
    double GapMm = 3,
    double LeftMarginMm = 2,
    double BarcodeWidthMm = 22)
{
    /// <summary>
    /// Default sticker is 75×13 mm with font size 7, a barcode at 55% of the height, and labor
    /// shown; the gap, margin and barcode width keep 3, 2 and 22 mm.
    /// </summary>
    public static StickerLayout Default { get; } = new(75, 13, 7, 55, ShowLabor: true);
}

public record GetPrintableInventoryQuery() : IRequest<List<GoldItemDto>>;

public record DismantleItemDto(
    string Barcode,
    string ProductName,
    int Karat,
    decimal Purity,
    decimal NetWeight,
    decimal LaborCost,
    decimal StoneCost);

public record GetItemsByBarcodesQuery(List<string> Barcodes) : IRequest<List<DismantleItemDto>>;

public class GetItemsByBarcodesQueryHandler : IRequestHandler<GetItemsByBarcodesQuery, List<DismantleItemDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public GetItemsByBarcodesQueryHandler(IUnitOfWork unitOfWork, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<List<DismantleItemDto>> Handle(GetItemsByBarcodesQuery request, CancellationToken cancellationToken)
    {
        // Barcodes with no match, or whose items are elsewhere, are dropped, so the result can be
        // shorter than the request. Duplicate barcodes yield one row each, and no order is
        // applied.
        var items = await _unitOfWork.Repository<GoldItem>().Query()
            .Where(i => request.Barcodes.Contains(i.Barcode)
                && (i.LocationStatus == LocationStatus.InVault || i.LocationStatus == LocationStatus.InShowroom))
            .ToListAsync(cancellationToken);

        return items.Select(i =>
        {
            // For example, net 0 and gross 5.2 gives 5.2, while net -1 is kept and clamped to 0
            // below.
            var netWeight = i.NetWeight;
            if (netWeight == 0)
            {
                // Falls back to the gross weight; the stone cost is money, not a weight.
                netWeight = i.GrossWeight;
            }
            // Net weight is clamped so it is never negative.
            return new DismantleItemDto(
                i.Barcode,
                i.ProductName,
                i.Karat,
                i.Purity,
                Math.Max(0, netWeight),
                i.LaborCost,
                i.StoneCost);
        }).ToList();
    }
}
