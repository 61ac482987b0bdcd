/*
 * Reverses the invoice settlements booked by one journal entry, and records cash-paid expenses as
 * balanced journal entries. Reversal loads the entry's allocations that are not soft-deleted,
 * reverts each amount on its invoice and then soft-deletes the allocation. Expense entry first
 * checks the balance of the account stored as cashAccountId in the expense's currency, then builds
 * a two-line entry that debits the routed expense account and credits that account. Both methods
 * only stage changes through _unitOfWork repositories and leave saving to the caller.
 */
using ZalvoFen.Domain.Entities;
using Microsoft.EntityFrameworkCore;

using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Application.Features.Accounting;

public partial class AccountingEngine : IAccountingEngine
{
    /// <summary>
    /// Returns early when the journal entry has no undeleted allocations. An allocation whose
    /// invoice is not found is still soft-deleted, but no invoice is reverted for it.
    /// </summary>
    public async Task ReverseInvoicePaymentAllocationsAsync(Guid journalEntryId, CancellationToken ct)
    {
        var allocations = await _unitOfWork.Repository<InvoicePaymentAllocation>().Query()
            .Where(a => a.JournalEntryId == journalEntryId && !a.IsDeleted)
            .ToListAsync(ct);

        if (allocations.Count == 0) return;

        // Distinct ids keep the Contains filter short when several allocations settle the same
        // invoice.
        var invoiceIds = allocations.Select(a => a.InvoiceId).Distinct().ToList();

        var invoices = await _unitOfWork.Repository<Invoice>().Query()
            .Where(x => invoiceIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, ct);

        // Reverse LIFO — last payments first
        foreach (var allocation in allocations.OrderByDescending(a => invoices.TryGetValue(a.InvoiceId, out var inv) ? inv.InvoiceDate : DateTime.MinValue).ThenByDescending(a => a.CreatedAt))
        {
            // Each allocation reverts only its own amount, so allocations of 50 and 30 on one
            // invoice revert 80 in total.
            if (invoices.TryGetValue(allocation.InvoiceId, out var invoice))
            {
                invoice.RevertSettlement(allocation.Amount);
                _unitOfWork.Repository<Invoice>().Update(invoice);
            }

            allocation.SoftDelete();
            _unitOfWork.Repository<InvoicePaymentAllocation>().Update(allocation);
        }
    }

    public async Task CreateExpenseEntryAsync(Expense expense, CancellationToken ct)
    {
        // This is resolved before the balance check because the same account id feeds both the
        // balance sum and the credit line.
        var cashAccountId = await GetAccountIdAsync("1100", ct);

        // ── Cash-Awareness Gate ──────────────────────────────────────────
        // Query cash balance in the expense's own currency.
        // If insufficient → throw InvalidOperationException.
        var isUsdExpense = expense.Currency == "USD";
        // The amount is compared and booked in the expense's own currency without conversion. Any
        // currency other than USD is summed and posted in the IQD columns.
        var requestedAmount = expense.AmountInCurrency;

        // AsNoTracking fits here because the lines are only summed and never changed.
        var cashBalanceQuery = _unitOfWork.Repository<JournalEntryLine>().Query()
            .AsNoTracking()
            .Where(l => l.AccountId == cashAccountId);

        decimal availableBalance;
        if (isUsdExpense)
        {
            availableBalance = await cashBalanceQuery
                .SumAsync(l => l.DebitUSD - l.CreditUSD, ct);
        }
        else
        {
            availableBalance = await cashBalanceQuery
                .SumAsync(l => l.DebitIQD - l.CreditIQD, ct);
        }

        // If the balance is 500 USD, a request of 500 passes, while 500.01 throws before any entry
        // is created.
        if (requestedAmount > availableBalance)
            throw new InvalidOperationException(
                $"رصيد الصندوق غير كافٍ لتسجيل المصروف. " +
                $"المطلوب: {requestedAmount:N2} {expense.Currency} | " +
                $"المتوفر: {availableBalance:N2} {expense.Currency}");

        // 2. Create Journal Entry with proper Description and SourceType
        // Determine if this expense should be categorized as OwnerWithdrawal
        var isOwnerWithdrawal = ExpenseAccountRouting.IsOwnerWithdrawal(expense.Category);
        // The entry number uses the first 8 characters of the expense Guid's string form.
        var entryNumber = $"EXP-{expense.Id.ToString().Substring(0, 8)}";
        var description = isOwnerWithdrawal 
            ? $"سحب شخصي للمالك: {expense.Category}"
            : $"مصروف: {expense.Category}";
        
        var entry = new JournalEntry(
            entryNumber,
            description,
            isOwnerWithdrawal ? "OwnerWithdrawal" : "Expense"
        );
        entry.SetEntryDate(expense.ExpenseDate);

        // Route to the correct expense account
        var expenseAccountId = await GetAccountIdAsync(ExpenseAccountRouting.ResolveAccountCode(expense.Category), ct);

        // Debit Expense in the SAME currency as the cash being paid out
        // This keeps the accounting equation balanced: debit = credit in correct currency
        entry.AddLine(
            expenseAccountId,
            debitUSD:  isUsdExpense ? requestedAmount : 0m,
            creditUSD: 0m,
            debitIQD:  isUsdExpense ? 0m : requestedAmount,
            creditIQD: 0m,
            debitEUR: 0m, creditEUR: 0m,
            debitGold: 0m, creditGold: 0m,
            karat: 21,
            purity: 875,
            description: expense.Notes ?? expense.Category);

        // Credit Cash (Reduce asset in the same currency)
        entry.AddLine(
            cashAccountId,
            debitUSD:  0m,
            creditUSD: isUsdExpense ? requestedAmount : 0m,
            debitIQD:  0m,
            creditIQD: isUsdExpense ? 0m : requestedAmount,
            debitEUR: 0m, creditEUR: 0m,
            debitGold: 0m, creditGold: 0m,
            karat: 21,
            purity: 875,
            description: isUsdExpense ? "دفع مصروفات نقدية (دولار)" : "دفع مصروفات نقدية (دينار)");

        // The check runs before AddAsync, so an entry that fails validation is never staged. Both
        // lines carry requestedAmount in the same column pair, so debit equals credit.
        entry.ValidateBalance();
        await _unitOfWork.Repository<JournalEntry>().AddAsync(entry);
    }
}
