/*
 * Handles expense commands and queries: create, update, soft-delete, filtered listing and a
 * per-category total. Each write handler first checks the caller's role and rejects any date on or
 * before the last Z closure. It then opens a serializable transaction, pairs the expense change
 * with an accounting-engine entry or reversal, saves and commits, and rolls back and rethrows on
 * any failure. Update and delete also refuse expenses already in a Z report or tied to a purchase
 * invoice. Reads use no-tracking queries that skip soft-deleted rows.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Application.Common;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Application.Features.Expenses;

public class ExpenseHandlers :
    IRequestHandler<CreateExpenseCommand, Guid>,
    IRequestHandler<DeleteExpenseCommand, bool>,
    IRequestHandler<UpdateExpenseCommand, bool>,
    IRequestHandler<GetExpensesQuery, List<ExpenseDto>>,
    IRequestHandler<GetExpenseCategorySummaryQuery, List<CategorySummaryDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAccountingEngine _accountingEngine;
    private readonly ZalvoFen.Application.Common.Interfaces.IAuthorizationService _auth;

    public ExpenseHandlers(IUnitOfWork unitOfWork,
                            IAccountingEngine accountingEngine,
                            ZalvoFen.Application.Common.Interfaces.IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _accountingEngine = accountingEngine;
        _auth = auth;
    }

    /// <summary>
    /// منع تسجيل مصروف بتاريخ <= آخر إقفال Z (صندوق مغلق في ذلك اليوم).
    /// نطبّق DailyClosureGuard العام لضمان أن أي مصروف بتاريخ مغلق
    /// يُرفض فوراً مع رسالة مناسبة.
    /// </summary>
    private async Task EnsureDateIsOpenAsync(DateTime expenseDate, CancellationToken ct)
    {
        // A null result means no day has been closed yet, so every date is accepted.
        var closedUpTo = await DailyClosureGuard.LastClosedDateAsync(_unitOfWork, ct);
        // The check is inclusive after BusinessClock.DateOf: if the 10th is the last closed day,
        // an expense on the 10th fails and one on the 11th passes.
        if (closedUpTo.HasValue && BusinessClock.DateOf(expenseDate) <= closedUpTo.Value)
        {
            throw new InvalidOperationException(
                $"لا يمكن تسجيل مصروف بتاريخ {expenseDate:yyyy-MM-dd} لأن الصندوق مغلق حتى {closedUpTo.Value:yyyy-MM-dd} (آخر تقرير Z).");
        }
    }

    private async Task EnsureNotPurchaseExpenseAsync(Guid expenseId, CancellationToken ct)
    {
        // Any purchase-invoice expense line pointing at this expense blocks the edit or delete,
        // because that expense belongs to the invoice.
        var line = await _unitOfWork.Repository<PurchaseInvoiceExpense>().Query()
            .AsNoTracking()
            .Where(e => e.ExpenseId == expenseId)
            .Select(e => new { e.PurchaseInvoiceId })
            .FirstOrDefaultAsync(ct);

        if (line is null)
            return;

        // The invoice number is only used in the message; if no invoice row matches, the number is
        // empty but the exception is still thrown.
        var invoiceNumber = await _unitOfWork.Repository<PurchaseInvoice>().Query()
            .AsNoTracking()
            .Where(i => i.Id == line.PurchaseInvoiceId)
            .Select(i => i.InvoiceNumber)
            .FirstOrDefaultAsync(ct);

        throw new InvalidOperationException(
            $"هذا المصروف تابع لفاتورة الشراء {invoiceNumber}. لتعديله أو حذفه عدّل فاتورة الشراء من شاشة المشتريات.");
    }

    /// <summary>
    /// سعر صرف الدولار الحالي من إعدادات البرنامج.
    /// نسجّل كل مصروف بالسعر الحالي (snapshot) حتى لو غيّر المستخدم السعر لاحقاً —
    /// لأن المصروف مكتوب تاريخياً بقيمة ما كان حينها.
    /// </summary>
    private async Task<decimal> GetUsdRateAsync(CancellationToken ct)
    {
        var config = await _unitOfWork.Repository<AppConfiguration>().Query()
            .AsNoTracking()
            .FirstOrDefaultAsync(ct);

        // Falls back to 1500 when there is no configuration row or the stored rate is null, zero
        // or negative.
        return config?.UsdToIqdRate is > 0 ? config.UsdToIqdRate : 1500m;
    }

    public async Task<Guid> Handle(CreateExpenseCommand request, CancellationToken ct)
    {
        // Creating needs only the Cashier role, while update and delete require Admin.
        _auth.RequireRole(UserRole.Cashier);
        // The closure and rate lookups run before the transaction starts, so a rejected date opens
        // no transaction.
        await EnsureDateIsOpenAsync(request.ExpenseDate, ct);
        var usdRate = await GetUsdRateAsync(ct);

        await _unitOfWork.BeginNonInventoryTransactionAsync(
            System.Data.IsolationLevel.Serializable,
            ct);

        try
        {
            var expense = new Expense(
                request.Category,
                request.Amount,
                request.ExpenseDate,
                request.Notes,
                request.CreatedBy,
                request.Currency,
                usdRate);

            await _unitOfWork.Repository<Expense>().AddAsync(expense);
            // The accounting entry is added to the same unit of work before saving, so the expense
            // and its entry are stored or rolled back together.
            await _accountingEngine.RecordExpenseAsync(expense, ct);

            await _unitOfWork.SaveChangesAsync(ct);
            await _unitOfWork.CommitTransactionAsync(ct);

            return expense.Id;
        }
        catch
        {
            // Any failure, including one in the accounting engine, undoes the whole transaction
            // before the exception is rethrown.
            await _unitOfWork.RollbackTransactionAsync(ct);
            throw;
        }
    }

    public async Task<bool> Handle(UpdateExpenseCommand request, CancellationToken ct)
    {
        _auth.RequireRole(UserRole.Admin);
        // The lookup and checks run before the transaction begins, unlike in delete, where the
        // lookup happens inside it.
        var expense = await _unitOfWork.Repository<Expense>().GetByIdAsync(request.Id);
        if (expense is null || expense.IsDeleted)
        {
            throw new InvalidOperationException("المصروف المطلوب تعديله غير موجود أو محذوف.");
        }

        if (expense.IsIncludedInZReport)
            throw new InvalidOperationException("لا يمكن تعديل مصروف تم إغلاقه في تقرير Z.");

        await EnsureNotPurchaseExpenseAsync(expense.Id, ct);
        // منع التعديل داخل يوم مغلق (بتاريخ المصروف الأصلي أو الجديد)
        await EnsureDateIsOpenAsync(expense.ExpenseDate, ct);
        // Both the stored date and the requested date are checked, so an expense can be neither
        // moved out of nor moved into a closed day.
        await EnsureDateIsOpenAsync(request.ExpenseDate, ct);

        // سعر صرف الدولار الحالي — نُحدّث snapshot المصروف بالسعر الحالي
        // (إذا غيّر المدير السعر قبل تدقيق المصاريف يُحسب بجديده).
        var usdRate = await GetUsdRateAsync(ct);

        await _unitOfWork.BeginNonInventoryTransactionAsync(
            System.Data.IsolationLevel.Serializable,
            ct);

        try
        {
            // The reversal must run while the entity still holds its old amount, date and
            // currency; calling it after Update would reverse the new values instead.
            await _accountingEngine.ReverseExpenseAsync(expense, ct);

            // The reversal is saved before the entity is changed, so it is persisted with the
            // original figures.
            await _unitOfWork.SaveChangesAsync(ct);

            expense.Update(
                request.Category,
                request.Amount,
                request.Notes,
                request.ExpenseDate,
                request.Currency,
                usdRate);
            _unitOfWork.Repository<Expense>().Update(expense);

            // The new entry is booked from the updated values and the current rate snapshot taken
            // above.
            await _accountingEngine.RecordExpenseAsync(expense, ct);

            await _unitOfWork.SaveChangesAsync(ct);
            await _unitOfWork.CommitTransactionAsync(ct);
            return true;
        }
        catch
        {
            await _unitOfWork.RollbackTransactionAsync(ct);
            throw;
        }
    }

    public async Task<bool> Handle(DeleteExpenseCommand request, CancellationToken ct)
    {
        _auth.RequireRole(UserRole.Admin);
        await _unitOfWork.BeginNonInventoryTransactionAsync(
            System.Data.IsolationLevel.Serializable,
            ct);

        try
        {
            var expense = await _unitOfWork.Repository<Expense>().GetByIdAsync(request.Id);
            if (expense is null)
            {
                throw new InvalidOperationException("المصروف المطلوب حذفه غير موجود.");
            }
            if (expense.IsDeleted)
            {
                throw new InvalidOperationException("هذا المصروف محذوف مسبقاً ولا يمكن حذفه مرة أخرى.");
            }

            // Expenses already counted in a Z report stay unchanged; deleting them would alter a
            // closed total.
            if (expense.IsIncludedInZReport)
                throw new InvalidOperationException("لا يمكن حذف مصروف تم إغلاقه في تقرير Z.");

            await EnsureNotPurchaseExpenseAsync(expense.Id, ct);

            // The row is soft-deleted rather than removed, and its accounting entry is reversed in
            // the same transaction.
            expense.SoftDelete();
            _unitOfWork.Repository<Expense>().Update(expense);
            await _accountingEngine.ReverseExpenseAsync(expense, ct);

            // The result is true only when at least one row was written; the commit happens either
            // way.
            var saved = await _unitOfWork.SaveChangesAsync(ct);
            var result = saved > 0;
            await _unitOfWork.CommitTransactionAsync(ct);
            return result;
        }
        catch
        {
            await _unitOfWork.RollbackTransactionAsync(ct);
            throw;
        }
    }

    public async Task<List<ExpenseDto>> Handle(GetExpensesQuery request, CancellationToken ct)
    {
        // Deleted expenses are always excluded before the optional filters are added.
        var query = _unitOfWork.Repository<Expense>().Query().AsNoTracking().Where(x => !x.IsDeleted);

        // Both date bounds are inclusive and each is optional; with neither, all non-deleted
        // expenses are returned.
        if (request.StartDate.HasValue)
            query = query.Where(x => x.ExpenseDate >= request.StartDate.Value);

        if (request.EndDate.HasValue)
            query = query.Where(x => x.ExpenseDate <= request.EndDate.Value);

        // A null, empty or whitespace category means no category filter; otherwise the match is
        // exact.
        if (!string.IsNullOrWhiteSpace(request.Category))
            query = query.Where(x => x.Category == request.Category);

        // Newest expenses come first.
        return await query.OrderByDescending(x => x.ExpenseDate)
            .Select(x => new ExpenseDto(
                x.Id, x.Category, x.Amount, x.ExpenseDate, x.Notes, x.CreatedBy,
                x.Currency,
                // للمصاريف القديمة (قبل العملات المزدوجة) OriginalAmount صفر → نعتبرها بالدينار
                x.OriginalAmount > 0 ? x.OriginalAmount : x.Amount))
            .ToListAsync(ct);
    }

    public async Task<List<CategorySummaryDto>> Handle(GetExpenseCategorySummaryQuery request, CancellationToken ct)
    {
        // Both dates are required here and the range is inclusive at both ends.
        var query = _unitOfWork.Repository<Expense>().Query()
            .AsNoTracking()
            .Where(x => !x.IsDeleted && x.ExpenseDate >= request.StartDate && x.ExpenseDate <= request.EndDate);

        // Totals sum the Amount column, not OriginalAmount, and since there is no OrderBy the
        // category groups come back in no set order.
        return await query
            .GroupBy(x => x.Category)
            .Select(g => new CategorySummaryDto(
                g.Key,
                g.Sum(x => x.Amount),
                g.Count()))
            .ToListAsync(ct);
    }
}
