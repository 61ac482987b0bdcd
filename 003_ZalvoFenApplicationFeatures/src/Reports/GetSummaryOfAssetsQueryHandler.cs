using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Reports;

public class GetSummaryOfAssetsQueryHandler : IRequestHandler<GetSummaryOfAssetsQuery, SummaryOfAssetsDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public GetSummaryOfAssetsQueryHandler(IUnitOfWork unitOfWork, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<SummaryOfAssetsDto> Handle(GetSummaryOfAssetsQuery request, CancellationToken cancellationToken)
    {
        var dto = new SummaryOfAssetsDto();

        // Every scrap transaction is read, because the balance comes from summing them in memory
        // rather than from a stored total.
        var scrapTxns = await _unitOfWork.Repository<ScrapVaultTransaction>().Query()
            .AsNoTracking()
            .ToListAsync(cancellationToken);

        await FillGoldLocationsAsync(dto, scrapTxns, cancellationToken);

        return dto;
    }

    // حساب مكافئ 21 قيراط من وزن بأي عيار
    private static decimal To21K(decimal weight, int karat, decimal purity)
    {
        var purityVal = GoldHelper.ResolvePurity(karat, purity);
        var gold24k = GoldHelper.To24kEquivalent(weight, purityVal);
        // 21K gold is 875 parts per thousand, so the 24K equivalent is scaled by 1000/875. For
        // example, 8.75 g of 24K equivalent gives 10 g of 21K.
        return gold24k * 1000m / 875m;
    }

    private async Task FillGoldLocationsAsync(SummaryOfAssetsDto dto, List<ScrapVaultTransaction> scrapTxns, CancellationToken ct)
    {
        // ── 1) جرد المخازن ────
        var goldItems = await _unitOfWork.Repository<GoldItem>().Query()
            .AsNoTracking()
            .Where(x => x.LocationStatus == LocationStatus.InShowroom 
                     || x.LocationStatus == LocationStatus.InVault 
                     || (x.LocationStatus == LocationStatus.Scrap && x.IsBulkItem))
            .Where(x => x.NetWeight > 0)
            .ToListAsync(ct);

        var activeItems = goldItems.Where(x => x.LocationStatus != LocationStatus.Scrap).ToList();
        // Bulk items still in Scrap count as scrap trays under ScrapTotal, not as store stock. The
        // query only admits Scrap items that are bulk, so this list never holds single Scrap pieces.
        var casting     = goldItems.Where(x => x.LocationStatus == LocationStatus.Scrap).ToList();

        dto.StoreNew = new GoldLocationDto
        {
            Weight    = activeItems.Sum(x => x.NetWeight),
            Gold21K   = activeItems.Sum(x => To21K(x.NetWeight, x.Karat, x.Purity)),
            Pieces    = activeItems.Sum(GetPieceCount)
        };

        dto.DrillDown["StoreNew"] = activeItems.Select(x => new DrillDownDetailDto
        {
            Description = $"{x.ProductName} ({x.ItemType}) - عيار {x.Karat} - {x.NetWeight:N3} غ",
            AmountGold24K = GoldHelper.To24kEquivalent(x.NetWeight, GoldHelper.ResolvePurity(x.Karat, x.Purity)),
            Reference = x.Barcode
        }).ToList();

        // ── 3) جرد الذهب الجديد — البضاعة غير المصنعة ───────────────
        var newGoldRaw = await _unitOfWork.Repository<PurchaseInvoice>().Query()
            .AsNoTracking()
            .Include(x => x.Items)
            .Where(x => x.Items.Any(i =>
                !i.IsConverted &&
                i.RemainingWeight > 0))
            .ToListAsync(ct);

        // Include loads every item of a matching invoice, including converted and empty ones. The
        // filter is applied again per item, and deleted items are dropped here, so only open,
        // unconverted remaining weight is counted.
        var newGoldItems = newGoldRaw
            .SelectMany(inv => inv.Items
                .Where(i => !i.IsDeleted && !i.IsConverted && i.RemainingWeight > 0)
                .Select(i => new { inv, i }))
            .ToList();

        dto.BoxNew = new GoldLocationDto
        {
            Weight  = newGoldItems.Sum(r => r.i.RemainingWeight),
            Gold21K = newGoldItems.Sum(r => To21K(r.i.RemainingWeight, r.i.Karat, r.i.Purity))
        };

        // Lines are listed from the oldest invoice first.
        dto.DrillDown["BoxNew"] = newGoldItems
            .OrderBy(r => r.inv.InvoiceDate)
            .Select(r => new DrillDownDetailDto
            {
                Description = $"{r.inv.SupplierName} - {r.i.ItemType} - عيار {r.i.Karat} - {r.i.RemainingWeight:N3} غ",
                AmountGold24K = GoldHelper.To24kEquivalent(r.i.RemainingWeight, GoldHelper.ResolvePurity(r.i.Karat, r.i.Purity)),
                Reference = r.inv.InvoiceNumber
            }).ToList();

        // ── 4) إجمالي الذهب المكسر (الميزان — كما هو من قواعد البيانات) ──
        var scrapByGrade = scrapTxns
            .GroupBy(x => new { x.Karat, x.Purity })
            .Select(g => new
            {
                g.Key.Karat,
                g.Key.Purity,
                Weight = g.Sum(x => x.Weight)
            })
            .Where(x => x.Weight != 0)
            .ToList();

        // Scrap weight is the net of the vault transactions plus the Scrap bulk trays, so both
        // weight and 21K combine the two sources.
        dto.ScrapTotal = new GoldLocationDto
        {
            Weight  = scrapByGrade.Sum(x => x.Weight) + casting.Sum(x => x.NetWeight),
            Gold21K = scrapByGrade.Sum(x => To21K(x.Weight, x.Karat, x.Purity))
                    + casting.Sum(x => To21K(x.NetWeight, x.Karat, x.Purity))
        };

        // Scrap grade lines carry no reference because they are totals; only tray lines point to a
        // barcode.
        dto.DrillDown["ScrapTotal"] = scrapByGrade
            .OrderByDescending(x => x.Karat)
            .Select(x => new DrillDownDetailDto
            {
                Description = $"ذهب كسر عيار {x.Karat} - {x.Weight:N3} غ",
                AmountGold24K = GoldHelper.To24kEquivalent(x.Weight, GoldHelper.ResolvePurity(x.Karat, x.Purity))
            })
            .Concat(casting.Select(x => new DrillDownDetailDto
            {
                Description = $"صينية كسر: {x.ProductName} - عيار {x.Karat} - {x.NetWeight:N3} غ",
                AmountGold24K = GoldHelper.To24kEquivalent(x.NetWeight, GoldHelper.ResolvePurity(x.Karat, x.Purity)),
                Reference = x.Barcode
            }))
            .ToList();
    }

    private static decimal FirstPositive(decimal? live, decimal? stored, decimal fallback)
    {
        if (live > 0)
            return live.Value;
        if (stored > 0)
            return stored.Value;
        return fallback;
    }

    /// <summary>
    /// A non-bulk item always counts as one piece. A bulk item reports its stored count.
    /// </summary>
    private static int GetPieceCount(GoldItem x)
    {
        return x.IsBulkItem ? x.PieceCount : 1;
    }
}
