using System;
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Domain.Entities
{
    /// <summary>
    /// Metal Account for internal treasury and exchange management.
    /// حساب الصيرفة / الحساب المعدني
    /// </summary>
    public class MetalAccount : BaseEntity
    {
        public string AccountName { get; private set; } = null!;
        
        /// <summary>
        /// Money balance in IQD / الرصيد النقدي بالدينار العراقي.
        /// </summary>
        public decimal CurrencyBalance { get; private set; }

        /// <summary>
        /// Gold balance in grams (24-karat equivalent) / رصيد الذهب بالغرام (عيار 24).
        /// </summary>
        public decimal GoldWeightBalance { get; private set; }

        public int Karat { get; private set; }
        public decimal Purity { get; private set; }

        /// <summary>
        /// Category of account: "MoneyAccount" (CurrencyBalance only) or "GoldAccount" (GoldWeightBalance only)
        /// </summary>
        public string AccountType { get; private set; } = null!;

        // Constructor for EF Core
        protected MetalAccount() { }

        /// <summary>
        /// Karat and Purity are stored as given with no range check, unlike the invoice item and
        /// scrap vault constructors.
        /// </summary>
        public MetalAccount(string accountName, string accountType, int karat, decimal purity, decimal initialCurrency = 0m, decimal initialGold = 0m)
        {
            AccountName = accountName;
            AccountType = accountType;
            Karat = karat;
            Purity = purity;
            CurrencyBalance = initialCurrency;
            GoldWeightBalance = initialGold;
        }

        /// <summary>
        /// Amount is signed: a negative value debits the balance, and nothing stops it from going
        /// below zero.
        /// </summary>
        public void AdjustCurrency(decimal amount)
        {
            CurrencyBalance += amount;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Signed like AdjustCurrency; no check keeps the gold balance non-negative.
        /// </summary>
        public void AdjustGold(decimal amount)
        {
            GoldWeightBalance += amount;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
