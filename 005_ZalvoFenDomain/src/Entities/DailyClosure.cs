/*
 * Records an end-of-day count: system sales and purchases, counted IQD, USD and gold, expenses,
 * the resulting difference per currency, outstanding deferred debts, and who closed it. The
 * constructor takes the computed figures as given. UpdateDifferences can later replace the three
 * differences, and AddExpense attaches itemized DailyClosureExpense rows to Expenses.
 */
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Domain.Entities
{
    public class DailyClosure : BaseEntity
    {
        public DateTime ClosureDate { get; private set; }
        public DateTime CutoffTime { get; private set; }
        public decimal TotalSystemSales { get; private set; }
        public decimal TotalSystemPurchases { get; private set; }
        public decimal ActualCashInRegister { get; private set; }
        public decimal ActualCashInRegisterUSD { get; private set; }
        public decimal ActualGoldInRegister { get; private set; }
        public decimal TotalExpenses { get; private set; }
        public decimal NetDifference { get; private set; }
        public decimal NetDifferenceUSD { get; private set; }
        public decimal NetDifferenceGold { get; private set; }
        public decimal TotalDeferredDebts { get; private set; }
        public string ClosedBy { get; private set; } = default!;
        public string? Notes { get; private set; }

        public List<DailyClosureExpense> Expenses { get; private set; } = new();

        private DailyClosure() { } // EF Core

        /// <summary>
        /// Only the IQD figures are required; the USD and gold counts and differences default to
        /// zero. ClosureDate is the UTC creation time, while CutoffTime is whatever the caller
        /// passes.
        /// </summary>
        public DailyClosure(decimal sales, decimal purchases, decimal actualCash, decimal expenses, decimal difference, decimal deferredDebts, string closedBy, string? notes, DateTime cutoffTime, decimal actualCashUSD = 0, decimal actualGold = 0, decimal differenceUSD = 0, decimal differenceGold = 0)
        {
            TotalSystemSales = sales;
            TotalSystemPurchases = purchases;
            ActualCashInRegister = actualCash;
            ActualCashInRegisterUSD = actualCashUSD;
            ActualGoldInRegister = actualGold;
            TotalExpenses = expenses;
            NetDifference = difference;
            NetDifferenceUSD = differenceUSD;
            NetDifferenceGold = differenceGold;
            TotalDeferredDebts = deferredDebts;
            ClosedBy = closedBy;
            Notes = notes;
            ClosureDate = DateTime.UtcNow;
            CutoffTime = cutoffTime;
        }

        public void UpdateDifferences(decimal diffIqd, decimal diffUsd, decimal diffGold)
        {
            NetDifference = diffIqd;
            NetDifferenceUSD = diffUsd;
            NetDifferenceGold = diffGold;
        }

        public void AddExpense(string description, decimal amount)
        {
            // Appends a child row only. TotalExpenses is not recomputed, so keeping it consistent
            // with the itemized list is up to the caller.
            Expenses.Add(new DailyClosureExpense(description, amount));
        }
    }

    /// <summary>
    /// Itemized expense line attached to a DailyClosure through AddExpense; the description and
    /// amount are stored without checks.
    /// </summary>
    public class DailyClosureExpense : BaseEntity
    {
        public string Description { get; private set; } = default!;
        public decimal Amount { get; private set; }
        private DailyClosureExpense() { }
        public DailyClosureExpense(string description, decimal amount) { Description = description; Amount = amount; }
    }
}
