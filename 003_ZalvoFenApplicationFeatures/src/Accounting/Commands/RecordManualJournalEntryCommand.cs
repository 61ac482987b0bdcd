/*
 * Validates and posts an admin-only manual journal entry. The caller must hold the Admin role, and
 * the entry's business date must fall after the last closed day. All-zero lines are dropped, at
 * least two lines must remain, and debits must equal credits separately for IQD, USD, EUR and
 * gold. Only then is a serializable transaction opened and the lines recorded as a "Manual" entry,
 * with rollback and rethrow on any exception.
 */
using ZalvoFen.Application.Common;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using MediatR;

namespace ZalvoFen.Application.Features.Accounting.Commands;

/// <summary>
/// This is the caller's input row. It has no EntityId, Karat or Purity, so each copied
/// OpeningBalanceItem keeps its defaults: no entity, karat 21 and purity 875.
/// </summary>
public class ManualJournalEntryLine
{
    public Guid AccountId { get; set; }
    public decimal DebitIQD { get; set; }
    public decimal CreditIQD { get; set; }
    public decimal DebitUSD { get; set; }
    public decimal DebitEUR { get; set; }
    public decimal CreditUSD { get; set; }
    public decimal CreditEUR { get; set; }
    public decimal DebitGold { get; set; }
    public decimal CreditGold { get; set; }
}

public class RecordManualJournalEntryCommand : IRequest<bool>
{
    public DateTime EntryDate { get; set; }
    public string ReferenceNumber { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public List<ManualJournalEntryLine> Lines { get; set; } = new();
}

public class RecordManualJournalEntryCommandHandler : IRequestHandler<RecordManualJournalEntryCommand, bool>
{
    private readonly IAccountingEngine _accountingEngine;
    private readonly IAuthorizationService _auth;
    private readonly IUnitOfWork _unitOfWork;

    public RecordManualJournalEntryCommandHandler(IAccountingEngine accountingEngine, IAuthorizationService auth, IUnitOfWork unitOfWork)
    {
        _accountingEngine = accountingEngine;
        _auth = auth;
        _unitOfWork = unitOfWork;
    }

    public async Task<bool> Handle(RecordManualJournalEntryCommand request, CancellationToken cancellationToken)
    {
        // Manual journal entries are restricted to the owner.
        _auth.RequireRole(UserRole.Admin);
        // التاريخ بتوقيت العراق (نصف الليل لا يتحول ليوم آخر) + لا قيد بتاريخ مغلق.
        var entryDate = BusinessClock.DateOf(request.EntryDate);
        // The business date from BusinessClock is compared with the last closed date, and an entry
        // on or before that date throws. When no day has been closed, every date passes.
        var lastClosed = await DailyClosureGuard.LastClosedDateAsync(_unitOfWork, cancellationToken);
        if (lastClosed.HasValue && entryDate <= lastClosed.Value)
            throw new InvalidOperationException(
                $"لا يمكن تنفيذ التسوية لأن الصندوق مغلق ليوم {entryDate:yyyy-MM-dd}.");

        var validLines = new List<OpeningBalanceItem>();
        foreach (var l in request.Lines)
        {
            // A line is kept if any of its eight amounts is non-zero. A blank row is therefore
            // dropped and does not count toward the two-line minimum.
            if (l.DebitIQD != 0 || l.CreditIQD != 0 || l.DebitUSD != 0 || l.CreditUSD != 0 ||
                l.DebitEUR != 0 || l.CreditEUR != 0 || l.DebitGold != 0 || l.CreditGold != 0)
            {
                validLines.Add(new OpeningBalanceItem
                {
                    AccountId = l.AccountId,
                    DebitIQD = l.DebitIQD,
                    CreditIQD = l.CreditIQD,
                    DebitUSD = l.DebitUSD,
                    CreditUSD = l.CreditUSD,
                    DebitEUR = l.DebitEUR,
                    CreditEUR = l.CreditEUR,
                    DebitGold = l.DebitGold,
                    CreditGold = l.CreditGold
                });
            }
        }

        if (validLines.Count < 2)
        {
            throw new InvalidOperationException("يجب أن يحتوي القيد على سطرين على الأقل.");
        }

        // Verify entry balance
        var sumIqdDebit = validLines.Sum(l => l.DebitIQD);
        var sumIqdCredit = validLines.Sum(l => l.CreditIQD);
        var sumUsdDebit = validLines.Sum(l => l.DebitUSD);
        var sumUsdCredit = validLines.Sum(l => l.CreditUSD);
        var sumEurDebit = validLines.Sum(l => l.DebitEUR);
        var sumEurCredit = validLines.Sum(l => l.CreditEUR);
        var sumGoldDebit = validLines.Sum(l => l.DebitGold);
        var sumGoldCredit = validLines.Sum(l => l.CreditGold);

        // Each currency must balance on its own. IQD Dr 1,000 against Cr 600 + 400 passes, but
        // adding a lone DebitUSD 10 fails even though IQD still balances. The message reports only
        // the IQD totals.
        if (sumIqdDebit != sumIqdCredit || sumUsdDebit != sumUsdCredit || sumEurDebit != sumEurCredit || sumGoldDebit != sumGoldCredit)
        {
            throw new InvalidOperationException($"القيد غير متوازن. المجموع IQD: مدين {sumIqdDebit} ≠ دائن {sumIqdCredit}.");
        }

        await _unitOfWork.BeginNonInventoryTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken);
        try
        {
            // The raw request.EntryDate is passed to the engine, while the closure check above
            // used the normalized business date.
            await _accountingEngine.RecordCustomJournalEntryAsync(
                request.EntryDate,
                request.ReferenceNumber,
                "Manual",
                request.Description,
                validLines,
                cancellationToken);

            // The entry is saved and committed in the same transaction; any failure falls through
            // to the rollback below.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            await _unitOfWork.CommitTransactionAsync(cancellationToken);
            return true;
        }
        catch
        {
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            throw;
        }
    }
}
