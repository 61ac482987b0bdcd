/*
 * Builds a Z report by comparing the cash the ledger says should be on hand with totals from
 * documents not yet included in any Z report and dated before the cutoff. ComputeAsync reads the
 * ledger cash balance through GetCashBalanceAsync and takes opening cash from the latest daily
 * closure. It then loads four kinds of pending documents and sums them into a snapshot. The loaded
 * documents are returned with the snapshot, so the caller gets the same records the totals came
 * from.
 */
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Accounting;

public static class ZReportCalculator
{
    /// <summary>
    /// Ledger accounts whose codes appear here count as cash when GetCashBalanceAsync sums
    /// balances.
    /// </summary>
    public static readonly string[] CashAccountCodes = { AccountCodes.Cash, AccountCodes.CashierDrawer };

    public static async Task<(ZReportSnapshot Snapshot, ZReportPendingDocuments Docs)> ComputeAsync(
        IUnitOfWork unitOfWork,
        DateTime cutoffUtc,
        CancellationToken ct)
    {
        // Expected cash covers every non-deleted journal line on the cash accounts, with no cutoff
        // filter.
        var (cashBalanceIqd, cashBalanceUsd) = await GetCashBalanceAsync(unitOfWork, ct);

        // The closure with the latest ClosureDate supplies opening cash; with no closures both
        // opening values become 0.
        var lastClosure = await unitOfWork.Repository<DailyClosure>().Query()
            .AsNoTracking()
            .OrderByDescending(c => c.ClosureDate)
            .Select(c => new { c.ActualCashInRegister, c.ActualCashInRegisterUSD })
            .FirstOrDefaultAsync(ct);

        // Only unflagged documents dated strictly before cutoffUtc are loaded; invoices also bring
        // their SaleItems.
        var docs = new ZReportPendingDocuments
        {
            Invoices = await unitOfWork.Repository<Invoice>().Query()
                .Include(x => x.SaleItems)
                .Where(x => !x.IsIncludedInZReport && x.InvoiceDate < cutoffUtc)
                .ToListAsync(ct),
            Returns = await unitOfWork.Repository<ReturnReceipt>().Query()
                .Where(x => !x.IsIncludedInZReport && x.ReturnDate < cutoffUtc)
                .ToListAsync(ct),
            TradeIns = await unitOfWork.Repository<TradeInReceipt>().Query()
                .Where(x => !x.IsIncludedInZReport && x.TransactionDate < cutoffUtc)
                .ToListAsync(ct),
            Expenses = await unitOfWork.Repository<Expense>().Query()
                .Where(x => !x.IsIncludedInZReport && x.CreatedAt < cutoffUtc)
                .ToListAsync(ct)
        };

        var totalSales = docs.Invoices.Sum(x => x.GrandTotal);

        var totalRounding = docs.Invoices.Sum(x => x.CalculateRoundingDifference());

        // Cash out adds return payments to what was paid on trade-ins with a negative net
        // settlement.
        var totalReturns = docs.Returns.Sum(x => x.AmountPaid)
                         + docs.TradeIns
                             .Where(x => x.NetSettlement < 0)
                             .Sum(x => x.AmountPaid);

        // Receivables add invoice balances to unpaid trade-in amounts. For example, NetSettlement
        // 100 with AmountPaid 30 adds 70, and AmountPaid -5 is clamped so it adds 100.
        var totalRecv = docs.Invoices.Sum(x => x.OutstandingAmount)
                      + docs.TradeIns
                          .Where(x => x.NetSettlement > 0 && x.AmountPaid < x.NetSettlement)
                          .Sum(x => x.NetSettlement - Math.Max(0, x.AmountPaid));

        // Any currency other than "USD" is summed from Amount, while USD expenses are summed from
        // AmountInCurrency.
        var expenseIqd = docs.Expenses.Where(x => x.Currency != "USD").Sum(x => x.Amount);
        var expenseUsd = docs.Expenses.Where(x => x.Currency == "USD").Sum(x => x.AmountInCurrency);

        var snapshot = new ZReportSnapshot(
            ExpectedCashIQD: cashBalanceIqd,
            ExpectedCashUSD: cashBalanceUsd,
            OpeningCashIQD: lastClosure?.ActualCashInRegister ?? 0,
            OpeningCashUSD: lastClosure?.ActualCashInRegisterUSD ?? 0,
            TotalSales: totalSales,
            TotalCashOut: totalReturns,
            TotalExpenses: expenseIqd,
            TotalExpensesUSD: expenseUsd,
            TotalDeferredDebts: totalRecv,
            RoundingDifference: totalRounding);

        return (snapshot, docs);
    }

    public static async Task<(decimal IQD, decimal USD)> GetCashBalanceAsync(
        IUnitOfWork unitOfWork,
        CancellationToken ct)
    {
        // Account ids are resolved first so the journal-line query filters on ids rather than
        // codes.
        var cashAccountIds = await unitOfWork.Repository<ChartOfAccount>().Query()
            .Where(a => CashAccountCodes.Contains(a.AccountCode))
            .Select(a => a.Id)
            .ToListAsync(ct);

        // GroupBy on a constant folds every matching journal line into one group, so both sums
        // come from a single query; with no lines the result is null and both totals fall back to
        // 0.
        var totals = await unitOfWork.Repository<JournalEntryLine>().Query()
            .Where(l =>
                !l.IsDeleted && !l.JournalEntry.IsDeleted &&
                cashAccountIds.Contains(l.AccountId))
            .GroupBy(l => 1)
            .Select(g => new
            {
                IQD = g.Sum(l => l.DebitIQD - l.CreditIQD),
                USD = g.Sum(l => l.DebitUSD - l.CreditUSD)
            })
            .FirstOrDefaultAsync(ct);

        return (totals?.IQD ?? 0, totals?.USD ?? 0);
    }
}
