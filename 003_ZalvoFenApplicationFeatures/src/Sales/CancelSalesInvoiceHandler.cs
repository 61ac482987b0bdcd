/*
 * Cancels a sales invoice from the archive inside one serializable transaction. It first requires
 * the Admin role, a non-blank reason and an open day. Then it loads the invoice and refuses if the
 * paid amount changed since confirmation, or if the invoice is in a Z report, has any return,
 * scrap-gold or EUR payments, cross-currency cash lines, or later allocations that are USD, gold,
 * EUR, clearing-account or mismatched-currency. Otherwise it replays the invoice's stock-movement
 * audit logs to restore pieces and trays, falls back to the sale items for the rest, soft-deletes
 * linked scrap receipts, reverses the sale, allocation and shrinkage journal entries, and
 * soft-deletes the items and invoice before saving and committing. Any exception rolls the
 * transaction back and is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalvoFen.Application.Common;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Sales;

/// <summary>
/// Returns true only after a committed cancellation; every refusal is an InvalidOperationException,
/// never a false result.
/// </summary>
public class CancelSalesInvoiceHandler : IRequestHandler<CancelSalesInvoiceCommand, bool>
{
    /// <summary>
    /// Supplies the repositories and the transaction, so the repository reads and writes below
    /// share the serializable transaction opened in Handle.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAccountingEngine _accountingEngine;
    private readonly IAuthorizationService _auth;

    public CancelSalesInvoiceHandler(IUnitOfWork unitOfWork, IAccountingEngine accountingEngine, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _accountingEngine = accountingEngine;
        _auth = auth;
    }

    /// <summary>
    /// Role, reason and closure checks run before the transaction begins, so those refusals need no
    /// rollback.
    /// </summary>
    public async Task<bool> Handle(CancelSalesInvoiceCommand request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(Domain.Enums.UserRole.Admin);

        if (string.IsNullOrWhiteSpace(request.Reason))
            throw new InvalidOperationException("يجب إدخال سبب الإلغاء.");

        // A closed day blocks cancellation whatever the state of the invoice.
        if (await DailyClosureGuard.IsTodayClosedAsync(_unitOfWork, cancellationToken))
            throw new InvalidOperationException("لا يمكن إلغاء الفاتورة لأن الصندوق مغلق لهذا اليوم.");

        // بدء المعاملة قبل القراءة داخلها، والعزل Serializable لمنع قراءة لم تُلتزم.
        await _unitOfWork.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken);

        // Everything up to the commit is inside this try, so any refusal or failure thrown below
        // reaches the rollback in the catch.
        try
        {
            // SaleItems are included because the return check, the restocking loop and the final
            // soft-delete all read them.
            var invoice = await _unitOfWork.Repository<Invoice>()
                .Query()
                .Include(x => x.SaleItems)
                .FirstOrDefaultAsync(x => x.Id == request.InvoiceId, cancellationToken);

            if (invoice is null || invoice.IsDeleted)
                throw new InvalidOperationException("الفاتورة غير موجودة أو تم إلغاؤها مسبقاً.");

            // Tolerance is 0.01: AmountPaid 100.00 against an expected 100.009 passes, against
            // 100.02 it throws; a null expected amount skips the check.
            if (request.ExpectedRefundAmount.HasValue && Math.Abs(invoice.AmountPaid - request.ExpectedRefundAmount.Value) > 0.01m)
            {
                throw new InvalidOperationException($"تغيرت مدفوعات الفاتورة منذ عرض نافذة التأكيد (المبلغ الفعلي: {invoice.AmountPaid:N2}، المبلغ المقر: {request.ExpectedRefundAmount.Value:N2}). يرجى إعادة فحص الفاتورة من الأرشيف والمحاولة مجدداً.");
            }

            // لا يجوز إلغاء فاتورة ضُمّت إلى Z-Report (فاتورة تاريخية + التقرير لا يُعاد حسابه).
            if (invoice.IsIncludedInZReport)
                throw new InvalidOperationException("لا يمكن إلغاء فاتورة تم ضمها إلى تقرير الصندوق (Z Report).");

            // التحقق من وجود مرتجع جزئي أو كلي مستقل مرتبط بهذه الفاتورة (حماية مزدوجة)
            bool hasReturn = invoice.IsReturned || invoice.SaleItems.Any(x => x.IsReturned);
            // The return-receipt query runs only when neither the invoice nor any sale item is
            // flagged returned, since a true flag already decides the result.
            if (!hasReturn)
            {
                hasReturn = await _unitOfWork.Repository<ReturnReceipt>().Query()
                    .AnyAsync(r => r.OriginalInvoiceId == invoice.Id && !r.IsDeleted, cancellationToken);
            }

            if (hasReturn)
                throw new InvalidOperationException("لا يمكن إلغاء هذه الفاتورة من الأرشيف لوجود مرتجع (كلي أو جزئي) مسجل عليها مسبقاً. تم منع الإلغاء لحماية المخزون والقيود ودفتر الأستاذ من التكرار أو التلاعب، ويرجى استخدام شاشة المرتجعات الرسمية.");

            // لا يجوز الإلغاء إذا دُفع مبلغ بذهب كسر لأجل هذه الفاتورة
            var hasReceivedScrap = await _unitOfWork.Repository<ScrapVaultTransaction>().Query()
                .AnyAsync(x => x.Reference == string.Format("فاتورة: {0}", invoice.InvoiceNumber) && x.TransactionType == "استلام كسر مبيعات" && !x.IsDeleted, cancellationToken);

            // The match uses the reference text built from the invoice number plus the sales-scrap
            // type, and ignores soft-deleted receipts.
            if (hasReceivedScrap)
                throw new InvalidOperationException("لا يمكن إلغاء هذه الفاتورة من الأرشيف لأنها تتضمن دفعات بذهب كسر. يرجى استخدام شاشة المرتجعات الرسمية لمعالجة أوزان الذهب المسترجع بدقة.");

            // يُمنع الإلغاء من الأرشيف إذا تضمنت قيود الفاتورة دفعات بعملة اليورو.
            var saleJournalEntries = await _unitOfWork.Repository<JournalEntry>()
                .Query()
                .Include(x => x.Lines)
                .Where(x => x.ReferenceNumber == invoice.InvoiceNumber && (x.Source == "Sales" || x.Source == "CompositeSale"))
                .ToListAsync(cancellationToken);

            // Any EUR debit or credit on any line of the Sales or CompositeSale entries blocks the
            // cancellation.
            if (saleJournalEntries.Any(j => j.Lines.Any(l => l.DebitEUR > 0 || l.CreditEUR > 0)))
                throw new InvalidOperationException("لا يمكن إلغاء هذه الفاتورة من الأرشيف لاحتوائها على دفعات بعملة اليورو. يرجى مراجعة الإدارة المالية.");

            // تحديد عملة الفاتورة قبل القبول بأي قيد مدفوعات.
            var cashAccount = await _unitOfWork.Repository<ChartOfAccount>().Query().FirstOrDefaultAsync(a => a.AccountCode == AccountCodes.Cash, cancellationToken);
            // When no account has the cash code the ID stays null and every cash-line currency
            // check below is skipped.
            Guid? cashAccountId = cashAccount?.Id;

            var clearingAccount = await _unitOfWork.Repository<ChartOfAccount>().Query().FirstOrDefaultAsync(a => a.AccountCode == AccountCodes.ClearingAccount, cancellationToken);
            Guid? clearingAccountId = clearingAccount?.Id;

            // Comparison ignores case; any other currency, including null, takes the non-USD
            // branch.
            bool isUsd = string.Equals(invoice.InvoiceCurrency, "USD", StringComparison.OrdinalIgnoreCase);
            if (cashAccountId.HasValue)
            {
                if (isUsd)
                {
                    // For a USD invoice, any IQD amount on the cash account in its sale entries
                    // marks a dinar payment and is refused.
                    if (saleJournalEntries.Any(j => j.Lines.Any(l => l.AccountId == cashAccountId.Value && (l.DebitIQD > 0 || l.CreditIQD > 0))))
                        throw new InvalidOperationException("لا يمكن إلغاء الفاتورة من الأرشيف لوجود دفعات مسددة بالدينار على فاتورة بالدولار (تحويل عملات). يرجى استخدام شاشة المرتجعات الرسمية.");
                }
                else
                {
                    if (saleJournalEntries.Any(j => j.Lines.Any(l => l.AccountId == cashAccountId.Value && (l.DebitUSD > 0 || l.CreditUSD > 0))))
                        throw new InvalidOperationException("لا يمكن إلغاء الفاتورة من الأرشيف لوجود دفعات مسددة بالدولار على فاتورة بالدينار (تحويل عملات). يرجى استخدام شاشة المرتجعات الرسمية.");
                }
            }

            // فحص الدفعات اللاحقة المسجلة على هذه الفاتورة من شاشة ديون الزبائن.
            var allocations = await _unitOfWork.Repository<InvoicePaymentAllocation>()
                .Query().Where(a => a.InvoiceId == invoice.Id && !a.IsDeleted).ToListAsync(cancellationToken);

            // Later allocations on a USD invoice are refused outright; for other invoices their
            // journal entries are loaded and inspected.
            if (allocations.Count > 0)
            {
                if (isUsd)
                {
                    throw new InvalidOperationException("لا يمكن إلغاء الفاتورة من الأرشيف لوجود دفعات لاحقة على فاتورة بالدولار. يرجى استخدام شاشة المرتجعات الرسمية لمعالجة أسعار الصرف بدقة.");
                }

                // Several allocations can point at one journal entry, so IDs are de-duplicated
                // before loading.
                var allocJeIds = allocations.Select(a => a.JournalEntryId).Distinct().ToList();
                var allocJes = await _unitOfWork.Repository<JournalEntry>().Query()
                    .Include(x => x.Lines)
                    .Where(x => allocJeIds.Contains(x.Id))
                    .ToListAsync(cancellationToken);

                if (allocJes.Any(j => j.Lines.Any(l => l.DebitGold > 0 || l.CreditGold > 0)))
                    throw new InvalidOperationException("لا يمكن إلغاء الفاتورة من الأرشيف لأنها تحتوي على دفعات لاحقة مسددة بذهب كسر. يرجى مراجعة شاشة ديون الزبائن والمرتجعات.");

                if (allocJes.Any(j => j.Lines.Any(l => l.DebitEUR > 0 || l.CreditEUR > 0)))
                    throw new InvalidOperationException("لا يمكن إلغاء الفاتورة من الأرشيف لوجود دفعات لاحقة بعملة اليورو. يرجى مراجعة الإدارة المالية.");

                if (clearingAccountId.HasValue)
                {
                    // Any line on the clearing account, whatever its amount, counts as a
                    // cross-currency payment.
                    if (allocJes.Any(j => j.Lines.Any(l => l.AccountId == clearingAccountId.Value)))
                        throw new InvalidOperationException("لا يمكن إلغاء الفاتورة من الأرشيف لوجود دفعات مسددة بعملة مختلفة عن عملة الفاتورة (تحويل عملات). يرجى استخدام شاشة المرتجعات الرسمية لإجراء التسوية بدقة.");
                }

                if (cashAccountId.HasValue)
                {
                    // Only non-USD invoices reach this point, so a USD amount on the cash account
                    // means a currency mismatch.
                    if (allocJes.Any(j => j.Lines.Any(l => l.AccountId == cashAccountId.Value && (l.DebitUSD > 0 || l.CreditUSD > 0))))
                        throw new InvalidOperationException("لا يمكن إلغاء الفاتورة من الأرشيف لوجود دفعات مسددة بالدولار على فاتورة بالدينار (تحويل عملات). يرجى استخدام شاشة المرتجعات الرسمية لإجراء التسوية بدقة.");
                }
            }

            // عناصر الفاتورة والسجل معاً؛ ثم لكل قطعة بيعٌ مباشر قيدُ المسلك المحسوم ومعه الكسرُ المستلم المرتبط.
            var itemIds = invoice.SaleItems.Select(x => x.GoldItemId).Distinct().ToList();

            // Keyed by item ID for the sale-item loop, which uses it for items that had no direct
            // sale movement.
            var goldItemsById = await _unitOfWork.Repository<GoldItem>()
                .Query()
                .Where(x => itemIds.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, cancellationToken);

            // Logs are found by table name and by ActionType holding the invoice number, newest
            // first, so the latest movements are undone first.
            var logs = await _unitOfWork.Repository<AuditLog>()
                .Query()
                .Where(x => x.TableName == InvoiceStockMovementLog.TableName && x.ActionType == invoice.InvoiceNumber)
                .OrderByDescending(x => x.CreatedAt)
                .ToListAsync(cancellationToken);

            // Entries that Parse turns into null are dropped.
            var movements = logs
                .Select(InvoiceStockMovementLog.Parse)
                .Where(m => m != null)
                .Select(m => m!)
                .ToList();

            // Items with a sale-kind movement go here so the sale-item loop skips them instead of
            // restoring them a second time.
            var directPieceIds = new HashSet<Guid>();
            foreach (var movement in movements)
            {
                var item = await _unitOfWork.Repository<GoldItem>().GetByIdAsync(movement.ItemId);
                // A movement whose item no longer exists is skipped together with its scrap
                // transaction IDs.
                if (item == null) continue;
                if (movement.Kind == InvoiceStockMovementLog.SaleKind) directPieceIds.Add(movement.ItemId);

                // Bulk trays get the removed amounts added back; single pieces go back to their
                // recorded before-state.
                if (item.IsBulkItem)
                    RestoreTray(item, movement);
                else
                    RestorePiece(item, movement);

                _unitOfWork.Repository<GoldItem>().Update(item);

                // A null ID list counts as empty; missing or already-deleted scrap transactions
                // are left untouched.
                foreach (var transactionId in movement.ScrapVaultTransactionIds ?? new List<Guid>())
                {
                    var scrap = await _unitOfWork.Repository<ScrapVaultTransaction>().GetByIdAsync(transactionId);
                    if (scrap != null && !scrap.IsDeleted)
                    {
                        scrap.SoftDelete();
                        _unitOfWork.Repository<ScrapVaultTransaction>().Update(scrap);
                    }
                }
            }

            // احتساب الوزن لإعادة تأهيل صينية تاريخيّة لم يُسجَّل وزن سحبها (وزن الإرجاع = قطعة صالحة واحدة).
            foreach (var saleItem in invoice.SaleItems)
            {
                if (directPieceIds.Contains(saleItem.GoldItemId))
                    continue; // قطعة مباشرة: أُعيدت حالتها وCount=1 من المسار أعلاه — لا تُمسّ أوزان الصينية ولا يُنشأ سجل حركة صينية.
                // Items not found in the preloaded dictionary are skipped.
                if (!goldItemsById.TryGetValue(saleItem.GoldItemId, out var item)) continue;
                if (item.IsBulkItem)
                {
                    if (saleItem.Weight <= 0) continue; // لا كمية مستردة سابقة = لا رصيد — ثبات Count=0.
                    // Count is sale weight divided by average piece weight, rounded, and at least
                    // 1. For a tray of 50 g and 10 pieces, a 12 g sale restores round(2.4) = 2
                    // pieces, and a 1 g sale rounds to 0 and is raised to 1. Without pieces or
                    // weight the count stays 1.
                    int restoreCount = 1;
                    if (item.PieceCount > 0 && item.NetWeight > 0)
                    {
                        decimal avgPieceWeight = item.NetWeight / item.PieceCount;
                        if (avgPieceWeight > 0)
                            restoreCount = Math.Max(1, (int)Math.Round(saleItem.Weight / avgPieceWeight));
                    }

                    // A sold tray is put back in the showroom before restocking.
                    if (item.LocationStatus == Domain.Enums.LocationStatus.Sold)
                        item.UpdateStatus(Domain.Enums.LocationStatus.InShowroom);

                    // The sale weight is passed for both weight arguments and zero for the next
                    // two, with reopenIfSold set.
                    item.AddBulkRestock(restoreCount, saleItem.Weight, saleItem.Weight, 0m, 0m, reopenIfSold: true);
                    _unitOfWork.Repository<GoldItem>().Update(item);
                }
                else
                {
                    // A non-bulk item without a direct sale movement only has its status returned
                    // to the showroom.
                    item.UpdateStatus(Domain.Enums.LocationStatus.InShowroom);
                    _unitOfWork.Repository<GoldItem>().Update(item);
                }
            }

            // عكس سجلات استلام الكسر (لمنع عدها مرتين عند إعادة البيع)
            var scrapTransactions = await _unitOfWork.Repository<ScrapVaultTransaction>()
                .Query()
                .Where(x => x.Reference == string.Format("فاتورة: {0}", invoice.InvoiceNumber) && x.TransactionType == "استلام كسر مبيعات")
                .ToListAsync(cancellationToken);
            // This query has no IsDeleted filter, so each matching receipt is soft-deleted here
            // whatever its current state.
            foreach (var scrap in scrapTransactions)
            {
                scrap.SoftDelete();
                _unitOfWork.Repository<ScrapVaultTransaction>().Update(scrap);
            }

            // عكس قيود اليومية المرتبطة بالفاتورة لإبقاء الأستاذ متوازناً
            var saleReversalJeIds = saleJournalEntries.Select(x => x.Id).ToList();
            // Each sale entry loaded earlier is reversed, with a description carrying the invoice
            // number and the trimmed reason.
            foreach (var jeId in saleReversalJeIds)
            {
                await _accountingEngine.ReverseJournalEntryAsync(jeId, $"إلغاء فاتورة المبيعات {invoice.InvoiceNumber} - السبب: {request.Reason.Trim()}", cancellationToken);
            }

            // ثم عكسُ دفعات الفاتورة اللاحقة (مخصصات التسديد) بقيود عكسية.
            await _accountingEngine.RefundInvoiceAllocatedPaymentsAsync(invoice, request.Reason.Trim(), cancellationToken);

            // عكس قيود عجز الصينية المرتبطة بهذه الفاتورة، كي لا يبقى مصروف عجزٍ زائف في P&L.
            var shrinkageTag = AccountingEngine.ShrinkageSourceTag(invoice.InvoiceNumber);
            // Shrinkage entries are matched by InventoryAdjustment source, an SHR- or ADJ-
            // reference prefix and a description ending with the tag derived from the invoice
            // number.
            var shrinkageJeIds = await _unitOfWork.Repository<JournalEntry>().Query()
                .Where(x => x.Source == "InventoryAdjustment" && (x.ReferenceNumber.StartsWith("SHR-") || x.ReferenceNumber.StartsWith("ADJ-")) && x.Description.EndsWith(shrinkageTag))
                .Select(x => x.Id)
                .ToListAsync(cancellationToken);
            foreach (var jeId in shrinkageJeIds)
            {
                await _accountingEngine.ReverseJournalEntryAsync(jeId, $"إلغاء عجز الصينية بسبب إلغاء الفاتورة {invoice.InvoiceNumber}", cancellationToken);
            }

            // حذف بنود المبيعات والفاتورة ليتم استبعادها من التقارير — بعد نجاح العكس
            foreach (var item in invoice.SaleItems)
            {
                // Items and invoice are soft-deleted only after all reversals succeed; any
                // reversal failure throws first and rolls back.
                item.SoftDelete();
            }

            invoice.SoftDelete();
            _unitOfWork.Repository<Invoice>().Update(invoice);

            // تثبيت + إنهاء المعاملة + فكّ التتبّع الجماعيّ بعد الالتزام.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            // Entities are detached only after a successful commit, clearing tracked state for
            // later use of the unit of work.
            await _unitOfWork.CommitTransactionAsync(cancellationToken);
            _unitOfWork.DetachAll();

            return true;
        }
        catch
        {
            // Rollback errors are swallowed so the original exception is the one rethrown to the
            // caller.
            try { await _unitOfWork.RollbackTransactionAsync(cancellationToken); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Only a sale movement changes the piece: gross and net weights and purchase price go back to
    /// the recorded before-values, and null leaves the other details as passed.
    /// </summary>
    private static void RestorePiece(GoldItem gold, InvoiceStockMovement movement)
    {
        if (movement.Kind != InvoiceStockMovementLog.SaleKind) return; // شحنة/استجابة: لا أثر ملموساً على القطعة
        gold.UpdateDetails(
            grossWeight: movement.GrossBefore,
            netWeight: movement.NetBefore,
            karat: null,
            purity: null,
            laborCost: null,
            stoneCost: null,
            profitMargin: null,
            purchasePrice: movement.PurchasePriceBefore);

        // تُعاد القطعة إلى حالتها السابقة إن كانت InVault أو Missing، وإلا إلى الدكان.
        var statusBefore = movement.StatusBefore == Domain.Enums.LocationStatus.InVault || movement.StatusBefore == Domain.Enums.LocationStatus.Missing
            ? movement.StatusBefore
            : Domain.Enums.LocationStatus.InShowroom;

        gold.UpdateStatus(statusBefore);
    }

    /// <summary>
    /// Adds the removed amounts back to the tray's current totals. A tray now at 30 g net and 4
    /// pieces, whose movement removed 6 g and 1 piece, becomes 36 g and 5 pieces.
    /// </summary>
    internal static void RestoreTray(GoldItem gold, InvoiceStockMovement movement)
    {
        // الصينية تعود حصراً إلى أوزانها المسحوبة والتكلفة المسحوبة (ونراقب Count إذا بيع جزء منها لاحقاً).
        decimal restoredNetWeight = gold.NetWeight + movement.NetRemoved;
        decimal restoredGrossWeight = gold.GrossWeight + movement.GrossRemoved;
        int restoredCount = gold.PieceCount + movement.PiecesRemoved;
        decimal restoredPriceValue = gold.PurchasePrice + movement.PurchasePriceRemoved;

        // A negative restored weight or count throws here, which rolls back the whole cancellation
        // in Handle.
        if (restoredNetWeight < 0 || restoredCount < 0)
        {
            throw new InvalidOperationException(
                $"لا يمكن إلغاء الفاتورة: الكسر المضاف إلى الصينية {gold.Barcode} تم بيعه أو سحبه بالفعل.");
        }

        // Gross is raised to at least net, so gross 9 with net 10 becomes 10, and a negative price
        // is clamped to 0.
        if (restoredGrossWeight < restoredNetWeight) restoredGrossWeight = restoredNetWeight;
        if (restoredPriceValue < 0) restoredPriceValue = 0;

        // الصينية لم تُسحب من الدكان (بل كان كسرها فقط يُحتسب) — تستعيد الدكانية.
        if (gold.LocationStatus == Domain.Enums.LocationStatus.Sold && (restoredNetWeight > 0 || restoredCount > 0))
        {
            gold.UpdateStatus(Domain.Enums.LocationStatus.InShowroom);
        }

        gold.UpdateDetails(
            grossWeight: restoredGrossWeight,
            netWeight: restoredNetWeight,
            karat: null,
            purity: null,
            laborCost: null,
            stoneCost: null,
            profitMargin: null,
            purchasePrice: restoredPriceValue,
            pieceCount: restoredCount);

        // A tray restored to zero weight and zero pieces is marked sold unless it is already Sold.
        if (restoredNetWeight == 0 && restoredCount == 0 && gold.LocationStatus != Domain.Enums.LocationStatus.Sold)
        {
            gold.MarkAsSold();
        }
    }
}
