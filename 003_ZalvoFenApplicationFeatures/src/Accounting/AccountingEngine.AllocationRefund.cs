/*
 * Reverses the cash effect of the payments allocated to an invoice when that invoice is cancelled.
 * ReverseAllocationPostingAsync loads the invoice's live allocations and looks up each one's
 * payment journal entry. It throws if that entry carries gold or EUR amounts; otherwise it posts a
 * refund entry between the receivable and cash accounts. Two reference lookups let a repeat run
 * skip posting while still reverting the invoice settlement and soft-deleting the allocation. All
 * changes are staged through the unit of work, and nothing here saves them.
 */
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Accounting;

public partial class AccountingEngine : IAccountingEngine
{
    public async Task ReverseAllocationPostingAsync(Invoice invoice, string reason, CancellationToken ct)
    {
        var allocations = await _unitOfWork.Repository<InvoicePaymentAllocation>().Query()
            .Where(a => a.InvoiceId == invoice.Id && !a.IsDeleted)
            .ToListAsync(ct);

        // No live allocations means nothing was paid against the invoice, so the invoice is left
        // untouched.
        if (allocations.Count == 0) return;

        var cashAccountId = await GetAccountIdAsync("1100", ct);
        var receivableAccountId = await GetAccountIdAsync("1200", ct);

        // Newest allocations are reversed first.
        foreach (var allocation in allocations.OrderByDescending(a => a.CreatedAt))
        {
            var payEntry = await _unitOfWork.Repository<JournalEntry>().Query()
                .Include(j => j.Lines)
                .FirstOrDefaultAsync(j => j.Id == allocation.JournalEntryId, ct);

            if (payEntry != null)
            {
                // Either throw aborts the loop partway, and allocations handled in earlier
                // iterations remain staged only in the unit of work.
                if (payEntry.Lines.Any(l => l.DebitGold > 0 || l.CreditGold > 0))
                {
                    throw new InvalidOperationException($"لا يمكن إلغاء الفاتورة من الأرشيف: الدفعة المسددة ({allocation.PaymentReference}) تحتوي على ذهب كسر. يرجى مراجعة شاشة المرتجعات.");
                }
                if (payEntry.Lines.Any(l => l.DebitEUR > 0 || l.CreditEUR > 0))
                {
                    throw new InvalidOperationException($"لا يمكن إلغاء الفاتورة من الأرشيف: الدفعة المسددة ({allocation.PaymentReference}) تحتوي على عملة اليورو. يرجى مراجعة الإدارة المالية.");
                }
            }

            var payReversalRef = $"Reversal of {allocation.PaymentReference}";
            // The existence check below compares against this truncated text, so a long payment
            // reference is matched the same way each run.
            if (payReversalRef.Length > 50) payReversalRef = payReversalRef.Substring(0, 50);

            var payReversalExists = await _unitOfWork.Repository<JournalEntry>().Query().AsNoTracking().AnyAsync(x => x.ReferenceNumber == payReversalRef, ct);
            // An existing entry under this reference counts as already refunded, so only the
            // settlement and allocation are undone and no new entry is posted.
            if (payReversalExists)
            {
                invoice.RevertSettlement(allocation.Amount);
                allocation.SoftDelete();
                _unitOfWork.Repository<InvoicePaymentAllocation>().Update(allocation);
                continue;
            }

            // The payment counts as USD when the invoice is in USD, or when the payment entry
            // debited cash in USD with no IQD on that line. In that case the IQD refund amount is
            // zero.
            var isUsdPayment = string.Equals(invoice.InvoiceCurrency, "USD", StringComparison.OrdinalIgnoreCase) || (payEntry?.Lines.Any(l => l.AccountId == cashAccountId && l.DebitUSD > 0 && l.DebitIQD == 0) ?? false);
            var cashIqdAmount = isUsdPayment ? 0m : allocation.Amount;
            decimal refundUsdAmount = 0m;

            if (isUsdPayment)
            {
                // When the payment entry is missing, both totals are zero and no USD amount is
                // derived.
                decimal totalCreditIqd = payEntry?.Lines.Where(l => l.AccountId == receivableAccountId).Sum(l => l.CreditIQD) ?? 0m;
                decimal totalDebitUsd = payEntry?.Lines.Where(l => l.AccountId == cashAccountId).Sum(l => l.DebitUSD) ?? 0m;

                if (totalCreditIqd > 0 && totalDebitUsd > 0)
                {
                    // The allocation is converted at the rate the payment used. For example, an
                    // allocation of 150,000 IQD, a receivable credit of 300,000 IQD and a cash
                    // debit of 200 USD give 150000 × 200 / 300000 = 100.00 USD.
                    refundUsdAmount = Math.Round(allocation.Amount * totalDebitUsd / totalCreditIqd, 2);
                }
                else if (totalDebitUsd > 0)
                {
                    // Without an IQD credit to scale by, the whole USD cash debit is refunded.
                    refundUsdAmount = totalDebitUsd;
                }
            }

            // The reference is keyed on the allocation id, so a rerun finds this entry and skips
            // reposting.
            var refundRef = $"REF-ALLOC-{allocation.Id:N}";
            var refundExists = await _unitOfWork.Repository<JournalEntry>().Query().AsNoTracking().AnyAsync(x => x.ReferenceNumber == refundRef, ct);
            if (refundExists)
            {
                invoice.RevertSettlement(allocation.Amount);
                allocation.SoftDelete();
                _unitOfWork.Repository<InvoicePaymentAllocation>().Update(allocation);
                continue;
            }

            var entryDescription = $"استرداد نقدي لدفعة مسددة على الفاتورة {invoice.InvoiceNumber} - مرجع: {allocation.PaymentReference} - {reason}".Trim();

            var refundEntry = new JournalEntry(refundRef, entryDescription, "AllocationRefund");

            // The receivable line and the cash line carry the same amounts in mirrored positions.
            refundEntry.AddLine(
                receivableAccountId,
                cashIqdAmount,
                0m,
                refundUsdAmount,
                0m,
                0m,
                0m,
                0m,
                0m,
                karat: 21,
                purity: 875m,
                description: $"إلغاء أثر دفعة لاحقة للزبون: {invoice.CustomerName}",
                entityId: invoice.CustomerId
            );

            refundEntry.AddLine(
                cashAccountId,
                0m,
                cashIqdAmount,
                0m,
                refundUsdAmount,
                0m,
                0m,
                0m,
                0m,
                karat: 21,
                purity: 875m,
                description: $"صرف استرداد نقدي للزبون: {invoice.CustomerName}"
            );

            // This check runs before the entry is added and before the settlement and allocation
            // are changed.
            refundEntry.ValidateBalance();
            await _unitOfWork.Repository<JournalEntry>().AddAsync(refundEntry);
            invoice.RevertSettlement(allocation.Amount);
            allocation.SoftDelete();
            _unitOfWork.Repository<InvoicePaymentAllocation>().Update(allocation);
        }

        // The invoice is updated once, after every allocation has reverted its share of the
        // settlement.
        _unitOfWork.Repository<Invoice>().Update(invoice);
    }
}
