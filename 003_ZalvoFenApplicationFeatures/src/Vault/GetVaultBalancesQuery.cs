/*
 * Builds a name-to-balance map in IQD for a fixed set of cash and bank accounts. After an
 * Accountant role check, each name becomes an account code, the matching chart-of-accounts rows
 * are loaded, and each account's journal lines are summed one account at a time.
 */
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
        // The role check comes before any query is built.
        _auth.RequireRole(ZalvoFen.Domain.Enums.UserRole.Accountant);

        // Keyed by the names the transfer screen shows, each read from the account a transfer posts to.
        var names = new[] { "الخزنة الرئيسية", "درج الكاشير", "الحساب البنكي", "كي كارد", "حساب بنكي إضافي 2", "حساب بنكي إضافي 3" };
        // Codes keep the order of names, so an index into one list is also an index into the
        // other.
        var codes = names.Select(ExecuteInternalTransferCommandHandler.GetAccountCode).ToList();
        var accounts = await _unitOfWork.Repository<ZalvoFen.Domain.Entities.ChartOfAccount>().Query()
            .Where(a => codes.Contains(a.AccountCode))
            .ToListAsync(cancellationToken);

        var balances = new Dictionary<string, decimal>();

        foreach (var account in accounts)
        {
            var lines = await _unitOfWork.Repository<ZalvoFen.Domain.Entities.JournalEntryLine>()
                .Query()
                .Where(l => l.AccountId == account.Id)
                .ToListAsync(cancellationToken);
            
            // Debits minus credits: lines of 500/0 and 0/200 give 300, and an account with no
            // lines gives 0. If two names map to one code, IndexOf picks the first name. A name
            // whose code matches no account gets no key.
            balances[names[codes.IndexOf(account.AccountCode)]] = lines.Sum(x => x.DebitIQD - x.CreditIQD);
        }

        return balances;
    }
}
