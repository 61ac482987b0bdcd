using MediatR;
using ZalvoFen.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Application.Features.Reports;

public class InvoicesArchiveHandlers :
    IRequestHandler<GetFilteredInvoicesQuery, List<InvoiceSummaryDto>>,
    IRequestHandler<GetInvoiceDetailsQuery, InvoiceDetailsDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public InvoicesArchiveHandlers(IUnitOfWork unitOfWork, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<List<InvoiceSummaryDto>> Handle(GetFilteredInvoicesQuery request, CancellationToken cancellationToken)
    {
        // The role check runs before any query, so non-admins never touch the data.
        _auth.RequireRole(UserRole.Admin);

        // Both date bounds are inclusive. If EndDate carries a midnight time, invoices later on
        // that last day are left out.
        var query = _unitOfWork.Repository<Domain.Entities.Invoice>().Query()
            .AsNoTracking()
            .Where(x => x.InvoiceDate >= request.StartDate && x.InvoiceDate <= request.EndDate);

        if (!string.IsNullOrWhiteSpace(request.SearchTerm))
        {
            // Lowering both the term and the columns makes the match case-insensitive. A blank or
            // whitespace-only term applies no text filter at all.
            var term = request.SearchTerm.Trim().ToLower();
            query = query.Where(x => 
                x.InvoiceNumber.ToLower().Contains(term) || 
                x.CustomerName.ToLower().Contains(term) ||
                x.CustomerPhone.ToLower().Contains(term)
            );
        }

        // The editable flag is false once the invoice is returned, is included in a Z report, or
        // has any returned line item. All three must hold for the invoice to count as changeable.
        var invoices = await query
            .OrderByDescending(x => x.InvoiceDate)
            .Select(x => new InvoiceSummaryDto(
                x.Id,
                x.InvoiceNumber,
                x.InvoiceDate,
                x.CustomerName,
                x.CustomerPhone,
                x.GrandTotal,
                !x.IsReturned && !x.IsIncludedInZReport && !x.SaleItems.Any(i => i.IsReturned),
                x.AmountPaid,
                x.InvoiceCurrency
            ))
            .ToListAsync(cancellationToken);

        return invoices;
    }

    public async Task<InvoiceDetailsDto?> Handle(GetInvoiceDetailsQuery request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.Admin);

        var invoice = await _unitOfWork.Repository<Domain.Entities.Invoice>().Query()
            .AsNoTracking()
            .Include(x => x.SaleItems)
            .FirstOrDefaultAsync(x => x.Id == request.InvoiceId, cancellationToken);

        // Returns null when no invoice has the requested id.
        if (invoice == null)
            return null;

        // Fetch product names for the invoice items
        var goldItemIds = invoice.SaleItems.Select(x => x.GoldItemId).ToList();
        // Product details for every line are loaded in one query instead of one query per line.
        var goldItemsDict = await _unitOfWork.Repository<Domain.Entities.GoldItem>().Query()
            .AsNoTracking()
            .Where(x => goldItemIds.Contains(x.Id))
            .Select(x => new { x.Id, x.ItemType, x.ProductName })
            .ToListAsync(cancellationToken);
        
        // A missing product name falls back to the fixed placeholder label.
        var dict = goldItemsDict.ToDictionary(x => x.Id, x => (x.ItemType, x.ProductName ?? "غير محدد"));

        var lineItems = invoice.SaleItems.Select(x => 
        {
            var productName = "غير محدد";
            var itemType = "مصاغ ذهبي";
            // A line whose gold item no longer exists keeps both fallback labels instead of
            // failing.
            if (dict.TryGetValue(x.GoldItemId, out var details))
            {
                productName = details.Item2;
                itemType = details.Item1;
            }

            return new InvoiceLineItemDto(
                productName,
                itemType,
                x.Barcode,
                x.Karat,
                x.Weight,
                x.GoldValue,
                x.LaborCost,
                x.StoneCost,
                x.TotalAmount
            );
        }).ToList();

        var dto = new InvoiceDetailsDto(
            invoice.Id,
            invoice.InvoiceNumber,
            invoice.InvoiceDate,
            invoice.CustomerName,
            invoice.CustomerPhone,
            invoice.TotalGoldValue,
            invoice.TotalLabor,
            invoice.TotalVAT,
            invoice.DiscountAmount,
            invoice.GrandTotal,
            lineItems
        );

        return dto;
    }
}
