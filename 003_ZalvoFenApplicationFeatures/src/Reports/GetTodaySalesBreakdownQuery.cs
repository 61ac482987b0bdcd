using ZalvoFen.Application.Common;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Reports;

/// <summary>
/// Today's sales split by component — gold value, labour, store discount,
/// and the combined "Other Income + VAT" line from the Sales Summary.
/// Non-returned lines only, matching <see cref="GetTodaySalesSummaryQuery"/>.
///
/// Also carries the current 21K / 24K price per gram and the profit
/// expressed as grams at each of those prices.
/// </summary>
public record GetTodaySalesBreakdownQuery : IRequest<TodaySalesBreakdownDto>;

public class TodaySalesBreakdownHandler
    : IRequestHandler<GetTodaySalesBreakdownQuery, TodaySalesBreakdownDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IGoldPriceService _goldPriceService;
    private readonly IAuthorizationService _auth;

    public TodaySalesBreakdownHandler(
        IUnitOfWork unitOfWork,
        IGoldPriceService goldPriceService,
        IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _goldPriceService = goldPriceService;
        _auth = auth;
    }

    public async Task<TodaySalesBreakdownDto> Handle(
        GetTodaySalesBreakdownQuery request, CancellationToken ct)
    {
        // Checked before any data is read, so an unauthorised caller triggers no queries.
        _auth.RequireRole(UserRole.Cashier);

        // Half-open range: an invoice stamped exactly at tomorrow's start belongs to the next day.
        var (today, tomorrow) = BusinessClock.DayRangeUtc(BusinessClock.Today);

        var invoices = await _unitOfWork.Repository<Invoice>()
            .Query()
            .AsNoTracking()
            .Include(x => x.SaleItems)
            .Where(x => !x.IsDeleted
                     && x.InvoiceDate >= today
                     && x.InvoiceDate < tomorrow)
            .ToListAsync(ct);

        decimal gold = 0, labor = 0, discount = 0, other = 0, rounding = 0;
        int count = 0;

        foreach (var inv in invoices)
        {
            // Deleted lines are dropped entirely; returned lines stay in all only so the count
            // comparison below can detect a partial return.
            var all = inv.SaleItems.Where(i => !i.IsDeleted).ToList();
            var items = all.Where(i => !i.IsReturned).ToList();
            // An invoice whose lines are all returned adds nothing, not even its discount, and is
            // not counted.
            if (items.Count == 0) continue;
            count++;

            var invGold = items.Sum(i => i.GoldValue);
            var invLabour = items.Sum(i => i.LaborCost + i.ProfitMargin);
            gold += invGold;
            labor += invLabour;
            // The whole invoice discount is taken even when some lines were returned.
            discount += inv.DiscountAmount;

            // "Other" is stone + VAT. With nothing returned it takes the
            // invoice-level VAT and the rounding residual; with some lines
            // returned only the surviving lines' stone and VAT count.
            if (items.Count == all.Count)
            {
                var invOther = items.Sum(i => i.StoneCost) + inv.TotalVAT;
                other += invOther;

                // Sub-unit: components sum to TotalItemPrice, but GrandTotal is
                // rounded to whole dinar. Without this the pie (4 slices + VAT)
                // wouldn't reconcile to KPI Total Income by a few IQD.
                var invGrandTotal = invGold + invLabour - inv.DiscountAmount + invOther;
                rounding += inv.GrandTotal - invGrandTotal;
            }
            else
            {
                // No rounding residual here, since the invoice totals still include the returned
                // lines; per-line VAT is used instead of TotalVAT.
                other += items.Sum(i => i.StoneCost + i.VATAmount);
            }
        }

        // Gold value and stone plus VAT pass through, so only labour less discount plus rounding
        // counts as profit.
        decimal profit = labor - discount + rounding;

        var price21 = await PriceAsync(21, ct);
        var price24 = await PriceAsync(24, ct);

        // gold + profit + other equals the summed GrandTotal of fully unreturned invoices; e.g.
        // gold 1,000, labour 200, discount 50, other 30, rounding 2 gives 1,182.
        return new TodaySalesBreakdownDto(
            InvoiceCount: count,
            Total: gold + profit + other,
            GoldValue: gold,
            Labor: labor,
            Discount: discount,
            Rounding: rounding,
            Profit: profit,
            Other: other,
            Price21: price21,
            Price24: price24,
            ProfitGrams21: Grams(profit, price21),
            ProfitGrams24: Grams(profit, price24));
    }

    private async Task<decimal> PriceAsync(int karat, CancellationToken ct)
    {
        var live = await _goldPriceService.GetCurrentPricePerGramAsync(karat);
        // A zero or negative live price counts as unavailable.
        if (live > 0) return live;

        // Fall back to the manual price from the app configuration.
        var config = await _unitOfWork.Repository<AppConfiguration>()
            .Query()
            .AsNoTracking()
            .FirstOrDefaultAsync(ct);

        // With no configuration row this yields 0, which Grams turns into 0 grams; any karat other
        // than 24 uses ManualGoldPrice.
        return config is null ? 0
             : karat == 24 ? config.ManualGoldPrice24K
             : config.ManualGoldPrice;
    }

    /// <summary>
    /// A zero price gives 0 instead of a division error; e.g. profit 150,000 at 100,000 per gram
    /// gives 1.500 grams.
    /// </summary>
    private static decimal Grams(decimal amount, decimal pricePerGram) =>
        pricePerGram > 0
            ? Math.Round(amount / pricePerGram, 3, MidpointRounding.AwayFromZero)
            : 0;
}
