/*
 * Builds the detail view of one invoice from four queries against the context: a header
 * projection, the ordered line items, and two sums of supplier labour. The header is read first,
 * and a missing invoice throws before any other query runs. Supplier labour is summed only over
 * item rows tied to the invoice that are not deleted and carry HasSupplierLabor. It is summed once
 * for SupplierLaborCost and once for SupplierLaborUSD, with null amounts counted as zero.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Reports;

/// <summary>
/// Handler for GetInvoiceDetailsQuery
/// </summary>
public class GetInvoiceDetailsQueryHandler : IRequestHandler<GetInvoiceDetailsQuery, InvoiceDetailsDto>
{
    private readonly IApplicationDbContext _context;

    /// <summary>
    /// The injected context is the only state, and each Handle call issues its own queries against
    /// it.
    /// </summary>
    public GetInvoiceDetailsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Line items are ordered by SortOrder. A line without a card is labelled "Diamond" and
    /// described by the diamond's StockRefNumber; otherwise it is described as "&lt;category&gt;
    /// Card &lt;CardNumber&gt;". Final labour falls back to the card's CustomerLabor and then to 0.
    /// The total with VAT adds VATAmount, taken as 0 when null, to LineTotal, e.g. 100 + 15 = 115.
    /// </summary>
    public async Task<InvoiceDetailsDto> Handle(
        GetInvoiceDetailsQuery request,
        CancellationToken cancellationToken)
    {
        // Get invoice with full details. AsNoTracking because the result
        // is only read.
        var invoice = await _context.Invoices
            .Where(i => i.Id == request.InvoiceId)
            .AsNoTracking()
            .Select(i => new
            {
                i.Id,
                i.InvoiceNumber,
                i.InvoiceDate,
                CustomerName = i.Customer != null ? i.Customer.Name : null,
                CustomerPhone = i.Customer != null ? i.Customer.Phone : null,
                i.ExchangeRate,
                i.TotalGoldValueUSD,
                i.TotalDiamondCost,
                i.TotalLaborCost,
                i.TotalVAT,
                i.TotalDiscount,
                i.GrandTotal
            })
            .FirstOrDefaultAsync(cancellationToken);

        // FirstOrDefaultAsync yields null when no invoice has the requested Id, and this is
        // reported as an exception rather than an empty DTO.
        if (invoice == null)
            throw new InvalidOperationException($"Invoice with ID {request.InvoiceId} not found");

        // Get line items
        var lineItems = await _context.InvoiceItems
            .AsNoTracking()
            .Where(i => i.InvoiceId == request.InvoiceId)
            .Include(i => i.Item!)
                .ThenInclude(it => it.Category)
            .Include(i => i.Diamond!)
                .ThenInclude(d => d.Shape)
            .Include(i => i.Diamond!)
                .ThenInclude(d => d.Color)
            .Include(i => i.Diamond!)
                .ThenInclude(d => d.Clarity)
            .OrderBy(i => i.SortOrder)
            .Select(i => new InvoiceLineItemDto(
                i.ItemId,
                i.DiamondId,
                i.RetailCardNumber,
                i.RetailCardNumber,
                i.Item != null ? i.Item.Category!.DisplayNameEN : "Diamond",
                i.Item != null ? $"{i.Item.Category!.DisplayNameEN} Card {i.Item.CardNumber}" : i.Diamond!.StockRefNumber,
                i.ItemGrossWeight,
                i.ItemGrossWeight,
                i.ItemNetWeight,
                i.ItemNetWeight,
                i.ItemRate,
                i.GoldRateAtSale,
                i.ItemMetalValue,
                i.ItemMetalValueIQD,
                i.ItemLabor,
                i.ItemLaborIQD,
                i.ClientPaysLabor,
                i.ManualLabor ?? 0,
                i.FinalLabor ?? (i.Item != null ? i.Item.CustomerLabor : 0),
                i.SupplierLaborCost,
                i.SupplierLaborUSD,
                i.Name,
                i.Diamond != null && i.Diamond.Shape != null ? i.Diamond.Shape.Name : (string?)null,
                i.Diamond != null && i.Diamond.Color != null ? i.Diamond.Color.Code : (string?)null,
                i.Diamond != null && i.Diamond.Clarity != null ? i.Diamond.Clarity.Name : (string?)null,
                i.UnitPrice,
                i.LineTotal,
                i.ItemMetalValue,
                i.ItemMetalValueIQD,
                i.GoldRateAtSale,
                i.VATAmount ?? 0,
                i.LineTotal + (i.VATAmount ?? 0)
            ))
            .ToListAsync(cancellationToken);

        // Supplier-labour totals: only cards that carry the supplier-labour
        // flag (and aren't deleted). The supplier figure comes from
        // SupplierLaborCost / SupplierLaborUSD.
        var supplierLaborIQD = await _context.Items
            .Where(it => it.InvoiceId == request.InvoiceId
                         && !it.IsDeleted
                         && it.HasSupplierLabor)
            .SumAsync(it => it.SupplierLaborCost ?? 0m, cancellationToken);

        // This sum uses the same filter as the IQD sum, so a flagged card with SupplierLaborCost
        // 5000 and SupplierLaborUSD null adds 5000 to the IQD total and 0 here.
        var supplierLaborUSD = await _context.Items
            .Where(it => it.InvoiceId == request.InvoiceId
                         && !it.IsDeleted
                         && it.HasSupplierLabor)
            .SumAsync(it => it.SupplierLaborUSD ?? 0m, cancellationToken);

        // A missing customer becomes "Guest" with an empty phone. The two supplier totals drive
        // the DTO's HasSupplierLabor and NetAfterSupplierLabor, e.g. gold 1000, labour 200 and
        // supplier IQD 50 give 1150.
        return new InvoiceDetailsDto(
            invoice.Id,
            invoice.InvoiceNumber,
            invoice.InvoiceDate,
            invoice.CustomerName ?? "Guest",
            invoice.CustomerPhone ?? "",
            invoice.TotalGoldValueUSD,
            invoice.TotalLaborCost,
            invoice.TotalVAT,
            invoice.TotalDiscount,
            invoice.GrandTotal,
            lineItems,
            SupplierLaborIQD: supplierLaborIQD,
            SupplierLaborUSD: supplierLaborUSD
        );
    }
}
