/*
 * Builds an income statement from journal entry lines posted to revenue and expense accounts,
 * optionally limited to an inclusive entry-date range. The database groups the lines by account
 * and sums debits and credits per currency, with gold scaled by purity. Each grouped row then
 * becomes a balance under Revenues or Expenses, with the sign set by the account type.
 */
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Accounting.Queries;

public class GetIncomeStatementQueryHandler : IRequestHandler<GetIncomeStatementQuery, IncomeStatementDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public GetIncomeStatementQueryHandler(IUnitOfWork unitOfWork, IAuthorizationService auth) 
    { 
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<IncomeStatementDto> Handle(GetIncomeStatementQuery request, CancellationToken cancellationToken)
    {
        // The role check runs before any query is built, so callers without the Admin role never
        // reach the database.
        _auth.RequireRole(UserRole.Admin);
        var query = _unitOfWork.Repository<JournalEntryLine>().Query()
            .Include(x => x.Account)
            .Include(x => x.JournalEntry)
            .Where(x => x.Account.AccountType == AccountType.Revenue || x.Account.AccountType == AccountType.Expense);

        // Each bound is inclusive and independent; a missing bound leaves that side of the range
        // open.
        if (request.FromDate.HasValue)
            query = query.Where(x => x.JournalEntry.EntryDate >= request.FromDate.Value);
        if (request.ToDate.HasValue)
            query = query.Where(x => x.JournalEntry.EntryDate <= request.ToDate.Value);

        // Gold amounts are scaled by Purity/875 before summing, so 10 gold at purity 750 counts as
        // about 8.571; a purity of zero or less counts at face value.
        var rawData = await query.GroupBy(x => new { x.Account.AccountCode, x.Account.AccountName, x.Account.AccountType })
            .Select(g => new
            {
                AccountCode = g.Key.AccountCode,
                AccountName = g.Key.AccountName,
                AccountType = g.Key.AccountType,
                TotalDebitIQD = g.Sum(x => x.DebitIQD),
                TotalCreditIQD = g.Sum(x => x.CreditIQD),
                TotalDebitUSD = g.Sum(x => x.DebitUSD),
                TotalDebitEUR = g.Sum(x => x.DebitEUR),
                TotalCreditUSD = g.Sum(x => x.CreditUSD),
                TotalCreditEUR = g.Sum(x => x.CreditEUR),
                TotalDebitGold = g.Sum(x => x.DebitGold * (x.Purity > 0 ? x.Purity / 875m : 1m)),
                TotalCreditGold = g.Sum(x => x.CreditGold * (x.Purity > 0 ? x.Purity / 875m : 1m))
            }).ToListAsync(cancellationToken);

        var result = new IncomeStatementDto();

        foreach (var item in rawData)
        {
            // Revenue balances are credit minus debit, so credits of 500 and debits of 100 give
            // 400.
            if (item.AccountType == AccountType.Revenue)
            {
                result.Revenues.Add(new AccountBalanceDto
                {
                    AccountCode = item.AccountCode,
                    AccountName = item.AccountName,
                    BalanceIQD = item.TotalCreditIQD - item.TotalDebitIQD,
                    BalanceUSD = item.TotalCreditUSD - item.TotalDebitUSD,
                    BalanceEUR = item.TotalCreditEUR - item.TotalDebitEUR,
                    BalanceGold = item.TotalCreditGold - item.TotalDebitGold
                });
            }
            else if (item.AccountType == AccountType.Expense)
            {
                // Expense balances are debit minus credit, the reverse of revenue, so a normal
                // expense shows as a positive amount.
                result.Expenses.Add(new AccountBalanceDto
                {
                    AccountCode = item.AccountCode,
                    AccountName = item.AccountName,
                    BalanceIQD = item.TotalDebitIQD - item.TotalCreditIQD,
                    BalanceUSD = item.TotalDebitUSD - item.TotalCreditUSD,
                    BalanceEUR = item.TotalDebitEUR - item.TotalCreditEUR,
                    BalanceGold = item.TotalDebitGold - item.TotalCreditGold
                });
            }
        }

        // Accounts with no lines in the range produce no grouped row, so they are absent from both
        // lists.
        return result;
    }
}
