/*
 * Builds a gold-weight movement ledger for users with the Accountant role. Sales invoice items
 * count as weight out, and purchase invoice items and scrap gold items count as weight in, all
 * within an inclusive date range. The handler reads each source through the unit of work's
 * repositories and turns every item into one line. Item-type and currency filters then run in
 * memory on the combined list. The lines are sorted by date, a running balance is assigned to
 * each, and the totals are summed from only the lines that remain.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;

namespace ZalvoFen.Application.Features.Reports;

/// <summary>
/// A null date, or a blank CustomerName, ItemType or Currency, leaves that filter off.
/// </summary>
public class GetGoldMovementReportQuery : IRequest<GoldMovementReportDto>
{
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public string? CustomerName { get; set; }
    public string? ItemType { get; set; }
    public string? Currency { get; set; }
    public string? UserId { get; set; }
}

public class GoldMovementReportDto
{
    public decimal TotalGoldIn { get; set; }  // incoming
    public decimal TotalGoldOut { get; set; } // outgoing
    public decimal NetBalance { get; set; }
    public List<GoldMovementLineDto> Lines { get; set; } = new();
}

public class GoldMovementLineDto
{
    public DateTime Date { get; set; }
    public string Type { get; set; } = string.Empty; // بيع, شراء, شراء كسر
    public string Description { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string ItemType { get; set; } = string.Empty;
    public decimal WeightIn { get; set; }  // وارد (+)
    public decimal WeightOut { get; set; } // صادر (-)
    /// <summary>
    /// Cumulative WeightIn minus WeightOut over every line up to and including this one, in date
    /// order.
    /// </summary>
    public decimal RunningBalance { get; set; }
    public string CurrencySymbol { get; set; } = "IQD";
    public string InvoiceNumber { get; set; } = string.Empty;
}

public class GetGoldMovementReportQueryHandler : IRequestHandler<GetGoldMovementReportQuery, GoldMovementReportDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public GetGoldMovementReportQueryHandler(IUnitOfWork unitOfWork, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<GoldMovementReportDto> Handle(GetGoldMovementReportQuery request, CancellationToken cancellationToken)
    {
        // Runs before any repository access, so the role check comes before every query below.
        _auth.RequireRole(UserRole.Accountant);

        var lines = new List<GoldMovementLineDto>();

        // Missing bounds become the extreme DateTime values, so the inclusive >= and <=
        // comparisons below accept any date.
        var fromDate = request.FromDate ?? DateTime.MinValue;
        var toDate = request.ToDate ?? DateTime.MaxValue;

        // 1. Sales
        var salesInvoices = await _unitOfWork.Repository<Invoice>().Query()
            .AsNoTracking()
            .Include(x => x.SaleItems)
            .Where(x => x.InvoiceDate >= fromDate && x.InvoiceDate <= toDate)
            .Where(x => string.IsNullOrWhiteSpace(request.CustomerName) || x.CustomerName.Contains(request.CustomerName))
            .ToListAsync(cancellationToken);

        // Collects every sold item's id for one batched type lookup instead of one query per sale
        // item; Distinct drops repeats when an item appears on several invoices.
        var saleItemIds = salesInvoices.SelectMany(inv => inv.SaleItems.Select(item => item.GoldItemId)).Distinct().ToList();
        var goldItemsForSales = await _unitOfWork.Repository<GoldItem>().Query()
            .AsNoTracking()
            .Where(x => saleItemIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.ItemType, cancellationToken);

        foreach (var inv in salesInvoices)
        {
            foreach (var item in inv.SaleItems)
            {
                // A sold item with no matching GoldItem row gets an empty type, so any non-blank
                // ItemType filter later removes its line.
                string itemType = goldItemsForSales.GetValueOrDefault(item.GoldItemId, "");
                lines.Add(new GoldMovementLineDto
                {
                    Date = inv.InvoiceDate,
                    Type = "بيع",
                    Description = "فاتورة بيع " + inv.InvoiceNumber,
                    CustomerName = inv.CustomerName ?? "",
                    ItemType = itemType,
                    WeightOut = item.Weight,
                    CurrencySymbol = inv.InvoiceCurrency ?? "IQD",
                    InvoiceNumber = inv.InvoiceNumber ?? ""
                });
            }
        }

        // 2. Purchases
        var purchasesInvoices = await _unitOfWork.Repository<PurchaseInvoice>().Query()
            .AsNoTracking()
            .Include(x => x.Items)
            .Where(x => x.InvoiceDate >= fromDate && x.InvoiceDate <= toDate)
            .Where(x => string.IsNullOrWhiteSpace(request.CustomerName) || x.SupplierName.Contains(request.CustomerName))
            .ToListAsync(cancellationToken);

        foreach (var inv in purchasesInvoices)
        {
            foreach (var item in inv.Items)
            {
                // Purchase lines are always tagged IQD, so a currency filter naming any other
                // symbol drops them.
                lines.Add(new GoldMovementLineDto
                {
                    Date = inv.InvoiceDate,
                    Type = "شراء",
                    Description = "فاتورة شراء " + inv.InvoiceNumber,
                    CustomerName = inv.SupplierName ?? "",
                    ItemType = item.ItemType ?? "",
                    WeightIn = item.Weight,
                    CurrencySymbol = "IQD",
                    InvoiceNumber = inv.InvoiceNumber ?? ""
                });
            }
        }

        // 3. Scrap Purchases (من العملاء)
        var scrapPurchases = await _unitOfWork.Repository<GoldItem>().Query()
            .AsNoTracking()
            .Where(x => x.LocationStatus == LocationStatus.Scrap)
            .Where(x => x.ItemType == "Scrap")
            .Where(x => string.IsNullOrWhiteSpace(request.CustomerName))
            .Where(x => x.CreatedAt >= fromDate && x.CreatedAt <= toDate)
            .ToListAsync(cancellationToken);

        // Scrap items carry no customer link, so the customer stays empty.
        foreach (var scrap in scrapPurchases)
        {
            // Any customer-name filter makes the scrap query return no rows. Scrap lines use
            // NetWeight and CreatedAt and keep the empty default CustomerName and ItemType.
            lines.Add(new GoldMovementLineDto
            {
                Date = scrap.CreatedAt,
                Type = "شراء كسر",
                Description = "شراء ذهب كسر",
                WeightIn = scrap.NetWeight,
                CurrencySymbol = "IQD",
                InvoiceNumber = ""
            });
        }

        // Optional filtering
        if (!string.IsNullOrWhiteSpace(request.ItemType))
        {
            // Case-insensitive substring match; lines with an empty ItemType, such as scrap lines,
            // never match a non-blank filter.
            lines = lines.Where(x => x.ItemType.Contains(request.ItemType, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        // The fixed sentinel value turns currency filtering off; any other value must match
        // exactly and case-sensitively.
        if (!string.IsNullOrWhiteSpace(request.Currency) && request.Currency != "الكل")
        {
            lines = lines.Where(x => x.CurrencySymbol == request.Currency).ToList();
        }

        // sort
        lines = lines.OrderBy(x => x.Date).ToList();

        // OrderBy is stable, so lines with the same date stay in sales, purchases, scrap order.
        // For example, a 10 purchase followed by a 4 sale gives running balances of 10 and then 6.
        decimal running = 0;
        foreach (var line in lines)
        {
            running += (line.WeightIn - line.WeightOut);
            line.RunningBalance = running;
        }

        // Totals use the filtered lines, so NetBalance equals the last RunningBalance, or 0 when
        // no lines remain.
        return new GoldMovementReportDto
        {
            Lines = lines,
            TotalGoldIn = lines.Sum(x => x.WeightIn),
            TotalGoldOut = lines.Sum(x => x.WeightOut),
            NetBalance = lines.Sum(x => x.WeightIn - x.WeightOut)
        };
    }
}
