/*
 * Lists invoices as DTOs for a VaultManager caller, newest invoice date first, one page at a time.
 * Optional filters for an inclusive date range and an invoice-number prefix are added only when
 * supplied. Ordering, Skip and Take then run in the database. The loaded invoices and their sale
 * items are projected in memory into InvoiceDto and InvoiceItemDto records.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Application.Features.Sales;

public record GetInvoicesQuery(
    DateTime? FromDate = null,
    DateTime? ToDate = null,
    string? InvoiceNumber = null,
    int Page = 1,
    int PageSize = 50) : IRequest<List<InvoiceDto>>;

public class GetInvoicesHandler : IRequestHandler<GetInvoicesQuery, List<InvoiceDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public GetInvoicesHandler(IUnitOfWork unitOfWork, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<List<InvoiceDto>> Handle(GetInvoicesQuery request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.VaultManager);
        var query = _unitOfWork.Repository<Invoice>()
            .Query()
            .Include(x => x.SaleItems)
            .AsNoTracking();

        if (request.FromDate.HasValue)
        {
            // Both date bounds are inclusive, so a ToDate at midnight leaves out invoices from
            // later that same day.
            query = query.Where(x => x.InvoiceDate >= request.FromDate.Value);
        }

        if (request.ToDate.HasValue)
        {
            query = query.Where(x => x.InvoiceDate <= request.ToDate.Value);
        }

        // An empty string counts as no filter, just like null.
        if (!string.IsNullOrEmpty(request.InvoiceNumber))
        {
            query = query.Where(x => x.InvoiceNumber.StartsWith(request.InvoiceNumber));
        }

        // Page is 1-based: Page 3 with PageSize 50 skips 100 rows and takes the next 50. Invoices
        // that share a date have no tiebreak, so their order across pages can vary.
        var invoices = await query
            .OrderByDescending(x => x.InvoiceDate)
            .Skip((request.Page - 1) * request.PageSize)
            .Take(request.PageSize)
            .ToListAsync(cancellationToken);

        return invoices.Select(i => new InvoiceDto(
            i.Id,
            i.InvoiceNumber,
            i.InvoiceDate,
            i.CustomerName,
            i.GrandTotal,
            i.SaleItems.Select(item => new InvoiceItemDto(
                // The returns screen sends this id back as ReturnedItemInfo.ItemId, a gold item id.
                item.GoldItemId,
                item.Barcode,
                item.Weight,
                item.Karat,
                item.Purity,
                item.GoldValue,
                item.LaborCost,
                item.TotalAmount,
                item.IsReturned
            )).ToList(),
            i.AmountPaid,
            i.OutstandingAmount,
            i.ActiveGrandTotal,
            i.DiscountAmount
        )).ToList();
    }
}
