using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Reports;

/// <summary>
/// Handler for GetInvoicesLaborSummaryQuery
/// Calculates total sales and labor profit for invoices in the date range
/// </summary>
public class GetInvoicesLaborSummaryQueryHandler 
    : IRequestHandler<GetInvoicesLaborSummaryQuery, InvoicesLaborSummaryDto>
{
    private readonly IApplicationDbContext _context;

    public GetInvoicesLaborSummaryQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<InvoicesLaborSummaryDto> Handle(
        GetInvoicesLaborSummaryQuery request,
        CancellationToken cancellationToken)
    {
        // Dates are compared by calendar day with both ends inclusive, so time of day is ignored.
        var query = _context.Invoices.AsQueryable();

        // Filter by date range
        query = query.Where(i => i.InvoiceDate.Date >= request.StartDate.Date 
                                 && i.InvoiceDate.Date <= request.EndDate.Date);

        // Filter by search term (same as invoice list)
        if (!string.IsNullOrWhiteSpace(request.SearchTerm))
        {
            // Trimmed and wrapped in % so it matches anywhere in the invoice number or customer
            // phone, the same as the invoice list.
            var pattern = $"%{request.SearchTerm.Trim()}%";
            query = query.Where(i => 
                EF.Functions.Like(i.InvoiceNumber, pattern) || 
                EF.Functions.Like(i.Customer!.Phone, pattern));
        }

        // Exclude only refunded invoices
        query = query.Where(i => i.PaymentStatus != "Refunded");

        // Calculate totals
        var billingTotals = await query
            .GroupBy(i => 1)
            .Select(g => new
            {
                TotalSales = g.Sum(i => i.GrandTotal)
            })
            .FirstOrDefaultAsync(cancellationToken) ?? new { TotalSales = 0m };

        // The same filtered query goes to the labour costing, so labour covers exactly the
        // invoices in TotalSales, refunds excluded.
        var labor = await LaborProfitCosting.CalculateInvoicesAsync(
            _context,
            query,
            cancellationToken);

        // Grouping on a constant yields one row, or none when nothing matches, in which case
        // TotalSales falls back to 0.
        return new InvoicesLaborSummaryDto(billingTotals.TotalSales, labor);
    }
}
