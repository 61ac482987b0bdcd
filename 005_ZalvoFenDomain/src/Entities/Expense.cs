/*
 * Records one shop expense, keeping both the amount as entered and its IQD equivalent. The
 * constructor and Update route amounts through SetAmount, which validates the currency and rate
 * and converts USD to IQD. MarkAsIncludedInZReport flags the expense and stores the closure date
 * it was counted under.
 */
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Domain.Entities
{
    public class Expense : BaseEntity
    {
        public string Category { get; private set; } = default!; 
        public decimal Amount { get; private set; }
        public string Currency { get; private set; } = "IQD";
        public decimal OriginalAmount { get; private set; }
        public DateTime ExpenseDate { get; private set; }
        public string? Notes { get; private set; }
        public string CreatedBy { get; private set; } = default!;
        public bool IsIncludedInZReport { get; private set; }
        public DateTime? ZReportDate { get; private set; }

        public void MarkAsIncludedInZReport(DateTime closureDate)
        {
            IsIncludedInZReport = true;
            ZReportDate = closureDate;
        }
        /// <summary>
        /// Returns the entered figure, and falls back to Amount only when OriginalAmount is not
        /// positive, a state SetAmount itself never leaves.
        /// </summary>
        public decimal AmountInCurrency => OriginalAmount > 0 ? OriginalAmount : Amount;

        private Expense() { } // EF Core

        public Expense(string category, decimal amount, DateTime expenseDate, string? notes, string createdBy, 
            string currency = "IQD", decimal exchangeRate = 1m)
        {
            if (string.IsNullOrWhiteSpace(createdBy))
                throw new ArgumentException("Expense must record the user who created it.", nameof(createdBy));
            Category = category;
            Notes = notes;
            CreatedBy = createdBy;
            SetAmount(amount, currency, exchangeRate);
            ExpenseDate = expenseDate;
        }

        public void Update(string category, decimal amount, string? notes, DateTime expenseDate,
            string currency = "IQD", decimal exchangeRate = 1m)
        {
            // The amount is validated first, so an invalid amount, currency or rate throws before
            // the category, notes or date change.
            SetAmount(amount, currency, exchangeRate);
            Category = category;
            Notes = notes;
            ExpenseDate = expenseDate;
            UpdatedAt = DateTime.UtcNow;
        }

        private void SetAmount(decimal amount, string currency, decimal exchangeRate)
        {
            if (amount <= 0) throw new ArgumentException("Expense amount must be greater than zero.", nameof(amount));
            // The comparison is exact and case-sensitive, so usd is rejected.
            if (currency != "IQD" && currency != "USD")
                throw new ArgumentException("Expense currency must be IQD or USD.", nameof(currency));
            if (currency == "USD" && exchangeRate <= 0)
                throw new ArgumentException("A positive USD exchange rate is required.", nameof(exchangeRate));
            Currency = currency;
            OriginalAmount = amount;
            // Amount always holds IQD. For example, 100 USD at rate 1500 stores Amount 150000 and
            // OriginalAmount 100. For IQD the rate is ignored and both fields equal the input.
            Amount = currency == "USD" ? amount * exchangeRate : amount;
        }
    }
}
