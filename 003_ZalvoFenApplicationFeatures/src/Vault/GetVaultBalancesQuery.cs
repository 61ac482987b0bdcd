using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Vault;

// Query: Get Current Vault Balances (Cash and Gold)
public record GetVaultBalancesQuery() : IRequest<Dictionary<string, decimal>>;

public class GetVaultBalancesQueryHandler : IRequestHandler<GetVaultBalancesQuery, Dictionary<string, decimal>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly Common.Interfaces.IAuthorizationService _auth;

    public GetVaultBalancesQueryHandler(IUnitOfWork unitOfWork, Common.Interfaces.IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<Dictionary<string, decimal>> Handle(GetVaultBalancesQuery request, CancellationToken cancellationToken)
    {
        var accounts = await _unitOfWork.Repository<ZalvoFen.Domain.Entities.ChartOfAccount>().Query()
            .Where(a => new[] { "1010", "1011", "1012", "1013", "1020", "1021" }.Contains(a.AccountCode))
            .ToListAsync(cancellationToken);

        var balances = new Dictionary<string, decimal>();

        foreach (var account in accounts)
        {
            var lines = await _unitOfWork.Repository<ZalvoFen.Domain.Entities.JournalEntryLine>()
                .Query()
                .Where(l => l.AccountId == account.Id)
                .ToListAsync(cancellationToken);
            
            balances[account.AccountName] = lines.Sum(x => x.DebitIQD - x.CreditIQD);
        }

        return balances;
    }
}
