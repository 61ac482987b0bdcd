/*
 * Records an opening-balance journal entry, and only an admin may do it. The handler checks the
 * role and the daily-closure guard for the entry date, drops lines with no positive amount, then
 * requires total debits to equal total credits separately in IQD, USD, EUR and gold. The lines are
 * then posted through the accounting engine under source "OpeningBalance", the value
 * JournalReversalRules.IsOpeningEntry matches, and the unit of work is saved.
 */
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Application.Common;
using MediatR;
using System;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Application.Features.Accounting.Commands;

public class RecordOpeningBalanceCommandHandler : IRequestHandler<RecordOpeningBalanceCommand, bool>
{
    private readonly IAccountingEngine _accountingEngine;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ZalvoFen.Application.Common.Interfaces.IAuthorizationService _auth;

    public RecordOpeningBalanceCommandHandler(IAccountingEngine accountingEngine, IUnitOfWork unitOfWork, ZalvoFen.Application.Common.Interfaces.IAuthorizationService auth)
    {
        _accountingEngine = accountingEngine;
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<bool> Handle(RecordOpeningBalanceCommand request, CancellationToken cancellationToken)
    {
        // The role and closure-date checks come before any filtering or posting.
        _auth.RequireRole(UserRole.Admin);
        await DailyClosureGuard.EnsureDateOpenAsync(_unitOfWork, request.EntryDate, cancellationToken);

        // FILTER ALL EMPTY LINES FIRST
        var validBalances = request.Balances.Where(item => 
                item.DebitIQD > 0 || item.CreditIQD > 0 || 
                item.DebitUSD > 0 || item.CreditUSD > 0 || 
                item.DebitEUR > 0 || item.CreditEUR > 0 || 
                item.DebitGold > 0 || item.CreditGold > 0)
            .ToList();

        // If every line is empty, the handler returns false instead of throwing.
        if (validBalances.Count == 0) return false;

        // 1. VALIDATE BALANCE IS ZERO (ACCOUNTING INTEGRITY)
        decimal iqdDebit = validBalances.Sum(b => b.DebitIQD);
        decimal iqdCredit = validBalances.Sum(b => b.CreditIQD);
        
        decimal usdDebit = validBalances.Sum(b => b.DebitUSD);
        decimal usdCredit = validBalances.Sum(b => b.CreditUSD);

        decimal eurDebit = validBalances.Sum(b => b.DebitEUR);
        decimal eurCredit = validBalances.Sum(b => b.CreditEUR);
        
        decimal goldDebit = validBalances.Sum(b => b.DebitGold);
        decimal goldCredit = validBalances.Sum(b => b.CreditGold);

        // Each currency is checked against its own totals. For example, IQD debit 1,000 against
        // credit 999.9995 differs by 0.0005 and passes, while 1,000 against 999.99 throws.
        decimal tolerance = 0.001m;

        // The checks run in the order IQD, EUR, USD, gold, so the first unbalanced currency in
        // that order is the one the error names.
        if (Math.Abs(iqdDebit - iqdCredit) > tolerance)
            throw new InvalidOperationException($"Opening balance IQD is not balanced. Debit: {iqdDebit:N0}, Credit: {iqdCredit:N0}");

        if (Math.Abs(eurDebit - eurCredit) > tolerance)
            throw new InvalidOperationException($"Opening balance EUR is not balanced. Debit: {eurDebit:N2}, Credit: {eurCredit:N2}");
            
        if (Math.Abs(usdDebit - usdCredit) > tolerance)
            throw new InvalidOperationException($"Opening balance USD is not balanced. Debit: {usdDebit:N2}, Credit: {usdCredit:N2}");
            
        if (Math.Abs(goldDebit - goldCredit) > tolerance)
            throw new InvalidOperationException($"Opening balance Gold is not balanced. Debit: {goldDebit:N3}, Credit: {goldCredit:N3}");

        // Only the filtered lines are posted, with the fixed reference "OP-BAL".
        await _accountingEngine.RecordCustomJournalEntryAsync(
            request.EntryDate,
            "OP-BAL",
            "OpeningBalance",
            request.Description,
            validBalances,
            cancellationToken
        );

        // The save runs only after every balance check has passed and the entry has been posted.
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return true;
    }
}
