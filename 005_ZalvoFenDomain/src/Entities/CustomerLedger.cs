/*
 * Keeps a customer's account settings: contact details, credit limits in IQD, USD and gold, a
 * hard-limit switch, a monthly interest rate, and bounded free-text notes. SetNotes normalizes and
 * length-checks the notes and is reused by the constructor. SetCreditLimits replaces all limits
 * and the rate together.
 */
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Domain.Entities
{
    public class CustomerLedger : BaseEntity
    {
        public string CustomerName { get; private set; } = default!;
        public string PhoneNumber { get; private set; } = default!;
        public string? Address { get; private set; }
        public decimal CreditLimit { get; private set; }
        public decimal CreditLimitUSD { get; private set; }
        public decimal CreditLimitGold { get; private set; }
        public string CurrencyCode { get; private set; } = "IQD";
        /// <summary>Monthly simple interest on overdue negative balance (% per month). Per-customer override; shop default at Settings.</summary>
        public decimal MonthlyInterestRate { get; private set; }
        public bool HardLimitEnabled { get; private set; } = true;

        public string? Notes { get; private set; }

        /// <summary>Guard against oversized memos (paste abuse).</summary>
        public const int MaxNotesLength = 1000;

        public void SetNotes(string? notes)
        {
            // Blank or whitespace-only notes become null; otherwise surrounding whitespace is
            // trimmed before the length check, so padding does not count toward the limit. For
            // example, 995 characters wrapped in spaces are accepted.
            var trimmed = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
            if (trimmed is not null && trimmed.Length > MaxNotesLength)
                throw new ArgumentException($"الملاحظة أطول من {MaxNotesLength} حرف.");
            Notes = trimmed;
            UpdatedAt = DateTime.UtcNow;
        }

        private CustomerLedger() { } // EF Core

        public CustomerLedger(string name, string phone, string address = "", decimal limit = 5000000m, string currencyCode = "IQD", decimal limitUSD = 0m, decimal limitGold = 0m, bool hardLimit = true, decimal monthlyInterestRate = 0m, string? notes = null)
        {
            // SetNotes stamps UpdatedAt, so the next line clears it again and a new ledger starts
            // with no update time.
            SetNotes(notes);
            UpdatedAt = null;
            CustomerName = name;
            PhoneNumber = phone;
            Address = address;
            CreditLimit = limit;
            CreditLimitUSD = limitUSD;
            CreditLimitGold = limitGold;
            HardLimitEnabled = hardLimit;
            // Only the exact string USD is kept; usd, null or any other code becomes IQD.
            CurrencyCode = (currencyCode == "USD") ? "USD" : "IQD";
            // Negative rates clamp to zero, so -2 is stored as 0.
            MonthlyInterestRate = Math.Max(0m, monthlyInterestRate);
        }

        /// <summary>Credit window settings: limits enforced only when hardLimit is true (manual invoices).</summary>
        public void SetCreditLimits(decimal limitIQD, decimal limitUSD, decimal limitGold, bool hardLimit, decimal monthlyInterestRate = 0m)
        {
            // Any negative limit throws before anything is assigned, so a rejected call leaves all
            // limits unchanged; zero is allowed.
            if (limitIQD < 0 || limitUSD < 0 || limitGold < 0)
                throw new ArgumentException("لا يمكن أن تكون حدود الائتمان سالبة.");
            CreditLimit = limitIQD;
            CreditLimitUSD = limitUSD;
            CreditLimitGold = limitGold;
            HardLimitEnabled = hardLimit;
            // Clamp on write.
            MonthlyInterestRate = Math.Max(0m, monthlyInterestRate);
        }
    }
}
