/*
 * Looks up one invoice by its Guid for a caller holding the VaultManager role, returning it with
 * its sale items loaded and untracked, or null when no invoice has that id.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Application.Features.Sales;

public record GetInvoiceByIdQuery(Guid Id) : IRequest<Invoice?>;

public class GetInvoiceByIdHandler : IRequestHandler<GetInvoiceByIdQuery, Invoice?>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public GetInvoiceByIdHandler(IUnitOfWork unitOfWork, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<Invoice?> Handle(GetInvoiceByIdQuery request, CancellationToken cancellationToken)
    {
        // The role check comes first, so the query runs only after RequireRole returns.
        _auth.RequireRole(UserRole.VaultManager);
        return await _unitOfWork.Repository<Invoice>()
            .Query()
            .AsNoTracking()
            .Include(x => x.SaleItems)
            .FirstOrDefaultAsync(x => x.Id == request.Id, cancellationToken);
    }
}
