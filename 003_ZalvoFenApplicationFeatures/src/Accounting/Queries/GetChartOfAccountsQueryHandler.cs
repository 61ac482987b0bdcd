/*
 * Builds the chart of accounts as a tree for callers who pass the Accountant role check. Accounts
 * are loaded in code order, hidden ones left out unless requested, and mapped to DTOs. When
 * balances are requested, journal lines for those accounts are summed per account in one grouped
 * query and signed by account type. The flat DTO list is then linked into parent-child form, and
 * only top-level accounts are returned.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Application.Features.Accounting.Queries;

public class GetChartOfAccountsQueryHandler : IRequestHandler<GetChartOfAccountsQuery, List<ChartOfAccountDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public GetChartOfAccountsQueryHandler(IUnitOfWork unitOfWork, IAuthorizationService auth) { _unitOfWork = unitOfWork; _auth = auth; }

    public async Task<List<ChartOfAccountDto>> Handle(GetChartOfAccountsQuery request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.Accountant);

        var query = _unitOfWork.Repository<ChartOfAccount>().Query();
        if (!request.ShowHidden)
            query = query.Where(a => !a.IsHidden);

        // The code order carries into every SubAccounts list, because a lookup keeps source order
        // within each group.
        var accounts = await query.OrderBy(a => a.AccountCode).ToListAsync(cancellationToken);

        var result = accounts.Select(a => new ChartOfAccountDto
        {
            Id = a.Id,
            AccountCode = a.AccountCode,
            AccountName = a.AccountName,
            AccountType = a.AccountType,
            ParentAccountId = a.ParentAccountId,
            IsHidden = a.IsHidden
        }).ToList();

        if (request.IncludeBalances)
        {
            // Ids come from the already filtered list, so lines of hidden accounts are not summed
            // when ShowHidden is false.
            var accountIds = accounts.Select(x => x.Id).ToList();
            // Gold is weighted by purity against 875, and lines with zero or negative purity count
            // at 875. For example, a Purity of 750 with DebitGold 10 adds 10 × 750 / 875 ≈ 8.571.
            var lines = await _unitOfWork.Repository<JournalEntryLine>().Query()
                .Where(x => accountIds.Contains(x.AccountId))
                .GroupBy(x => x.AccountId)
                .Select(g => new
                {
                    AccountId        = g.Key,
                    DebitIQD         = g.Sum(x => x.DebitIQD),
                    CreditIQD        = g.Sum(x => x.CreditIQD),
                    DebitUSD         = g.Sum(x => x.DebitUSD),
                    CreditUSD        = g.Sum(x => x.CreditUSD),
                    DebitGold        = g.Sum(x => x.DebitGold * (x.Purity > 0 ? x.Purity : 875m) / 875m),
                    CreditGold       = g.Sum(x => x.CreditGold * (x.Purity > 0 ? x.Purity : 875m) / 875m)
                })
                .ToListAsync(cancellationToken);

            foreach (var dto in result)
            {
                // Accounts with no journal lines have no group here and keep their balance
                // properties as mapped.
                var bal = lines.FirstOrDefault(b => b.AccountId == dto.Id);
                if (bal != null)
                {
                    // Debit-normal: Asset (1), Expense (5) -> Debit - Credit
                    // Credit-normal: Liability (2), Equity (3), Revenue (4) -> Credit - Debit
                    if (dto.AccountType == AccountType.Asset || dto.AccountType == AccountType.Expense)
                    {
                        dto.BalanceIQD = bal.DebitIQD - bal.CreditIQD;
                        dto.BalanceUSD = bal.DebitUSD - bal.CreditUSD;
                        dto.BalanceGold = bal.DebitGold - bal.CreditGold;
                    }
                    else
                    {
                        dto.BalanceIQD = bal.CreditIQD - bal.DebitIQD;
                        dto.BalanceUSD = bal.CreditUSD - bal.DebitUSD;
                        dto.BalanceGold = bal.CreditGold - bal.DebitGold;
                    }
                }
            }
        }

        // The lookup is keyed by parent id, including null for roots. Each DTO then receives its
        // direct children, and the tree is linked through shared references.
        var lookup = result.ToLookup(a => a.ParentAccountId);
        foreach (var dto in result)
        {
            dto.SubAccounts = lookup[dto.Id].ToList();
        }

        return result.Where(a => a.ParentAccountId == null).ToList();
    }
}
