/*
 * Reports the admin-only cash-on-hand balance in IQD and USD. It sums debit minus credit over the
 * journal entry lines posted to the cash account code, and returns zeros when there are none.
 */
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Expenses;

public record ExpenseCashBalanceDto(decimal BalanceIQD, decimal BalanceUSD);
public record GetExpenseCashBalanceQuery : IRequest<ExpenseCashBalanceDto>;

public class GetExpenseCashBalanceQueryHandler(
    IUnitOfWork unitOfWork, 
    IAuthorizationService auth)
    : IRequestHandler<GetExpenseCashBalanceQuery, ExpenseCashBalanceDto>
{
    private readonly IUnitOfWork _unitOfWork = unitOfWork;
    private readonly IAuthorizationService _auth = auth;
    /// <summary>
    /// Grouping on the constant 1 puts every matching line into one group, so both currency sums
    /// come back from a single query. With no matching lines there is no group, and the result is
    /// null.
    /// </summary>
    public async Task<ExpenseCashBalanceDto> Handle(GetExpenseCashBalanceQuery request, CancellationToken ct)
    {
        // The role check runs before the ledger is queried.
        _auth.RequireRole(UserRole.Admin);

        // Join with Accounts to get the account code
        var result = await _unitOfWork.Repository<JournalEntryLine>().Query()
            .AsNoTracking()
            .Where(l => l.Account.AccountCode == AccountCodes.Cash) // Cash on Hand
            .GroupBy(l => 1)
            .Select(g => new 
            { 
                IQD = g.Sum(l => l.DebitIQD - l.CreditIQD),
                USD = g.Sum(l => l.DebitUSD - l.CreditUSD)
            })
            .FirstOrDefaultAsync(ct);

        // A null result becomes a zero balance, so a ledger with no cash lines yields (0, 0).
        return new ExpenseCashBalanceDto(
            result?.IQD ?? 0m,
            result?.USD ?? 0m
        );
    }
}
