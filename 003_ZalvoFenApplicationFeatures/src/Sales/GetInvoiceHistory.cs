/*
 * Answers the invoice-history request by checking for the admin role, then reading invoices from
 * the unit of work's repository without change tracking. It sorts them newest first, keeps at most
 * 500 and builds each InvoiceSummary inside the query, so only those columns are read.
 */
using ZalvoFen.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Application.Features.Sales;

public record InvoiceSummary(Guid Id, string InvoiceNumber, DateTime Date, string CustomerName, decimal GrandTotal, decimal AmountPaid);

public record GetInvoiceHistoryQuery() : IRequest<List<InvoiceSummary>>;

public class SalesReportsHandlers : IRequestHandler<GetInvoiceHistoryQuery, List<InvoiceSummary>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public SalesReportsHandlers(IUnitOfWork unitOfWork, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<List<InvoiceSummary>> Handle(GetInvoiceHistoryQuery request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.Admin);
        // The sort uses CreatedAt, not the InvoiceDate shown in the summary, so creation time
        // decides which 500 invoices are kept.
        return await _unitOfWork.Repository<Invoice>().Query()
            .AsNoTracking()
            .OrderByDescending(x => x.CreatedAt)
            .Take(500)
            .Select(x => new InvoiceSummary(x.Id, x.InvoiceNumber, x.InvoiceDate, x.CustomerName, x.GrandTotal, x.AmountPaid))
            .ToListAsync(cancellationToken);
    }
}
