/*
 * Lists gold items by location status for an accountant. After the Accountant role check, the
 * handler builds an untracked query on GoldItem. It filters by the requested status or, when none
 * is given, by the vault and showroom statuses together. Each item is then mapped to a
 * VaultItemDto that carries its net weight.
 */
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Vault;

public record VaultItemDto(Guid Id, string Barcode, decimal Weight, int Karat, LocationStatus Status);

// Query: Get Assets In Vault
public record GetVaultItemsQuery(LocationStatus? Status = null) : IRequest<List<VaultItemDto>>;

public class GetVaultItemsHandler : IRequestHandler<GetVaultItemsQuery, List<VaultItemDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly Common.Interfaces.IAuthorizationService _auth;

    public GetVaultItemsHandler(IUnitOfWork unitOfWork, Common.Interfaces.IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<List<VaultItemDto>> Handle(GetVaultItemsQuery request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(ZalvoFen.Domain.Enums.UserRole.Accountant);

        var query = _unitOfWork.Repository<ZalvoFen.Domain.Entities.GoldItem>()
                               .Query()
                               .AsNoTracking();

        if (request.Status.HasValue)
        {
            query = query.Where(x => x.LocationStatus == request.Status.Value);
        }
        else
        {
            // With no Status given, items in the vault or showroom are returned together. Any
            // other status is returned only when it is asked for explicitly.
            query = query.Where(x => x.LocationStatus == LocationStatus.InVault || x.LocationStatus == LocationStatus.InShowroom);
        }

        var items = await query.ToListAsync(cancellationToken);

        return items.Select(x => new VaultItemDto(
            x.Id, 
            x.Barcode, 
            x.NetWeight, 
            x.Karat, 
            x.LocationStatus)).ToList();
    }
}
