/*
 * Reverses a posted journal entry, but only after a chain of guards passes. The guards require a
 * reason and an open business day, and reject entries that are missing, come from sales, job-order
 * or inventory-audit sources, are themselves reversals, or were already reversed. Admin rights are
 * required for some sources and for any entry outside the current unclosed day. The entry is read
 * once as an untracked projection, and its fields drive every later check. The accounting engine's
 * reversal, the soft-deletion of linked gold records and the save then run in one serializable
 * transaction, which is committed and then detached.
 */
using System.Data;
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Common;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Purchases;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;

namespace ZalvoFen.Application.Features.Accounting.Commands;

public class ReverseJournalEntryCommandHandler : IRequestHandler<ReverseJournalEntryCommand, bool>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAccountingEngine _accountingEngine;
    private readonly IAuthorizationService _auth;

    public ReverseJournalEntryCommandHandler(IUnitOfWork unitOfWork, IAccountingEngine accountingEngine, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _accountingEngine = accountingEngine;
        _auth = auth;
    }

    public async Task<bool> Handle(ReverseJournalEntryCommand request, CancellationToken cancellationToken)
    {
        // The Cashier role is demanded up front; the Admin-only cases are checked further down.
        _auth.RequireRole(UserRole.Cashier);

        if (string.IsNullOrWhiteSpace(request.Reason))
        {
            throw new InvalidOperationException("يجب إدخال سبب الإلغاء.");
        }

        var today = BusinessClock.Today;
        // This check runs before the entry is loaded, so a closed day blocks reversal for every
        // role, Admin included.
        var isTodayClosed = await DailyClosureGuard.IsTodayClosedAsync(_unitOfWork, cancellationToken);
        if (isTodayClosed)
        {
            throw new InvalidOperationException("لا يمكن إلغاء الحركة لأن اليومية مغلقة لهذا اليوم.");
        }

        // Only these five fields feed the guards below, so an anonymous projection is read instead
        // of the tracked entity.
        var entry = await _unitOfWork.Repository<JournalEntry>().Query()
            .AsNoTracking()
            .Where(x => x.Id == request.JournalEntryId)
            .Select(x => new { x.EntryNumber, x.ReferenceNumber, x.Source, x.Description, x.CreatedAt })
            .FirstOrDefaultAsync(cancellationToken);

        if (entry == null) throw new InvalidOperationException("القيد المطلوب إلغاؤه غير موجود.");

        // These three source groups throw for every role, Admin included, because their entries
        // must be undone from their own documents.
        if (entry.Source == "Sales" || entry.Source == "SalesInvoice" || entry.Source == "POS" || entry.Source == "CompositeSale")
            throw new InvalidOperationException("لا يمكن إلغاء هذا القيد يدوياً لأنه مرتبط بوثيقة مبيعات ذات أثر مخزني. يرجى إلغاء الفاتورة من شاشة المبيعات.");
            
        if (entry.Source == "JobOrder" || entry.Source == "Manufacturing")
            throw new InvalidOperationException("لا يمكن إلغاء هذا القيد يدوياً لأنه مرتبط بأمر تشغيل بالورشة. يرجى إلغاء أمر التشغيل من شاشة التصنيع.");

        if (entry.Source == "InventoryAudit" || entry.Source == "InventoryAdjustment")
            throw new InvalidOperationException("لا يمكن إلغاء هذا القيد يدوياً لأنه ناتج عن تسوية جرد مخزني.");

        // These four sources pass only for Admin; the next block can still restrict non-admins
        // further.
        if (entry.Source == "Purchases" || entry.Source == "OpeningBalance" || 
            entry.Source == "Expenses" || entry.Source == "Salaries")
        {
            if (!_auth.HasRole(UserRole.Admin))
                throw new UnauthorizedAccessException("إلغاء قيود المشتريات أو الأرصدة الافتتاحية يتطلب صلاحيات مدير النظام (Admin).");
        }

        // A non-admin passes only if the entry's business date is today and it was created after
        // the newest closure. For example, an entry created yesterday fails, and one created today
        // passes when no closure exists.
        if (!_auth.HasRole(UserRole.Admin))
        {
            var latestClosure = await _unitOfWork.Repository<DailyClosure>().Query()
                .AsNoTracking()
                .OrderByDescending(c => c.ClosureDate)
                .Select(c => (DateTime?)c.ClosureDate)
                .FirstOrDefaultAsync(cancellationToken);

            var isTodayTransaction = BusinessClock.DateOfUtc(entry.CreatedAt) == today;
            var isAfterLastClosure = latestClosure == null || entry.CreatedAt > latestClosure.Value;

            if (!(isTodayTransaction && isAfterLastClosure))
            {
                throw new UnauthorizedAccessException("لا يمكن للكاشير إلغاء حركات الأيام السابقة. إلغاء هذه الحركة يتطلب صلاحيات مدير النظام (Admin).");
            }
        }

        if (JournalReversalRules.IsReversalEntry(entry.ReferenceNumber))
        {
            throw new InvalidOperationException("لا يمكن إلغاء قيد عكسي.");
        }

        // A prior reversal is detected as any entry whose reference starts with the reversal
        // prefix and whose description contains this entry's number.
        var alreadyReversed = await _unitOfWork.Repository<JournalEntry>().Query()
            .AsNoTracking()
            .AnyAsync(x => x.ReferenceNumber.StartsWith(JournalReversalRules.ReversalReferencePrefix)
                && x.Description.Contains(entry.EntryNumber), cancellationToken);

        if (alreadyReversed)
        {
            throw new InvalidOperationException("تم إلغاء هذه الحركة مسبقاً.");
        }

        // If this is a purchase or an Opening Balance, ensure it hasn't been converted
        if (entry.Source == "Purchases" || entry.ReferenceNumber.StartsWith("OB-"))
        {
            await PurchaseConversionGuard.EnsureNotConvertedAsync(_unitOfWork, entry.ReferenceNumber, "عكس", cancellationToken);
        }

        // The engine reversal, the gold removal and the save share this transaction, so they
        // commit or roll back together.
        await _unitOfWork.BeginNonInventoryTransactionAsync(IsolationLevel.Serializable, cancellationToken);
        try
        {
            await _accountingEngine.ReverseJournalEntryAsync(request.JournalEntryId, request.Reason.Trim(), cancellationToken);

            // Both branches clean up the same way; the opening-balance branch also requires the
            // OpeningBalance source.
            if (entry.Source == "OpeningBalance" && entry.ReferenceNumber.StartsWith("OB-"))
            {
                await RemoveLinkedPhysicalGoldAsync(entry.ReferenceNumber, cancellationToken);
            } else if (CustomerSettlementRules.IsSettlementReference(entry.ReferenceNumber))
            {
                await RemoveLinkedPhysicalGoldAsync(entry.ReferenceNumber, cancellationToken);
            }

            await _unitOfWork.SaveChangesAsync(cancellationToken);
            await _unitOfWork.CommitTransactionAsync(cancellationToken);
            // Detaching after commit leaves no entities from this reversal tracked in the unit of
            // work.
            _unitOfWork.DetachAll();

            return true;
        }
        catch
        {
            // A failed rollback is swallowed so that the original exception is what propagates.
            try { await _unitOfWork.RollbackTransactionAsync(cancellationToken); } catch {/* ignore rollback failure */}
            throw;
        }
    }

    /// <summary>
    /// Scrap vault rows match on the reference followed by " -". For example, "OB-5" selects "OB-5
    /// - x" but not "OB-50 - x". Purchase invoices match on the exact number, and each invoice's
    /// items are soft-deleted with it. Nothing is saved here; the caller's SaveChangesAsync
    /// persists the changes.
    /// </summary>
    private async Task RemoveLinkedPhysicalGoldAsync(string reference, CancellationToken cancellationToken)
    {
        var scrapPrefix = reference + " -";
        var scrappedItems = await _unitOfWork.Repository<ScrapVaultTransaction>().Query()
            .Where(x => x.Reference.StartsWith(scrapPrefix))
            .ToListAsync(cancellationToken);

        foreach (var item in scrappedItems)
        {
            item.SoftDelete();
            _unitOfWork.Repository<ScrapVaultTransaction>().Update(item);
        }

        var invoices = await _unitOfWork.Repository<PurchaseInvoice>().Query()
            .Include(x => x.Items)
            .Where(x => x.InvoiceNumber == reference)
            .ToListAsync(cancellationToken);

        foreach (var inv in invoices)
        {
            foreach (var item in inv.Items)
            {
                item.SoftDelete();
            }
            inv.SoftDelete();
            _unitOfWork.Repository<PurchaseInvoice>().Update(inv);
        }
    }
}
