/*
 * Processes a sales return against one invoice as a single serializable transaction. Handle first
 * checks the role, the refund amounts, the daily closure and the invoice's items. It then works
 * out how much of the refund is paid in cash and, if the cash account exists, checks that its
 * balance covers that amount. Next it puts each returned piece back into stock or the scrap vault,
 * records a return receipt and reverses payment allocations from newest to oldest. Accounting
 * entries and SaveChanges come before the commit, and any failure rolls the transaction back.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Runtime.ExceptionServices;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Common;
using ZalvoFen.Application.Features.Accounting;

namespace ZalvoFen.Application.Features.Sales;

/// <summary>
/// معالجة طلب إرجاع فاتورة مبيعات
/// </summary>
public class ProcessReturnHandler : IRequestHandler<ProcessReturnCommand, string>
{
    /// <summary>
    /// Unit of work shared by every repository call below, so all reads and writes go through the
    /// one transaction opened in Handle.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAccountingEngine _accountingEngine;
    private readonly IAuthorizationService _auth;

    public ProcessReturnHandler(IUnitOfWork unitOfWork, IAccountingEngine accountingEngine, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _accountingEngine = accountingEngine;
        _auth = auth;
    }

    /// <summary>
    /// Returns the return receipt number from the request only after the commit succeeds; every
    /// validation failure throws InvalidOperationException.
    /// </summary>
    public async Task<string> Handle(ProcessReturnCommand request, CancellationToken cancellationToken)
    {
        // 🛡️ Authorization: Admin-only (Employee cannot refund)
        _auth.RequireRole(UserRole.Admin);

        // 🛡️ SECURITY: Validate refund amounts are non-negative and internally consistent
        if (request.TotalRefundAmount < 0 || request.AmountPaid < 0)
            throw new InvalidOperationException("لا يمكن أن تكون المبالغ المرتجعة سالبة.");

        // Decimal sums must match exactly. An empty ReturnedItems list sums to 0, so it only
        // passes when TotalRefundAmount is also 0.
        var computedTotalRefund = request.ReturnedItems.Sum(x => x.RefundAmount);
        if (request.TotalRefundAmount != computedTotalRefund)
            throw new InvalidOperationException($"إجمالي المبلغ المسترجع ({request.TotalRefundAmount:N2}) لا يطابق مجموع مبالغ القطع المسترجعة ({computedTotalRefund:N2}).");

        foreach (var itemInfo in request.ReturnedItems)
        {
            if (itemInfo.RefundAmount < 0 || itemInfo.Weight < 0)
                throw new InvalidOperationException("لا يمكن أن يحتوي المرتجع على أوزان أو مبالغ سالبة.");
        }

        // التحقق من إغلاق اليوم
        if (await Common.DailyClosureGuard.IsTodayClosedAsync(_unitOfWork, cancellationToken))
            throw new InvalidOperationException("لا يمكن تنفيذ المرتجع لأن الصندوق مغلق لهذا اليوم.");

        // بدء معاملة
        await _unitOfWork.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);

        // Every exception from here on rolls back the transaction begun above and is then
        // rethrown.
        try
        {
            // جلب الفاتورة الأصلية مع قطعها
            var invoice = await _unitOfWork.Repository<Invoice>()
                .Query()
                .Include(x => x.SaleItems)
                .FirstOrDefaultAsync(x => x.Id == request.InvoiceId, cancellationToken);

            // Soft-deleted invoices are rejected in the same way as missing ones.
            if (invoice == null || invoice.IsDeleted)
                throw new InvalidOperationException($"الفاتورة {request.InvoiceId} غير موجودة أو تم إلغاؤها مسبقاً.");

            if (invoice.IsReturned)
                throw new InvalidOperationException("هذه الفاتورة تم إرجاعها مسبقاً بالكامل ولا يمكن إجراء مرتجع عليها.");

            // 🛡️ فحص السقف
            decimal maxRefundable = invoice.ActiveGrandTotal;
            // The total is capped by the invoice's active grand total, and each piece is capped
            // again below by its own sale amount.
            if (request.TotalRefundAmount > maxRefundable)
                throw new InvalidOperationException($"المبلغ المسترجع ({request.TotalRefundAmount:N2}) يتجاوز الحد الأقصى المسموح به ({maxRefundable:N2}) للفاتورة.");

            // 🛡️ التحقق من صحة الأصناف المرتجعة
            foreach (var itemInfo in request.ReturnedItems)
            {
                // Pieces are matched by GoldItemId against the first sale item that carries it.
                var invoiceItem = invoice.SaleItems.FirstOrDefault(x => x.GoldItemId == itemInfo.ItemId);
                if (invoiceItem == null)
                    throw new InvalidOperationException("القطعة المحددة غير موجودة في الفاتورة المحددة.");

                if (invoiceItem.IsReturned)
                    throw new InvalidOperationException("القطعة تم إرجاعها مسبقاً ولا يمكن إرجاعها مرة أخرى.");

                if (itemInfo.RefundAmount > invoiceItem.TotalAmount)
                    throw new InvalidOperationException($"المبلغ المسترجع للقطعة ({itemInfo.RefundAmount:N2}) يتجاوز قيمة القطة الأصلية ({invoiceItem.TotalAmount:N2}).");
            }

            // الحد الأقصى للنقد (Hard-Cap)
            decimal cashRefundAmount = await CalculateCashRefundAsync(invoice, request, cancellationToken);

            // التحقق من السيولة النقدية في الصندوق (Cash Balance Validation)
            if (cashRefundAmount > 0)
            {
                // Any currency other than "USD" is checked against the IQD debit and credit
                // columns.
                bool isUsd = invoice.InvoiceCurrency == "USD";

                var cashAccount = await _unitOfWork.Repository<ChartOfAccount>().Query()
                    .FirstOrDefaultAsync(a => a.AccountCode == AccountCodes.Cash, cancellationToken);

                // When no account has the cash code, the balance check is skipped and the return
                // goes ahead.
                if (cashAccount != null)
                {
                    // The balance is the sum of debits minus credits across every journal line
                    // ever posted to the cash account in that currency.
                    decimal balance = isUsd
                        ? await _unitOfWork.Repository<JournalEntryLine>().Query().AsNoTracking()
                            .Where(l => l.AccountId == cashAccount.Id)
                            .SumAsync(l => l.DebitUSD - l.CreditUSD, cancellationToken)
                        : await _unitOfWork.Repository<JournalEntryLine>().Query().AsNoTracking()
                            .Where(l => l.AccountId == cashAccount.Id)
                            .SumAsync(l => l.DebitIQD - l.CreditIQD, cancellationToken);

                    if (cashRefundAmount > balance)
                        throw new InvalidOperationException($"رصيد الصندوق غير كافٍ لصرف مبلغ الاسترداد النقدي. المطلوب: {cashRefundAmount:N2} {invoice.InvoiceCurrency} | المتوفر: {balance:N2} {invoice.InvoiceCurrency}");
                }
            }

            var returnReceipt = new ReturnReceipt(
                request.InvoiceId,
                request.ReturnReceiptNumber,
                request.TotalRefundAmount,
                request.PaymentMethod,
                cashRefundAmount);

            // The existence and returned-state checks repeat inside the marking loop. A piece
            // named twice in the request is therefore judged against the state the earlier
            // iteration left, not only the state loaded from the database.
            foreach (var itemInfo in request.ReturnedItems)
            {
                var invoiceItem = invoice.SaleItems.FirstOrDefault(x => x.GoldItemId == itemInfo.ItemId);
                if (invoiceItem != null)
                {
                    if (invoiceItem.IsReturned)
                        throw new InvalidOperationException("القطعة تم إرجاعها مسبقاً ولا يمكن إرجاعها مرة أخرى.");
                    invoiceItem.MarkAsReturned();
                }
                else
                {
                    throw new InvalidOperationException("القطعة المحددة غير موجودة في الفاتورة المحددة. تم رفض المرتجع.");
                }

                var goldItem = await _unitOfWork.Repository<GoldItem>().GetByIdAsync(itemInfo.ItemId);

                // With a target bulk item, the weight is restocked into that item instead, and a
                // non-bulk original piece stays Sold.
                if (itemInfo.TargetBulkItemId.HasValue)
                {
                    var bulkItem = await _unitOfWork.Repository<GoldItem>().GetByIdAsync(itemInfo.TargetBulkItemId.Value);
                    if (bulkItem == null) throw new Exception($"Bulk Item {itemInfo.TargetBulkItemId.Value} not found.");

                    if (bulkItem.LocationStatus == LocationStatus.Archived)
                        bulkItem.PrepareForRestock();

                    bulkItem.AddBulkRestock(itemInfo.PiecesCount, invoiceItem.Weight, invoiceItem.Weight, 0, 0, true);

                    if (goldItem != null && !goldItem.IsBulkItem)
                        goldItem.UpdateStatus(LocationStatus.Sold);
                }
                else if (goldItem != null)
                {
                    if (goldItem.IsBulkItem)
                    {
                        if (goldItem.LocationStatus == LocationStatus.Archived)
                            goldItem.PrepareForRestock();

                        goldItem.AddBulkRestock(itemInfo.PiecesCount, invoiceItem.Weight, invoiceItem.Weight, 0, 0, true);
                    }
                    else
                    {
                        // A scrapped piece stays Sold and its weight goes into the scrap vault as
                        // a new transaction. Any other single piece goes back to the showroom.
                        goldItem.UpdateStatus(itemInfo.IsScrap ? LocationStatus.Sold : LocationStatus.InShowroom);

                        if (itemInfo.IsScrap)
                        {
                            var scrapTx = new ScrapVaultTransaction(
                                goldItem.Karat, goldItem.Purity, invoiceItem.Weight,
                                "مقبوضات مرتجع (كسر)",
                                "مرتجع: " + request.ReturnReceiptNumber);
                            await _unitOfWork.Repository<ScrapVaultTransaction>().AddAsync(scrapTx);
                        }
                    }
                }

                // These fallbacks apply only when the gold item was not found. 0.875 equals 21/24.
                int itemKarat = goldItem?.Karat ?? 21;
                decimal itemPurity = goldItem?.Purity ?? 0.875m;

                returnReceipt.AddItem(itemInfo.ItemId, invoiceItem.Weight, itemInfo.RefundAmount, itemKarat, itemPurity);
            }

            // The invoice is marked fully returned only once every sale item is returned,
            // including items returned by earlier receipts.
            if (invoice.SaleItems.All(x => x.IsReturned))
            {
                invoice.MarkAsReturned();
            }

            // Called on both full and partial returns, with the cash portion only.
            invoice.ApplyPartialReturn(cashRefundAmount);

            if (cashRefundAmount > 0)
            {
                var allocations = await _unitOfWork.Repository<InvoicePaymentAllocation>()
                    .Query()
                    .Where(a => a.InvoiceId == invoice.Id)
                    .OrderByDescending(a => a.CreatedAt)
                    .ToListAsync(cancellationToken);

                // Example: with 300 to reverse and allocations newest-first of 200 and 500, the
                // 200 one is deleted and the 500 one is reduced by the remaining 100.
                decimal remainingAmountToReverse = cashRefundAmount;
                foreach (var allocation in allocations)
                {
                    if (remainingAmountToReverse <= 0) break;

                    if (allocation.Amount <= remainingAmountToReverse)
                    {
                        remainingAmountToReverse -= allocation.Amount;
                        _unitOfWork.Repository<InvoicePaymentAllocation>().Delete(allocation);
                    }
                    else
                    {
                        allocation.ReduceAmount(remainingAmountToReverse);
                        remainingAmountToReverse = 0;
                        _unitOfWork.Repository<InvoicePaymentAllocation>().Update(allocation);
                    }
                }
            }

            _unitOfWork.Repository<Invoice>().Update(invoice);

            await _unitOfWork.Repository<ReturnReceipt>().AddAsync(returnReceipt);
            // Accounting is recorded before SaveChanges so that its changes are saved and
            // committed together with the receipt.
            await _accountingEngine.RecordSalesReturnAsync(returnReceipt, request.IsFullRefund, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            await _unitOfWork.CommitTransactionAsync(cancellationToken);

            return request.ReturnReceiptNumber;
        }
        catch (Exception ex)
        {
            // Errors from the rollback are swallowed so that the original exception is the one
            // that surfaces.
            try { await _unitOfWork.RollbackTransactionAsync(cancellationToken); } catch { }
            // Rethrows with the original stack trace kept.
            ExceptionDispatchInfo.Capture(ex).Throw();
            throw; // unreachable - satisfies compiler
        }
    }

    /// <summary>
    /// Returns 0 unless the payment method is one of the two cash labels and the refund is
    /// positive. Otherwise the cash portion is capped by the cash actually paid, less whatever the
    /// customer still owes after this return.
    /// </summary>
    private async Task<decimal> CalculateCashRefundAsync(Invoice invoice, ProcessReturnCommand request, CancellationToken cancellationToken)
    {
        // Non-cash methods give a cash portion of 0, so the cash balance check and the allocation
        // reversal in Handle are skipped.
        if (!(request.PaymentMethod == "نقدي" || request.PaymentMethod == "Cash") || request.TotalRefundAmount <= 0)
            return 0;

        // استخدام وثائق القيد المحاسبي لجلب المبالغ اللحظية
        var cashDebits = await _unitOfWork.Repository<JournalEntryLine>().Query()
            .AsNoTracking()
            .Where(l =>
                l.JournalEntry.ReferenceNumber == invoice.InvoiceNumber &&
                l.JournalEntry.Source == "CompositeSale" &&
                l.Account.AccountCode == AccountCodes.SalesDiscount)
            .SumAsync(l => (decimal?)(l.DebitIQD + l.DebitUSD), cancellationToken) ?? 0m;

        // Never negative: if the discount exceeds those debits, the value is 0.
        decimal maxCashAtSaleTime = Math.Max(0, cashDebits - invoice.DiscountAmount);

        var previousRefundsList = await _unitOfWork.Repository<ReturnReceipt>()
            .Query()
            .AsNoTracking()
            .Where(r => r.OriginalInvoiceId == invoice.Id)
            .Select(r => new { r.TotalRefundAmount, r.AmountPaid })
            .ToListAsync(cancellationToken);

        decimal totalAmountPaidRefunded = previousRefundsList.Sum(r => r.AmountPaid);

        // Paid cash is reduced by earlier cash refunds only when it exceeds the active grand total
        // and some earlier refund paid out cash.
        decimal originalAmountPaid = invoice.AmountPaid;
        if (originalAmountPaid > invoice.ActiveGrandTotal && totalAmountPaidRefunded > 0)
            originalAmountPaid = Math.Max(0, originalAmountPaid - totalAmountPaidRefunded);

        decimal maxCashRefundable = Math.Max(0, originalAmountPaid - maxCashAtSaleTime);

        // What the customer would still owe after this refund; cash refunded first has to cover
        // that debt.
        decimal accountReceivableRemaining = Math.Max(0, invoice.ActiveGrandTotal - maxCashAtSaleTime - request.TotalRefundAmount);
        decimal maxCashAfterSettleDebt = Math.Max(0, maxCashRefundable - accountReceivableRemaining);

        // Example: paid 1000, grand total 1000, no earlier refunds and zero discount lines give a
        // limit of 1000. A refund of 300 leaves 700 owed, so 300 can be cash. With only 400 paid,
        // 400 minus 700 owed clamps to 0 cash.
        decimal cashRefundAmount = Math.Min(request.TotalRefundAmount, maxCashAfterSettleDebt);

        // A positive AmountPaid in the request caps the cash further; 0 means no extra cap.
        if (request.AmountPaid > 0)
            cashRefundAmount = Math.Min(cashRefundAmount, request.AmountPaid);

        return cashRefundAmount;
    }
}
