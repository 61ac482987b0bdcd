/*
 * Closes the day's cash register as an admin-only MediatR request. It first checks the counted
 * cash and the closure expenses, then runs one serializable transaction that records those
 * expenses, computes a Z-report snapshot up to a cutoff time and builds a DailyClosure with the
 * dinar and dollar differences. In the same transaction it marks each pending invoice, return,
 * trade-in and expense as included in that report and posts the closure through the accounting
 * engine. The closed-today check runs both before and inside the transaction, so a closure
 * committed in between is still caught. A Telegram summary is sent only after commit, and any
 * failure there is swallowed so the committed closure stands.
 */
using MediatR;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Application.Common;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Application.Features.Accounting.Commands;

public record DailyClosureExpenseInput(string Description, decimal Amount);

/// <summary>
/// Both cash amounts are counted totals, in dinars and in dollars; the dollar count defaults to
/// zero, and ChargeShortageToCashier is passed to the accounting engine and also picks the shortage
/// label in the alert text.
/// </summary>
public record CloseDailySessionCommand(
    decimal ActualCashInRegister,
    string? Notes,
    IReadOnlyList<DailyClosureExpenseInput> Expenses,
    decimal ActualCashInRegisterUSD = 0m,
    bool ChargeShortageToCashier = true) : IRequest<CloseDailySessionResult>;
/// <summary>
/// AlreadyClosed is true only on the closed-today paths, so callers can tell that case apart from a
/// validation failure; CutoffTime is the snapshot cutoff on success and the current UTC time on
/// every early return.
/// </summary>
public record CloseDailySessionResult(bool Success, bool AlreadyClosed, string Message, DateTime CutoffTime);

