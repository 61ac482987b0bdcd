/*
 * Builds a summary of the shop's assets: where its gold sits (showroom and vault stock, purchased
 * gold not yet converted, scrap), its cash and customer balances from the journal up to a chosen
 * business day, and a net worth in 21-carat grams. Handle loads the scrap vault transactions, then
 * fills the gold locations before the ledger figures, because the net gold total reads ScrapTotal,
 * which the gold pass writes. Both passes write into one SummaryOfAssetsDto, setting totals and
 * keyed drill-down lists of detail rows. Weights of any karat are brought to 24-carat grams
 * through GoldHelper, and 21 carat is taken as 875 per thousand.
 */
using ZalvoFen.Application.Common;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Accounting;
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

        // The scrap transactions are read in full, with no date filter, so the scrap figure is the
        // current one even when an earlier AsOfDate is requested.
        var scrapTxns = await _unitOfWork.Repository<ScrapVaultTransaction>().Query()
            .AsNoTracking()
            .ToListAsync(cancellationToken);

        // Must run before FillLedgerAsync, which adds ScrapTotal.Gold21K into NetGold24K;
        // reversed, that term would read whatever ScrapTotal held before being set.
        await FillGoldLocationsAsync(dto, scrapTxns, cancellationToken);
        await FillLedgerAsync(dto, request, cancellationToken);

        return dto;
    }

    /// <summary>
    /// Cash, customers' balances and net worth from the ledger up to the end of the requested
    /// business day. The price and rates come from the request, else the saved settings.
    /// </summary>
    private async Task FillLedgerAsync(SummaryOfAssetsDto dto, GetSummaryOfAssetsQuery request, CancellationToken ct)
    {
        var config = await _unitOfWork.Repository<AppConfiguration>().Query().AsNoTracking().FirstOrDefaultAsync(ct);
        // A live value from the request wins if positive, else the saved setting if positive, else
        // the fallback; a price of 0 later drops the money from the 21K net worth.
        dto.GoldPricePerGram21K = FirstPositive(request.CurrentGoldPrice21K, config?.ManualGoldPrice, 0m);
        dto.UsdToIqdRate        = FirstPositive(request.CurrentUsdToIqdRate, config?.UsdToIqdRate, 1500m);
        dto.EurToIqdRate        = FirstPositive(request.CurrentEurToIqdRate, config?.EurToIqdRate, 1600m);

        // The gold locations are today's stock, so they match only a date that is today.
        var asOfDay = BusinessClock.DateOf(request.AsOfDate ?? DateTime.Now);
        dto.AsOfDateLabel = asOfDay;
        // False for any past day, since the gold figures are never filtered by date.
        dto.GoldLocationMatchesDate = asOfDay >= BusinessClock.Today;
        // Lines are kept while EntryDate is before the UTC end of the business day, so the whole
        // chosen day is included.
        var cutoff = BusinessClock.DayRangeUtc(asOfDay).UtcEnd;

        // The cash accounts as the cash flow counts them (box, drawer, banks, card machine), and
        // the customers' account.
        var cashCodes = new[] { AccountCodes.Cash, AccountCodes.CashierDrawer, AccountCodes.BankAccount,
            AccountCodes.CardMachineAccount, AccountCodes.BankAccount2, AccountCodes.BankAccount3 };
        // Each line becomes a signed amount per currency, debit minus credit, so a sum over lines
        // gives the account balance; the gold is also converted to 24-carat grams by its karat and
        // purity.
        var lines = (await _unitOfWork.Repository<JournalEntryLine>().Query().AsNoTracking()
            .Where(l => !l.IsDeleted && !l.JournalEntry.IsDeleted && l.JournalEntry.EntryDate < cutoff
                     && (cashCodes.Contains(l.Account.AccountCode) || l.Account.AccountCode == AccountCodes.AccountsReceivable))
            .Select(l => new
            {
                l.Account.AccountCode, l.EntityId, l.Karat, l.Purity, l.JournalEntry.ReferenceNumber, l.JournalEntry.Description,
                IQD = l.DebitIQD - l.CreditIQD, USD = l.DebitUSD - l.CreditUSD, EUR = l.DebitEUR - l.CreditEUR, Gold = l.DebitGold - l.CreditGold
            })
            .ToListAsync(ct))
            .Select(l => new LedgerLine(l.AccountCode, l.EntityId, l.IQD, l.USD, l.EUR, l.Gold,
                GoldHelper.To24kEquivalent(l.Gold, GoldHelper.ResolvePurity(l.Karat, l.Purity)), l.ReferenceNumber, l.Description))
            .ToList();

        // ── الصندوق ──
        var cash = lines.Where(l => l.AccountCode != AccountCodes.AccountsReceivable).ToList();
        // Every line that is not the customers' account is one of the cash codes, so these sums
        // are the combined balance across the box, drawer, banks and card machine.
        dto.CashIQD     = cash.Sum(l => l.IQD);
        dto.CashUSD     = cash.Sum(l => l.USD);
        dto.CashEUR     = cash.Sum(l => l.EUR);
        dto.CashGold    = cash.Sum(l => l.Gold);
        dto.CashGold24K = cash.Sum(l => l.Gold24K);

        // Each cash line that moved that currency, with the entry it belongs to.
        List<DrillDownDetailDto> CashLines(Func<LedgerLine, decimal> amount, string unit) => cash
            .Where(l => amount(l) != 0)
            .Select(l => new DrillDownDetailDto { Description = $"{l.Description} - {amount(l):#,0.###} {unit}", AmountGold24K = l.Gold24K, Reference = l.Reference })
            .ToList();
        // Only lines that moved the given currency are listed; the format drops trailing zeros, so
        // 1234.5 shows as 1,234.5.
        dto.DrillDown["CashIQD"]  = CashLines(l => l.IQD, "د.ع");
        dto.DrillDown["CashUSD"]  = CashLines(l => l.USD, "$");
        dto.DrillDown["CashEUR"]  = CashLines(l => l.EUR, "€");
        dto.DrillDown["CashGold"] = CashLines(l => l.Gold, "غ");

        // ── ديون لنا وعلينا ──
        // Each customer's balance per currency: a debit balance is what he owes the shop, a
        // credit balance what the shop owes him.
        var balances = lines.Where(l => l.AccountCode == AccountCodes.AccountsReceivable)
            .GroupBy(l => l.EntityId)
            .Select(g => new CustomerBalance(g.Key, g.Sum(x => x.IQD), g.Sum(x => x.USD), g.Sum(x => x.EUR), g.Sum(x => x.Gold24K)))
            .ToList();
        // Only the positive part of each customer's balance is summed, per currency: a customer at
        // +50,000 IQD and −20 USD adds 50,000 to receivables IQD and 20 to payables USD.
        dto.ReceivablesIQD     = balances.Sum(b => Math.Max(b.IQD, 0m));
        dto.ReceivablesUSD     = balances.Sum(b => Math.Max(b.USD, 0m));
        dto.ReceivablesEUR     = balances.Sum(b => Math.Max(b.EUR, 0m));
        dto.ReceivablesGold24K = balances.Sum(b => Math.Max(b.Gold24K, 0m));
        // A customer counts once if any currency is positive, so the customer above is counted
        // both here and in PayablesCount.
        dto.ReceivablesCount   = balances.Count(b => b.IQD > 0 || b.USD > 0 || b.EUR > 0 || b.Gold24K > 0);
        dto.PayablesIQD        = balances.Sum(b => Math.Max(-b.IQD, 0m));
        dto.PayablesUSD        = balances.Sum(b => Math.Max(-b.USD, 0m));
        dto.PayablesEUR        = balances.Sum(b => Math.Max(-b.EUR, 0m));
        dto.PayablesGold24K    = balances.Sum(b => Math.Max(-b.Gold24K, 0m));
        dto.PayablesCount      = balances.Count(b => b.IQD < 0 || b.USD < 0 || b.EUR < 0 || b.Gold24K < 0);

        // Lines without an EntityId form one group keyed by null; it stays in the totals but needs
        // no customer lookup.
        var ids = balances.Where(b => b.CustomerId.HasValue).Select(b => b.CustomerId!.Value).ToList();
        var customers = await _unitOfWork.Repository<CustomerLedger>().Query().AsNoTracking()
            .Where(c => ids.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, ct);
        // The customers on one side of one currency, each with his amount.
        List<DrillDownDetailDto> Customers(Func<CustomerBalance, decimal> amount, string unit) => balances
            .Where(b => amount(b) > 0)
            .Select(b => b.CustomerId is Guid id && customers.TryGetValue(id, out var c)
                ? new DrillDownDetailDto { Description = $"{c.CustomerName} - {amount(b):#,0.###} {unit}", AmountGold24K = b.Gold24K, Reference = c.PhoneNumber }
                : new DrillDownDetailDto { Description = $"عام / نقدي - {amount(b):#,0.###} {unit}", AmountGold24K = b.Gold24K })
            .ToList();
        // Only positive amounts appear, so the payables lists negate the balance to pick credit
        // balances; a null or unknown customer is labelled as general or cash and has no phone
        // reference.
        dto.DrillDown["Receivables"]    = Customers(b => b.IQD, "د.ع");
        dto.DrillDown["ReceivablesEUR"] = Customers(b => b.EUR, "€");
        dto.DrillDown["Payables"]       = Customers(b => -b.IQD, "د.ع");
        dto.DrillDown["PayablesEUR"]    = Customers(b => -b.EUR, "€");

        // ── صافي الثروة ──
        // Money and gold held, plus what customers owe, less what the shop owes them. The gold
        // adds the stock, the new gold without barcodes and the scrap (the gold locations).
        dto.NetIQD = dto.CashIQD + dto.ReceivablesIQD - dto.PayablesIQD;
        // Receivables minus payables equals the sum of all signed balances, so each net figure is
        // simply cash plus every customer's balance in that currency.
        dto.NetUSD = dto.CashUSD + dto.ReceivablesUSD - dto.PayablesUSD;
        dto.NetEUR = dto.CashEUR + dto.ReceivablesEUR - dto.PayablesEUR;
        // Multiplying by 875/1000 turns 21-carat grams into 24-carat grams: 100 g of 21K adds 87.5
        // g.
        dto.NetGold24K = dto.CashGold24K + dto.ReceivablesGold24K - dto.PayablesGold24K
                       + (dto.NewTotal.Gold21K + dto.ScrapTotal.Gold21K) * 875m / 1000m;

        // The money is turned into dinars at the rates and into 21-carat grams at the gold price;
        // without a price only the gold counts.
        var moneyIQD = dto.NetIQD + dto.NetUSD * dto.UsdToIqdRate + dto.NetEUR * dto.EurToIqdRate;
        // Dividing by 875/1000 goes back to 21K; with 87.5 g of 24K, 1,000,000 IQD of money and a
        // price of 100,000 per gram, the result is 100 + 10 = 110.
        dto.NetWorthIn21K = dto.NetGold24K * 1000m / 875m
                          + (dto.GoldPricePerGram21K > 0 ? moneyIQD / dto.GoldPricePerGram21K : 0m);
    }

    /// <summary>
    /// One journal line after loading, keeping the raw gold weight for the cash totals and its
    /// 24-carat equivalent for the drill-downs and customer balances.
    /// </summary>
    private sealed record LedgerLine(string AccountCode, Guid? EntityId, decimal IQD, decimal USD, decimal EUR, decimal Gold, decimal Gold24K, string? Reference, string? Description);

    /// <summary>
    /// One customer's summed signed balance per currency; a null CustomerId gathers the lines with
    /// no entity.
    /// </summary>
    private sealed record CustomerBalance(Guid? CustomerId, decimal IQD, decimal USD, decimal EUR, decimal Gold24K);

    // حساب مكافئ 21 قيراط من وزن بأي عيار
    private static decimal To21K(decimal weight, int karat, decimal purity)
    {
        // The weight goes to 24-carat grams by its purity, then up by 1000/875: a piece worth 8.75
        // g of 24K gives 10 g of 21K.
        var purityVal = GoldHelper.ResolvePurity(karat, purity);
        var gold24k = GoldHelper.To24kEquivalent(weight, purityVal);
        return gold24k * 1000m / 875m;
    }

    /// <summary>
    /// Reads the stock items, supplier labour, unconverted purchase items and the given scrap
    /// transactions, and sets the store, box and scrap locations with their drill-downs, plus the
    /// physical inventory figures.
    /// </summary>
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

        // Items in the showroom or vault; the query admits no other status besides bulk Scrap
        // items.
        var activeItems = goldItems.Where(x => x.LocationStatus != LocationStatus.Scrap).ToList();
        // Bulk items still in Scrap count as scrap trays under ScrapTotal, not as store stock. The
        // query only admits Scrap items that are bulk, so this list never holds single Scrap pieces.
        var scrapTrays  = goldItems.Where(x => x.LocationStatus == LocationStatus.Scrap).ToList();

        // Weight is net weight as stored, Gold21K brings each item to 21K by its own karat, and
        // Pieces counts a bulk item by its PieceCount.
        dto.StoreNew = new GoldLocationDto
        {
            Weight    = activeItems.Sum(x => x.NetWeight),
            Gold21K   = activeItems.Sum(x => To21K(x.NetWeight, x.Karat, x.Purity)),
            Pieces    = activeItems.Sum(GetPieceCount)
        };

        // One row per item, referenced by its barcode.
        dto.DrillDown["StoreNew"] = activeItems.Select(x => new DrillDownDetailDto
        {
            Description = $"{x.ProductName} ({x.ItemType}) - عيار {x.Karat} - {x.NetWeight:N3} غ",
            AmountGold24K = GoldHelper.To24kEquivalent(x.NetWeight, GoldHelper.ResolvePurity(x.Karat, x.Purity)),
            Reference = x.Barcode
        }).ToList();

        // ── 2) المخزون الفعلي: القطع نفسها بوزنها القائم، وأجور المورد عليها بعملتها ──
        dto.PhysicalGoldGrossWeight   = activeItems.Sum(x => x.GrossWeight);
        // The physical inventory reuses the store figures, taking only the gross weight from the
        // items themselves.
        dto.PhysicalGold21KEquivalent = dto.StoreNew.Gold21K;
        dto.PhysicalItemCount         = dto.StoreNew.Pieces;
        // Both keys share the same list instance.
        dto.DrillDown["Inventory"]    = dto.DrillDown["StoreNew"];

        // Labour rows are taken only for the showroom and vault items.
        var activeIds = activeItems.Select(x => x.Id).ToList();
        var labors = await _unitOfWork.Repository<GoldItemSupplierLabor>().Query()
            .AsNoTracking()
            .Where(l => activeIds.Contains(l.GoldItemId))
            .ToListAsync(ct);
        // Only rows in IQD or USD are summed; a row in any other currency counts in neither total.
        dto.TotalLaborCostIQD = labors.Where(l => l.Currency == GoldItemSupplierLabor.CurrencyIQD).Sum(l => l.Amount);
        dto.TotalLaborCostUSD = labors.Where(l => l.Currency == GoldItemSupplierLabor.CurrencyUSD).Sum(l => l.Amount);

        // ── 3) جرد الذهب الجديد — البضاعة غير المصنعة ───────────────
        var newGoldRaw = await _unitOfWork.Repository<PurchaseInvoice>().Query()
            .AsNoTracking()
            .Include(x => x.Items)
            .Where(x => x.Items.Any(i =>
                !i.IsConverted &&
                i.RemainingWeight > 0))
            .ToListAsync(ct);

        // The in-memory filter also drops deleted items, so an invoice can be loaded yet add
        // nothing; Include brings all of an invoice's items, hence the repeat of the conditions.
        var newGoldItems = newGoldRaw
            .SelectMany(inv => inv.Items
                .Where(i => !i.IsDeleted && !i.IsConverted && i.RemainingWeight > 0)
                .Select(i => new { inv, i }))
            .ToList();

        // Only the remaining weight counts, and no piece count is set for this location.
        dto.BoxNew = new GoldLocationDto
        {
            Weight  = newGoldItems.Sum(r => r.i.RemainingWeight),
            Gold21K = newGoldItems.Sum(r => To21K(r.i.RemainingWeight, r.i.Karat, r.i.Purity))
        };

        // Rows are ordered from the oldest invoice.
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
            Weight  = scrapByGrade.Sum(x => x.Weight) + scrapTrays.Sum(x => x.NetWeight),
            Gold21K = scrapByGrade.Sum(x => To21K(x.Weight, x.Karat, x.Purity))
                    + scrapTrays.Sum(x => To21K(x.NetWeight, x.Karat, x.Purity))
        };

        // Grades whose transactions net to zero were dropped above, while a negative net is kept;
        // rows come by karat from highest, then one row per scrap tray.
        dto.DrillDown["ScrapTotal"] = scrapByGrade
            .OrderByDescending(x => x.Karat)
            .Select(x => new DrillDownDetailDto
            {
                Description = $"ذهب كسر عيار {x.Karat} - {x.Weight:N3} غ",
                AmountGold24K = GoldHelper.To24kEquivalent(x.Weight, GoldHelper.ResolvePurity(x.Karat, x.Purity))
            })
            .Concat(scrapTrays.Select(x => new DrillDownDetailDto
            {
                Description = $"صينية كسر: {x.ProductName} - عيار {x.Karat} - {x.NetWeight:N3} غ",
                AmountGold24K = GoldHelper.To24kEquivalent(x.NetWeight, GoldHelper.ResolvePurity(x.Karat, x.Purity)),
                Reference = x.Barcode
            }))
            .ToList();

        dto.ScrapGoldWeight   = dto.ScrapTotal.Weight;
        // Both keys share the same list instance.
        dto.DrillDown["Scrap"] = dto.DrillDown["ScrapTotal"];
    }

    /// <summary>
    /// Picks the first value above zero, in the order given.
    /// </summary>
    private static decimal FirstPositive(decimal? live, decimal? stored, decimal fallback)
    {
        // A null value compares as false, so it falls through like zero or a negative.
        if (live > 0)
            return live.Value;
        if (stored > 0)
            return stored.Value;
        return fallback;
    }

    private static int GetPieceCount(GoldItem x)
    {
        // A single piece counts as 1; a bulk item uses its stored PieceCount, which may be zero.
        return x.IsBulkItem ? x.PieceCount : 1;
    }
}
