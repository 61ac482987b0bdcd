/*
 * Builds a dashboard snapshot of the cash balance in dinars, today's sales and expenses, the count
 * of stocked items, today's gold movement, scrap taken from customers and a seven-day sales chart.
 * Handle runs each figure as its own read-only query through the unit of work and assembles the
 * record at the end. The private helpers take a half-open [from, to) window, which Handle fills
 * with today and tomorrow. Gold is summed either as pure weight (purity per thousand divided by
 * 1000) or as a 21-carat equivalent through To21K. Journal lines are matched by invoice number or
 * by the reference ReversalReference derives from it.
 */
using ZalvoFen.Application.Common;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Application.Features.Inventory;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Reports;

/// <summary>
/// Every query here uses AsNoTracking, and the handler only reads and returns figures.
/// </summary>
public class DashboardHandler : IRequestHandler<GetDashboardQuery, DashboardDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public DashboardHandler(IUnitOfWork unitOfWork, IAuthorizationService auth)
    { _unitOfWork = unitOfWork; _auth = auth; }

    /// <summary>
    /// Each figure is awaited in turn as a separate round trip, and the day window comes from the
    /// server's local date via DateTime.Today.
    /// </summary>
    public async Task<DashboardDto> Handle(GetDashboardQuery request, CancellationToken ct)
    {
        // Cash accounts are the main cash box and the cashier drawer with their sub-accounts.
        var cashAccCodes = new[] { AccountCodes.Cash, AccountCodes.CashierDrawer };
        // Only id and code are loaded, and the prefix match runs in memory, so any account whose
        // code starts with either cash code counts, sub-accounts included.
        var cashAccounts = (await _unitOfWork.Repository<ChartOfAccount>().Query().AsNoTracking()
                .Select(a => new { a.Id, a.AccountCode })
                .ToListAsync(ct))
            .Where(a => cashAccCodes.Any(c => a.AccountCode.StartsWith(c)))
            .Select(a => a.Id)
            .ToList();

        // The rates are the ones kept in the settings; 1500 and 1600 apply only when no
        // configuration row exists.
        var config = await _unitOfWork.Repository<AppConfiguration>().Query().AsNoTracking().FirstOrDefaultAsync(ct);
        // The rates are multipliers to dinars and feed only the cash balance below.
        var usdRate = config?.UsdToIqdRate ?? 1500m;
        var eurRate = config?.EurToIqdRate ?? 1600m;

        var today         = DateTime.Today;
        var tomorrow      = today.AddDays(1);
        var firstChartDay = today.AddDays(-6);

        var businessToday = BusinessClock.Today;

        // ـــ الأرصدة النقدية ـــ
        var cashLines = await _unitOfWork.Repository<JournalEntry>().Query().AsNoTracking()
            .SelectMany(x => x.Lines)
            .Where(l => cashAccounts.Contains(l.AccountId))
            .ToListAsync(ct);

        // The balance is debit minus credit per currency, converted to dinars. For example, a line
        // with DebitIQD 100000 and DebitUSD 10 at rate 1500 adds 100000 + 15000 = 115000.
        var cashIqd = cashLines
            .Sum(l => l.DebitIQD - l.CreditIQD + (l.DebitUSD - l.CreditUSD) * usdRate + (l.DebitEUR - l.CreditEUR) * eurRate);

        var goldBoughtToday = await GoldBoughtAsync(today, tomorrow, ct);

        var goldOutToday = await GoldOutOfStoreAsync(today, tomorrow, ct);

        var scrapBoughtToday = await ScrapBoughtFromCustomersAsync(today, tomorrow, ct);

        // Stock is what sits in the vault or the showroom.
        var itemsInStore = await _unitOfWork.Repository<GoldItem>().Query().AsNoTracking()
            .CountAsync(x => x.LocationStatus == LocationStatus.InVault || x.LocationStatus == LocationStatus.InShowroom, ct);

        var todayExpenses = await _unitOfWork.Repository<Expense>().Query().AsNoTracking()
            .Where(x => !x.IsDeleted && x.ExpenseDate >= today && x.ExpenseDate < tomorrow)
            .SumAsync(x => x.Amount, ct);

        // ـــ رسم بياني: آخر 7 أيام ـــ
        var weekSalesData = new List<DailySalesPoint>();
        // One query loads all seven days of invoices, and the loop below buckets them per day in
        // memory.
        var weekInvoices = await _unitOfWork.Repository<Invoice>().Query().AsNoTracking()
            .Where(x => !x.IsDeleted && x.InvoiceDate >= firstChartDay && x.InvoiceDate < tomorrow)
            .ToListAsync(ct);

        // Counting i down from 6 to 0 builds the points oldest first, which is why index ^1 below
        // is today.
        for (int i = 6; i >= 0; i--)
        {
            var day     = today.AddDays(-i);
            var nextDay = day.AddDays(1);
            // This is the abbreviated weekday name in Arabic (Iraq) formatting, used as the chart
            // label.
            var dayLabel = day.ToString("ddd", new System.Globalization.CultureInfo("ar-IQ"));

            var daySales = weekInvoices
                .Where(x => x.InvoiceDate >= day && x.InvoiceDate < nextDay)
                .Sum(x => x.GrandTotal);

            weekSalesData.Add(new DailySalesPoint(dayLabel, daySales));
        }

        // The last chart point is today.
        var todaySales = weekSalesData[^1].Amount;

        // For example, 10 g of purity 750 sent out gives Weight21K = 10 × 750 / 875 ≈ 8.571, which
        // turns back into 7.5 g pure. TodayGoldSold keeps the plain gross weight.
        return new DashboardDto(
            VaultBalance:           cashIqd,
            TodaySales:             todaySales,
            ItemsInStore:           itemsInStore,
            TodayExpenses:          todayExpenses,
            TodayGoldBought:        goldBoughtToday,
            TodayGoldSold:          goldOutToday.Weight,
            // Gold bought is pure; the gold out is turned from its 21-carat equivalent into pure (875).
            NetGoldMovement:        goldBoughtToday - goldOutToday.Weight21K * 875m / 1000m,
            WeeklySalesChart:       weekSalesData,
            Alerts:                 new List<string>(),
            TodayScrapBoughtWeight: scrapBoughtToday.Weight,
            TodayScrapBought21K:    scrapBoughtToday.Weight21K
        );
    }

    /// <summary>
    /// Gathers weight and purity pairs from the same three customer sources GoldBoughtAsync sums.
    /// It returns their gross weight and their 21-carat equivalent.
    /// </summary>
    private async Task<(decimal Weight, decimal Weight21K)> ScrapBoughtFromCustomersAsync(DateTime from, DateTime to, CancellationToken ct)
    {
        // ـــ تزويد من العملاء (TradeIn) ـــ
        var tradeInIncoming = await _unitOfWork.Repository<TradeInReceipt>().Query().AsNoTracking()
            .Where(x => !x.IsDeleted && x.TransactionDate >= from && x.TransactionDate < to)
            .SelectMany(x => x.Items)
            .Where(i => !i.IsDeleted && i.IsIncoming)
            .Select(i => new { i.Weight, i.Purity })
            .ToListAsync(ct);

        // Scrap entries contribute their gross weight, under the same Weight name as the other
        // sources so the lists can be concatenated.
        var scrapEntries = await _unitOfWork.Repository<ScrapGoldTransaction>().Query().AsNoTracking()
            .Where(x => !x.IsDeleted && x.TransactionDate >= from && x.TransactionDate < to)
            .Select(x => new { Weight = x.GrossWeight, x.Purity })
            .ToListAsync(ct);

        // The invoice numbers in the window are the keys for finding journal lines booked against
        // them.
        var invoices = await _unitOfWork.Repository<Invoice>().Query().AsNoTracking()
            .Where(x => !x.IsDeleted && x.InvoiceDate >= from && x.InvoiceDate < to)
            .Select(x => x.InvoiceNumber)
            .ToListAsync(ct);

        // ــ كسر الزبون المستلم كدفعة ضمن قيود فواتير البيع وعكسها ــ
        var customerScrap = new List<(decimal Weight, decimal Purity)>();
        // With no invoices the journal lookup is skipped and the list stays empty.
        if (invoices.Count > 0)
        {
            // Each invoice number is searched both as-is and in its reversal form. A reversal line
            // that swaps debit and credit gold then yields a negative weight that offsets the
            // original.
            var references = invoices.Concat(invoices.Select(ReversalReference)).ToList();

            var lines = await _unitOfWork.Repository<JournalEntry>().Query().AsNoTracking()
                .Where(x => references.Contains(x.ReferenceNumber))
                .SelectMany(x => x.Lines)
                .Where(l => l.Description.Contains("استلام ذهب كسر (دفعة من الزبون)"))
                .Select(l => new { Weight = l.DebitGold - l.CreditGold, l.Purity })
                .ToListAsync(ct);

            customerScrap = lines.Select(l => (l.Weight, l.Purity)).ToList();
        }

        // The three sources are merged so that both totals are computed over one list.
        var all = tradeInIncoming.Select(x => (x.Weight, x.Purity))
            .Concat(scrapEntries.Select(x => (x.Weight, x.Purity)))
            .Concat(customerScrap)
            .ToList();

        return (all.Sum(x => x.Weight), all.Sum(x => To21K(x.Weight, x.Purity)));
    }

    private async Task<(decimal Weight, decimal Weight21K)> GoldOutOfStoreAsync(DateTime from, DateTime to, CancellationToken ct)
    {
        // Gold out of store covers sale items on invoices plus outgoing trade-in items in the
        // window.
        var sold = await _unitOfWork.Repository<Invoice>().Query().AsNoTracking()
            .Where(x => !x.IsDeleted && x.InvoiceDate >= from && x.InvoiceDate < to)
            .SelectMany(x => x.SaleItems)
            .Where(i => !i.IsDeleted)
            .Select(i => new { i.Weight, i.Purity })
            .ToListAsync(ct);

        var tradeInOutgoing = await _unitOfWork.Repository<TradeInReceipt>().Query().AsNoTracking()
            .Where(x => !x.IsDeleted && x.TransactionDate >= from && x.TransactionDate < to)
            .SelectMany(x => x.Items)
            .Where(i => !i.IsDeleted && !i.IsIncoming)
            .Select(i => new { i.Weight, i.Purity })
            .ToListAsync(ct);

        var all = sold.Select(x => (x.Weight, x.Purity))
            .Concat(tradeInOutgoing.Select(x => (x.Weight, x.Purity)))
            .ToList();

        return (all.Sum(x => x.Weight), all.Sum(x => To21K(x.Weight, x.Purity)));
    }

    /// <summary>
    /// A purity of zero or less is treated as 875, leaving the weight unchanged. For example, 5 g
    /// at purity 1000 becomes 5 × 1000 / 875 ≈ 5.714 g at 21 carat.
    /// </summary>
    private static decimal To21K(decimal weight, decimal purity)
        => weight * (purity > 0 ? purity : 875m) / 875m;

    /// <summary>
    /// Returns pure gold weight from purchases, incoming trade-ins, scrap entries and customer
    /// scrap taken as payment on sale invoices.
    /// </summary>
    private async Task<decimal> GoldBoughtAsync(DateTime from, DateTime to, CancellationToken ct)
    {
        // Only purchase items fall back to 875 when purity is zero or less. In the other three
        // sums a zero purity contributes nothing.
        var purchases = await _unitOfWork.Repository<PurchaseInvoice>().Query().AsNoTracking()
            .Where(x => !x.IsDeleted && x.InvoiceDate >= from && x.InvoiceDate < to)
            .SelectMany(x => x.Items)
            .Where(i => !i.IsDeleted)
            .SumAsync(i => i.Weight * (i.Purity > 0 ? i.Purity : 875) / 1000m, ct);

        // ـــ تزويد من العملاء (TradeIn) ـــ
        var tradeInIncoming = await _unitOfWork.Repository<TradeInReceipt>().Query().AsNoTracking()
            .Where(x => !x.IsDeleted && x.TransactionDate >= from && x.TransactionDate < to)
            .SelectMany(x => x.Items)
            .Where(i => !i.IsDeleted && i.IsIncoming) // ــ تزويد فقط ــ
            .SumAsync(i => i.Weight * i.Purity / 1000m, ct);

        // Scrap entries are converted from gross weight to pure weight by purity per thousand.
        var scrapEntry = await _unitOfWork.Repository<ScrapGoldTransaction>().Query().AsNoTracking()
            .Where(x => !x.IsDeleted && x.TransactionDate >= from && x.TransactionDate < to)
            .SumAsync(x => x.GrossWeight * x.Purity / 1000m, ct);

        var invoices = await _unitOfWork.Repository<Invoice>().Query().AsNoTracking()
            .Where(x => !x.IsDeleted && x.InvoiceDate >= from && x.InvoiceDate < to)
            .Select(x => x.InvoiceNumber)
            .ToListAsync(ct);

        // ــ كسر الزبون المستلم كدفعة ضمن قيود فواتير البيع وعكسها ــ
        decimal customerScrap = 0;
        // When no invoices fall in the window, customerScrap stays 0 and no journal query runs.
        if (invoices.Count > 0)
        {
            var references = invoices.Concat(invoices.Select(ReversalReference)).ToList();

            // Debit minus credit gold is converted to pure weight, so lines matched through a
            // reversal reference reduce the total.
            customerScrap = await _unitOfWork.Repository<JournalEntry>().Query().AsNoTracking()
                .Where(x => references.Contains(x.ReferenceNumber))
                .SelectMany(x => x.Lines)
                .Where(l => l.Description.Contains("استلام ذهب كسر (دفعة من الزبون)"))
                .SumAsync(l => (l.DebitGold - l.CreditGold) * l.Purity / 1000m, ct);
        }

        // All four parts are in pure grams, so they can be added directly.
        return purchases + tradeInIncoming + scrapEntry + customerScrap;
    }

    private static string ReversalReference(string reference)
    {
        var name = "Reversal of " + reference;
        // The prefix is 12 characters, so invoice numbers up to 38 characters survive whole.
        // Longer ones are cut to the first 50 characters of the combined text.
        return name.Length <= 50 ? name : name[..50];
    }
}
