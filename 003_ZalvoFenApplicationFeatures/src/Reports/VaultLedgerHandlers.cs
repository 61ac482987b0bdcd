/*
 * Answers two admin-only reports over the journal lines posted to the cash and cashier-drawer
 * asset accounts. Both handlers first resolve those account ids through a shared helper and return
 * an empty or zero result when none exist. The transactions query lists lines within a date range,
 * optionally keeping only inflows or only outflows, newest first. The balances query totals debits
 * minus credits per currency across every line ever posted to those accounts.
 */
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using MediatR;

namespace ZalvoFen.Application.Features.Reports;

public class VaultLedgerHandlers : 
    IRequestHandler<GetVaultTransactionsQuery, List<VaultLedgerTransactionDto>>,
    IRequestHandler<GetCurrentVaultBalancesQuery, VaultBalancesDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public VaultLedgerHandlers(IUnitOfWork unitOfWork, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    /// <summary>
    /// Matches only asset-type accounts whose code is one of the two cash codes; the resulting id
    /// list drives the Contains filters in both handlers.
    /// </summary>
    private async Task<List<Guid>> GetCashAccountIdsAsync(CancellationToken ct)
    {
        return await _unitOfWork.Repository<ChartOfAccount>()
            .Query()
            .AsNoTracking()
            .Where(a => a.AccountType == AccountType.Asset && (a.AccountCode == AccountCodes.Cash || a.AccountCode == AccountCodes.CashierDrawer))
            .Select(a => a.Id)
            .ToListAsync(ct);
    }

    public async Task<List<VaultLedgerTransactionDto>> Handle(GetVaultTransactionsQuery request, CancellationToken cancellationToken)
    {
        // The role check runs before any database read.
        _auth.RequireRole(UserRole.Admin);

        var cashAccountIds = await GetCashAccountIdsAsync(cancellationToken);
        
        // With no cash accounts no line can match, so the line query is skipped.
        if (cashAccountIds.Count == 0)
        {
            return new List<VaultLedgerTransactionDto>();
        }

        // 1. Fetch journal entry lines that touch cash accounts
        var linesQuery = _unitOfWork.Repository<JournalEntryLine>().Query()
            .Include(x => x.JournalEntry)
            .AsNoTracking()
            .Where(x => cashAccountIds.Contains(x.AccountId) && 
                        x.CreatedAt >= request.StartDate && 
                        x.CreatedAt <= request.EndDate);

        // Filter by Cash In (debits to cash) or Cash Out (credits from cash)
        if (request.Filter == TransactionTypeFilter.CashIn)
        {
            // A line counts as cash in when any currency is debited; a line carrying both a debit
            // and a credit passes either filter.
            linesQuery = linesQuery.Where(x => x.DebitIQD > 0 || x.DebitUSD > 0 || x.DebitGold > 0);
        }
        else if (request.Filter == TransactionTypeFilter.CashOut)
        {
            linesQuery = linesQuery.Where(x => x.CreditIQD > 0 || x.CreditUSD > 0 || x.CreditGold > 0);
        }

        // A line with any positive debit gets the first label, otherwise the second; for example
        // DebitIQD 0 and DebitUSD 5 gives the first label.
        return await linesQuery
            .OrderByDescending(x => x.CreatedAt)
            .Select(x => new VaultLedgerTransactionDto(
                x.Id,
                x.CreatedAt,
                x.Description,
                x.DebitIQD,
                x.CreditIQD,
                x.DebitUSD,
                x.CreditUSD,
                x.DebitGold,
                x.CreditGold,
                (x.DebitIQD > 0 || x.DebitUSD > 0 || x.DebitGold > 0) ? "إيداع/استلام" : "سحب/دفع"
            ))
            .ToListAsync(cancellationToken);
    }

    public async Task<VaultBalancesDto> Handle(GetCurrentVaultBalancesQuery request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.Admin);

        var cashAccountIds = await GetCashAccountIdsAsync(cancellationToken);

        if (cashAccountIds.Count == 0)
        {
            // All four currency balances are zero.
            return new VaultBalancesDto(0, 0, 0, 0);
        }

        // The lines are loaded first and summed in memory afterwards.
        var allLines = await _unitOfWork.Repository<JournalEntryLine>().Query()
            .AsNoTracking()
            .Where(x => cashAccountIds.Contains(x.AccountId))
            .ToListAsync(cancellationToken);

        // Cash is an asset, so the balance is debits minus credits; a debit of 100 and a credit of
        // 30 IQD gives 70.
        var balIqd = allLines.Sum(x => x.DebitIQD - x.CreditIQD);
        var balUsd = allLines.Sum(x => x.DebitUSD - x.CreditUSD);
        var balEur = allLines.Sum(x => x.DebitEUR - x.CreditEUR);
        var balGold = allLines.Sum(x => x.DebitGold - x.CreditGold);

        return new VaultBalancesDto(balIqd, balUsd, balEur, balGold);
    }
}
