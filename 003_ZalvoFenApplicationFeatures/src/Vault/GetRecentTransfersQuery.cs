/*
 * Returns the latest vault transfer journal entries as simple rows for an accountant. The handler
 * checks the Accountant role, then loads entries whose Source is "VaultTransfer" together with
 * their lines. It keeps the newest 50 by entry date and maps each one to a VaultTransferDto with a
 * fixed account label.
 */
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Vault;

public record VaultTransferDto(Guid Id, DateTime Date, string Account, decimal Amount, string Notes);

// Query: Get Recent Internal Vault Transfers
public record GetRecentTransfersQuery() : IRequest<List<VaultTransferDto>>;

public class GetRecentTransfersQueryHandler : IRequestHandler<GetRecentTransfersQuery, List<VaultTransferDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly Common.Interfaces.IAuthorizationService _auth;

    public GetRecentTransfersQueryHandler(IUnitOfWork unitOfWork, Common.Interfaces.IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<List<VaultTransferDto>> Handle(GetRecentTransfersQuery request, CancellationToken cancellationToken)
    {
        // The role check comes before the query, so it happens ahead of any database read.
        _auth.RequireRole(ZalvoFen.Domain.Enums.UserRole.Accountant);
        
        // Find journal entries related to Vault Transfers
        var entries = await _unitOfWork.Repository<ZalvoFen.Domain.Entities.JournalEntry>()
            .Query()
            .Include(x => x.Lines)
            .Where(x => x.Source == "VaultTransfer")
            .OrderByDescending(x => x.EntryDate)
            .Take(50)
            .ToListAsync(cancellationToken);

        return entries.Select(x => new VaultTransferDto(
            x.Id,
            x.EntryDate,
            "تحويل داخلي",
            Math.Max(x.TotalDebitIQD, x.TotalDebitUSD),
            x.Description
        )).ToList();
    }
}