public class CloseDailySessionCommandHandler : IRequestHandler<CloseDailySessionCommand, CloseDailySessionResult>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAccountingEngine _accountingEngine;
    private readonly ITelegramBotService _telegramBotService;
    private readonly IAuthorizationService _auth;
    private readonly ICurrentUserService _currentUser;

    public CloseDailySessionCommandHandler(IUnitOfWork unitOfWork, IAccountingEngine accountingEngine, ITelegramBotService telegramBotService, IAuthorizationService auth, ICurrentUserService currentUser)
    {
        _unitOfWork = unitOfWork;
        _accountingEngine = accountingEngine;
        _telegramBotService = telegramBotService;
        _auth = auth;
        _currentUser = currentUser;
    }

    public async Task<CloseDailySessionResult> Handle(CloseDailySessionCommand request, CancellationToken ct)
    {
        _auth.RequireRole(UserRole.Admin);
        // Negative counts are rejected before any database work, while zero is allowed in either
        // currency.
        if (request.ActualCashInRegister < 0 || request.ActualCashInRegisterUSD < 0)
            return new CloseDailySessionResult(false, false, "لا يمكن أن يكون النقد الفعلي بالسالب.", DateTime.UtcNow);

        // A null list counts as no expenses; a single entry with a zero or negative amount or a
        // blank description rejects the whole request, so none of the expenses are recorded.
        var expenses = request.Expenses ?? Array.Empty<DailyClosureExpenseInput>();
        if (expenses.Any(e => e.Amount <= 0 || string.IsNullOrWhiteSpace(e.Description)))
            return new CloseDailySessionResult(false, false, "بيانات مصروفات الإغلاق غير صحيحة.", DateTime.UtcNow);

        // This early check outside the transaction avoids opening one needlessly; it is repeated
        // inside the transaction to catch a closure that committed in the meantime.
        if (await DailyClosureGuard.IsTodayClosedAsync(_unitOfWork, ct))
            return new CloseDailySessionResult(false, true, "تم إغلاق الصندوق اليوم مسبقاً.", DateTime.UtcNow);

        // When there is no current user id, the literal "Admin" is used as the author of both the
        // expenses and the closure.
        var userId = _currentUser.UserId ?? "Admin";
        var notes = request.Notes ?? string.Empty;
        // These are declared outside the try block so the notification step, which runs after
        // commit, can still read them.
        ZReportSnapshot snapshot;
        DateTime cutoffTime;
        decimal differenceIQD;
        decimal differenceUSD;

        // جميع عمليات الإغلاق في ترانزاكشن واحدة مع Serializable.
        await _unitOfWork.BeginNonInventoryTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            if (await DailyClosureGuard.IsTodayClosedAsync(_unitOfWork, ct))
            {
                await _unitOfWork.RollbackTransactionAsync(ct);
                return new CloseDailySessionResult(false, true, "تم إغلاق الصندوق اليوم مسبقاً.", DateTime.UtcNow);
            }

            foreach (var expenseInput in expenses)
            {
                // Each closure expense becomes its own dinar Expense dated now and is posted to
                // the accounting engine at once, before the snapshot is computed.
                var expense = new Expense(
                    $"مصروفات : {expenseInput.Description}",
                    expenseInput.Amount,
                    DateTime.UtcNow,
                    "مصروفات إغلاق الصندوق",
                    userId,
                    "IQD",
                    1m);

                await _unitOfWork.Repository<Expense>().AddAsync(expense);
                await _accountingEngine.RecordExpenseAsync(expense, ct);
            }

            await _unitOfWork.SaveChangesAsync(ct); // لكي تظهر المصروفات ضمن حساب الـ Z-Report

            // The cutoff is taken after the expenses are saved, so they fall inside this report;
            // the same value is stamped on the closure and on every pending document.
            cutoffTime = DateTime.UtcNow;
            var (computedSnapshot, pending) = await ZReportCalculator.ComputeAsync(_unitOfWork, cutoffTime, ct);
            snapshot = computedSnapshot;

            // Any nonzero rounding difference is appended to the notes with three decimals, joined
            // with " | " when notes already exist; for example, notes "late" give "late | "
            // followed by the rounding note.
            if (Math.Abs(snapshot.RoundingDifference) > 0)
            {
                var note = $"فروقات تقريب تراكمية: {snapshot.RoundingDifference:N3} د.ع";
                notes = string.IsNullOrWhiteSpace(notes) ? note : $"{notes} | {note}";
            }

            // Each difference is the actual count minus the expected count, so counting 950,000
            // against an expected 1,000,000 dinars gives -50,000, which is a shortage.
            var closure = new DailyClosure(
                snapshot.TotalSales,          // TotalSales — دينار
                snapshot.TotalCashOut,        // TotalReturns — المدفوع نقداً قبل الإغلاق
                request.ActualCashInRegister, // ActualCash — الفعلي (دينار)
                snapshot.TotalExpenses,
                request.ActualCashInRegister - snapshot.ExpectedCashIQD, // فرق الدينار
                snapshot.TotalDeferredDebts,
                userId,
                notes,
                cutoffTime,
                request.ActualCashInRegisterUSD, // ActualCashUSD
                0m,
                request.ActualCashInRegisterUSD - snapshot.ExpectedCashUSD,
                0m);

            // كل مستند تضمنه لقطة اليوم يُسجَّل في التقرير المرحّل ولا يدخل فترة قادمة.
            foreach (var invoice in pending.Invoices)
            {
                invoice.MarkAsIncludedInZReport(cutoffTime);
                _unitOfWork.Repository<Invoice>().Update(invoice);
            }

            foreach (var ret in pending.Returns)
            {
                ret.MarkAsIncludedInZReport(cutoffTime);
                _unitOfWork.Repository<ReturnReceipt>().Update(ret);
            }

            foreach (var tradeIn in pending.TradeIns)
            {
                tradeIn.MarkAsIncludedInZReport(cutoffTime);
                _unitOfWork.Repository<TradeInReceipt>().Update(tradeIn);
            }

            foreach (var expense in pending.Expenses)
            {
                expense.MarkAsIncludedInZReport(cutoffTime);
                _unitOfWork.Repository<Expense>().Update(expense);
            }

            foreach (var expenseInput in expenses)
            {
                // The request's expenses are also itemised on the closure itself, in addition to
                // the Expense entities saved earlier.
                closure.AddExpense(expenseInput.Description, expenseInput.Amount);
            }

            // Record the closure entry; a till shortage is charged to the cashier when requested.
            await _accountingEngine.RecordDailyClosureAsync(closure, snapshot.ExpectedCashIQD, snapshot.ExpectedCashUSD, request.ChargeShortageToCashier, ct);

            // The differences are read from the closure after the engine call and copied outside
            // the try block for the notification.
            differenceIQD = closure.NetDifference;
            differenceUSD = closure.NetDifferenceUSD;

            // The closure is added and saved in the same transaction, so the expenses, the
            // document marks and the closure commit together or not at all.
            await _unitOfWork.Repository<DailyClosure>().AddAsync(closure);
            await _unitOfWork.SaveChangesAsync(ct);
            await _unitOfWork.CommitTransactionAsync(ct);
        }
        catch
        {
            // Any failure rolls back everything in the transaction, including the closure
            // expenses, and rethrows to the caller.
            await _unitOfWork.RollbackTransactionAsync(ct);
            throw;
        }

        // 5) Telegram
        try
        {
            var shortageBookingLabel = request.ChargeShortageToCashier ? "على ذمة الكاشير" : "مصروف عجز";
            var msg = $"🌙 <b>إغلاق الصندوق (Z-Report)</b>\n" +
                      $"المبيعات: <code>{snapshot.TotalSales:N0}</code>\n" +
                      $"المدفوع نقداً (مرتجعات/مبادلات): <code>{snapshot.TotalCashOut:N0}</code>\n" +
                      $"المصروفات: <code>{snapshot.TotalExpenses:N0}</code>\n" +
                      $"الآجل: <code>{snapshot.TotalDeferredDebts:N0}</code>\n" +
                      $"المتوقع (دينار): <code>{snapshot.ExpectedCashIQD:N0}</code>\n" +
                      $"الفعلي (دينار): <code>{request.ActualCashInRegister:N0}</code>\n" +
                      $"الفرق (دينار): <code>{differenceIQD:N0}</code>\n" +
                      $"المتوقع (دولار): <code>{snapshot.ExpectedCashUSD:N2}</code>\n" +
                      $"الفعلي (دولار): <code>{request.ActualCashInRegisterUSD:N2}</code>\n" +
                      $"الفرق (دولار): <code>{differenceUSD:N2}</code>\n" +
                      $"ملاحظات: {notes}";

            // An alert goes out when either currency is short; for example, dinars +1,000 with
            // dollars -5 still alerts, while a surplus or an exact count sends a normal message.
            if (differenceIQD < 0 || differenceUSD < 0) // Alert on shortage
            {
                await _telegramBotService.SendAlertAsync($"⚠️ <b>يوجد عجز في الصندوق ({shortageBookingLabel})!</b>\n{msg}", ct);
            }
            else
            {
                await _telegramBotService.SendMessageAsync(msg, ct);
            }
        }
        catch (Exception)
        {
            // Ignore notification errors so it doesn't break the closure
        }

        // Success carries the cutoff time that was stamped on the closure and the included
        // documents.
        return new CloseDailySessionResult(true, false, "تم إغلاق الصندوق اليومي بنجاح وتصفير الحسابات.", cutoffTime);
    }
}
