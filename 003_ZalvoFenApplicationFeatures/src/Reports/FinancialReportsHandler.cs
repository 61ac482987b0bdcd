/*
 * Builds an admin-only tax and Zakat report from two untracked, read-only queries. Invoices dated
 * within the requested range supply total sales, total VAT and a per-invoice summary list. Gold
 * items currently in the vault, in the showroom or reserved supply a summed 24K-equivalent weight.
 * The two queries are independent of each other.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Application.Features.Reports;

public class FinancialReportsHandler : IRequestHandler<GetTaxAndZakatReportQuery, TaxZakatReportDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public FinancialReportsHandler(IUnitOfWork unitOfWork, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<TaxZakatReportDto> Handle(GetTaxAndZakatReportQuery request, CancellationToken cancellationToken)
    {
        // The role check runs first, ahead of both database reads.
        _auth.RequireRole(UserRole.Admin);

        // Get all invoices within the date range
        var invoices = await _unitOfWork.Repository<Invoice>()
            .Query()
            .AsNoTracking()
            .Where(x => x.InvoiceDate >= request.StartDate && x.InvoiceDate <= request.EndDate)
            .ToListAsync(cancellationToken);

        // Both totals are summed in memory over the loaded list, so a range with no invoices gives
        // zero for each.
        decimal totalSales = invoices.Sum(x => x.GrandTotal);
        decimal totalTax = invoices.Sum(x => x.TotalVAT);

        var summaries = invoices.Select(x => new TaxableInvoiceSummary(
            x.InvoiceNumber,
            x.InvoiceDate,
            x.GrandTotal,
            x.TotalVAT))
            .ToList();

        // Remaining available stock used for the Zakat calculation
        // e.g. items that are in stock (InVault/InShowroom) or reserved (Reserved)
        var remainingItems = await _unitOfWork.Repository<GoldItem>()
            .Query()
            .AsNoTracking()
            .Where(x => x.LocationStatus == LocationStatus.InVault || x.LocationStatus == LocationStatus.InShowroom || x.LocationStatus == LocationStatus.Reserved)
            .ToListAsync(cancellationToken);

        // Accumulates grams in 24K terms, using the ratio ResolvePurity returns from Karat and
        // Purity; with no matching items the weight stays zero.
        decimal zakatWeight = 0;
        foreach (var item in remainingItems)
        {
            // Convert the net weight with the resolved purity to its 24K equivalent
            var pureRatio = GoldHelper.ResolvePurity(item.Karat, item.Purity);
            zakatWeight += GoldHelper.To24kEquivalent(item.NetWeight, pureRatio);
        }

        // The gold weight reflects current stock, not the date range; only invoices are filtered
        // by the dates.
        return new TaxZakatReportDto(totalSales, totalTax, zakatWeight, summaries);
    }
}
