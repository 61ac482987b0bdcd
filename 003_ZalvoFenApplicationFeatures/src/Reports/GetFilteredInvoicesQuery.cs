/*
 * Returns the invoice list for a report. An EF Core query loads each invoice with its customer,
 * its payments and their currency, and its items and their card, then applies a date range and an
 * optional search. Results are sorted newest first and projected to InvoiceSummaryDto. The date
 * bounds compare only the date part and include both ends, so a StartDate and EndDate on the same
 * day return every invoice of that day, whatever its time. The items total uses the card's
 * SellingPrice when a line links to one, and Quantity times UnitPrice otherwise, e.g. 2 × 50 =
 * 100.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Application.Features.Invoices;
using PaymentType = ZalvoFen.Application.Features.Invoices.PaymentType;

namespace ZalvoFen.Application.Features.Reports;

/// <summary>
/// Handler for GetFilteredInvoicesQuery
/// </summary>
public class GetFilteredInvoicesQueryHandler : IRequestHandler<GetFilteredInvoicesQuery, List<InvoiceSummaryDto>>
{
    private readonly IApplicationDbContext _context;

    public GetFilteredInvoicesQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<List<InvoiceSummaryDto>> Handle(
        GetFilteredInvoicesQuery request,
        CancellationToken cancellationToken)
    {
        // Start with base query
        var query = _context.Invoices
            .Include(i => i.Customer)
            .Include(i => i.Payments)
                .ThenInclude(p => p.Currency)
            .Include(i => i.Items)
                .ThenInclude(it => it.Item)
            .AsQueryable();

        // Filter by date range
        query = query.Where(i => i.InvoiceDate.Date >= request.StartDate.Date && 
                                i.InvoiceDate.Date <= request.EndDate.Date);

        // Filter by search term (Invoice Number OR Phone)
        if (!string.IsNullOrWhiteSpace(request.SearchTerm))
        {
            // Trimming the term and wrapping it in percent signs makes LIKE match it anywhere, so
            // " 0770 " becomes "%0770%".
            var searchPattern = $"%{request.SearchTerm.Trim()}%";

            // An invoice is kept when either its number or its customer's phone contains the term.
            query = query.Where(i => 
                EF.Functions.Like(i.InvoiceNumber, searchPattern) || 
                EF.Functions.Like(i.Customer!.Phone, searchPattern));
        }

        // Execute query and map to DTO
        var invoices = await query
            .OrderByDescending(i => i.InvoiceDate) // Most recent first
            .Select(i => new InvoiceSummaryDto(
                i.Id,
                i.InvoiceNumber,
                i.InvoiceDate,
                i.Customer != null ? new CustomerLookupDto(
                    i.Customer.Id,
                    i.Customer.Phone,
                    i.Customer.Name,
                    i.Customer.LoyaltyPoints
                ) : null,
                i.ExchangeRate,
                i.HasGold,
                i.HasDiamond,
                i.TotalGoldValueUSD,
                i.TotalLaborCost,
                i.TotalDiamondAmountUSD ?? 0,
                i.TotalVAT,
                0,
                "USD",
                i.GrandTotal,
                i.GrandTotal,
                i.Items.Sum(it => it.Item != null ? it.Item.SellingPrice : it.Quantity * it.UnitPrice),
                i.PaymentStatus,
                i.PaymentType == PaymentType.Delivery,
                i.Payments.Select(p => new InvoicePaymentDto(
                    p.Id,
                    p.CurrencyId,
                    p.Currency!.Code,
                    p.AmountPaid,
                    p.ExchangeRate
                )).ToList()
            ))
            .ToListAsync(cancellationToken);

        // When nothing matches, ToListAsync yields an empty list rather than null.
        return invoices;
    }
}
