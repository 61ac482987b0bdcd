/*
 * Builds a trial balance by filtering journal lines by an optional inclusive date range, grouping
 * them per account and summing debits and credits in each currency, with gold weighted by purity.
 * The query is composed as an IQueryable and runs once, at ToListAsync.
 */
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Accounting.Queries;

public class GetTrialBalanceQueryHandler : IRequestHandler<GetTrialBalanceQuery, List<TrialBalanceDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly Common.Interfaces.IAuthorizationService _auth;

    public GetTrialBalanceQueryHandler(IUnitOfWork unitOfWork, Common.Interfaces.IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<List<TrialBalanceDto>> Handle(GetTrialBalanceQuery request, CancellationToken cancellationToken)
    {
        // Viewing requires accountant rights, checked before any data is read.
        _auth.RequireRole(UserRole.Accountant);

        // A line is left out when either it or its parent entry is soft-deleted.
        var lines = _unitOfWork.Repository<JournalEntryLine>().Query()
            .Include(x => x.Account)
            .Include(x => x.JournalEntry)
            .Where(x => !x.IsDeleted && !x.JournalEntry.IsDeleted)
            .AsQueryable();

        // Either bound may be omitted, which leaves that side open; both bounds are inclusive.
        if (request.FromDate.HasValue)
            lines = lines.Where(x => x.JournalEntry.EntryDate >= request.FromDate.Value);
        if (request.ToDate.HasValue)
            lines = lines.Where(x => x.JournalEntry.EntryDate <= request.ToDate.Value);

        // The grouping key is code plus name together, so one code stored under two names yields
        // two rows.
        var grouped = lines
            .GroupBy(x => new { x.Account.AccountCode, x.Account.AccountName })
            .Select(g => new TrialBalanceDto
            {
                AccountCode = g.Key.AccountCode,
                AccountName = g.Key.AccountName,
                TotalDebitIQD = g.Sum(x => x.DebitIQD),
                TotalCreditIQD = g.Sum(x => x.CreditIQD),
                TotalDebitUSD = g.Sum(x => x.DebitUSD),
                TotalCreditUSD = g.Sum(x => x.CreditUSD),
                TotalDebitEUR = g.Sum(x => x.DebitEUR),
                TotalCreditEUR = g.Sum(x => x.CreditEUR),
                TotalDebitGold = g.Sum(x => x.DebitGold * (x.Purity > 0 ? x.Purity / 875m : 1m)),
                TotalCreditGold = g.Sum(x => x.CreditGold * (x.Purity > 0 ? x.Purity / 875m : 1m))
            });

        // The database query runs here, and the sort by code then happens in memory.
        var results = await grouped.ToListAsync(cancellationToken);
        return results.OrderBy(x => x.AccountCode).ToList();
    }
}
