/*
 * Tracks a business partner: contact details, ownership share and three IQD balances. The capital
 * is set directly. The current account rises through deposits and profit shares and falls only
 * through checked withdrawals. Each change stamps UpdatedAt from the base entity.
 */
using System;
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Domain.Entities
{
    public class Partner : BaseEntity
    {
        // Private constructor for EF Core
        private Partner() { }

        public string FullName { get; private set; }
        public string Phone { get; private set; }
        public decimal OwnershipPercentage { get; private set; }
        
        // Current principal balance (rasmal) in IQD
        // رصيد رأس المال الأساسي (الرأسمال) بالدينار العراقي
        public decimal CapitalBalance { get; private set; }

        // Current account balance (Principal + Share of Profit - Withdrawals) in IQD
        public decimal CurrentAccountBalance { get; private set; }

        // Accrued but unpaid/un-withdrawn share of profit
        public decimal ProfitShareDue { get; private set; }

        /// <summary>
        /// New partners start active; SetActiveStatus is the only way to change this.
        /// </summary>
        public bool IsActive { get; private set; } = true;

        /// <summary>
        /// Only capital can be given at creation; the current account and profit due always start
        /// at zero.
        /// </summary>
        public Partner(
            string fullName,
            string phone,
            decimal ownershipPercentage,
            decimal capitalBalance = 0m)
        {
            FullName = fullName;
            Phone = phone;
            OwnershipPercentage = ownershipPercentage;
            CapitalBalance = capitalBalance;
            CurrentAccountBalance = 0m;
            ProfitShareDue = 0m;
        }

        /// <summary>
        /// Replaces name, phone and ownership share together; the capital and both balances are
        /// left as they are.
        /// </summary>
        public void UpdateInfo(string fullName, string phone, decimal ownershipPercentage)
        {
            FullName = fullName;
            Phone = phone;
            OwnershipPercentage = ownershipPercentage;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Overwrites the capital rather than adding to it, and does not touch the current account.
        /// </summary>
        public void SetCapitalBalance(decimal amount)
        {
            CapitalBalance = amount;
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetActiveStatus(bool isActive)
        {
            IsActive = isActive;
            UpdatedAt = DateTime.UtcNow;
        }

        // Current account methods
        public void AddToCurrentAccount(decimal amount)
        {
            // Uses the amount as signed, without the checks that WithdrawFromCurrentAccount
            // applies.
            CurrentAccountBalance += amount;
            UpdatedAt = DateTime.UtcNow;
        }

        public void WithdrawFromCurrentAccount(decimal amount)
        {
            // Zero or negative amounts are rejected first, then overdrafts: with a balance of
            // 500,000, withdrawing 600,000 throws and withdrawing 500,000 leaves 0.
            if (amount <= 0) throw new ArgumentException("مبلغ السحب يجب أن يكون أكبر من الصفر.", nameof(amount));
            if (amount > CurrentAccountBalance) throw new InvalidOperationException("رصيد الحساب الجاري غير كافٍ للسحب.");
            CurrentAccountBalance -= amount;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Credits both ProfitShareDue and the current account. A share of 100,000 raises each by
        /// 100,000, and a later withdrawal lowers only the current account, so ProfitShareDue keeps
        /// the accrued total.
        /// </summary>
        public void AddProfitShare(decimal amount)
        {
            ProfitShareDue += amount;
            CurrentAccountBalance += amount;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
