using System;
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Domain.Entities
{
    public class PurchaseInvoiceExpense : BaseEntity
    {
        // Charges with this payment method create supplier liability that counts towards TotalChargesIQD/USD.
        public const string WithLabor = "WithLabor";

        // Paid by the shop. Never added to supplier liability: this is a current expense for the shop.
        public const string AsShopExpense = "ShopExpense";

        // Private constructor for EF Core
        private PurchaseInvoiceExpense() { }

        public string Currency { get; private set; } = "USD";

        public Guid? ExpenseId { get; private set; }

        // Whether this row was paid immediately by the shop (not debited to the supplier's account).
        // Derived, not a user choice: only ShopExpense rows count as current shop spending.
        public bool IsShopExpense => PaymentMethod == AsShopExpense;

        /// <summary>
        /// Only ShopExpense rows may carry an Expense link; others throw.
        /// </summary>
        public void LinkExpense(Guid expenseId)
        {
            if (!IsShopExpense)
                throw new InvalidOperationException("Only shop expenses are linked to an Expense record.");
            ExpenseId = expenseId;
            UpdatedAt = DateTime.UtcNow;
        }

        public Guid PurchaseInvoiceId { get; private set; }
        public string ExpenseType { get; private set; } = null!; // e.g., "نولون", "نقل", "رشوات", "هدايا"
        public string Description { get; private set; } = null!; // Free text description
        public decimal Amount { get; private set; }
        public string PaidToParty { get; private set; } = null!; // Text input: who did the expense belong to
        public string PaymentMethod { get; private set; } = null!; // e.g. "WithLabor", "ShopExpense" or "Cash"

        public PurchaseInvoiceExpense(
            string expenseType,
            string description,
            decimal amount,
            string currency,
            string paidToParty,
            string paymentMethod)
        {
            // Amount must be positive; AddExpense on the invoice skips such rows before reaching
            // here.
            if (amount <= 0) throw new ArgumentOutOfRangeException(nameof(amount), "Expense amount must be positive.");
            ExpenseType = string.IsNullOrWhiteSpace(expenseType) ? "أخرى" : expenseType.Trim();
            Description = description?.Trim() ?? "";
            Amount = amount;
            // Only exact "IQD" stays IQD; every other value, including null, becomes USD.
            Currency = currency == "IQD" ? "IQD" : "USD";
            PaidToParty = paidToParty?.Trim() ?? "";
            // Blank payment method becomes "Cash", which counts neither as supplier charge nor
            // shop expense.
            PaymentMethod = string.IsNullOrWhiteSpace(paymentMethod) ? "Cash" : paymentMethod.Trim();

            // Legacy "DueToThirdParty" rows are mapped to "SupplierAccount".
            if (PaymentMethod == "DueToThirdParty")
                PaymentMethod = "SupplierAccount";
        }

        public void SetInvoiceId(Guid invoiceId)
        {
            PurchaseInvoiceId = invoiceId;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
