/*
 * Fetches one invoice by exact invoice number for a VaultManager caller, with its sale items
 * loaded and without change tracking, returning null when nothing matches.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Application.Features.Sales;

public record GetInvoiceByNumberQuery(string InvoiceNumber) : IRequest<Invoice?>;

public class GetInvoiceByNumberHandler : IRequestHandler<GetInvoiceByNumberQuery, Invoice?>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public GetInvoiceByNumberHandler(IUnitOfWork unitOfWork, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<Invoice?> Handle(GetInvoiceByNumberQuery request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.VaultManager);
        // The equality test runs in the database, so case sensitivity follows its collation, and
        // with no ordering, duplicate numbers yield whichever matching row comes back first.
        return await _unitOfWork.Repository<Invoice>()
            .Query()
            .AsNoTracking()
            .Include(x => x.SaleItems)
            .FirstOrDefaultAsync(x => x.InvoiceNumber == request.InvoiceNumber, cancellationToken);
    }
}
