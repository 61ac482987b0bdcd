/*
 * One signed movement of scrap gold in or out of the vault, checked when it is built. No method
 * changes it afterwards.
 */
using System;
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Domain.Entities
{
    public class ScrapVaultTransaction : BaseEntity
    {
        public int Karat { get; private set; }
        public decimal Purity { get; private set; }
        /// <summary>
        /// The sign carries the direction, so adding Weight across rows gives the vault's net
        /// balance.
        /// </summary>
        public decimal Weight { get; private set; } // Positive for intake, negative for outtake
        public string TransactionType { get; private set; } = null!; // e.g. Intake, RefinedSale, OpeningBalance
        public string Reference { get; private set; } = null!; // e.g. Reference receipt number or InvoiceId
        public DateTime TransactionDate { get; private set; }

        // Private constructor for EF Core
        private ScrapVaultTransaction() { }

        public ScrapVaultTransaction(int karat, decimal purity, decimal weight, string transactionType, string? reference)
        {
            // Karat must be 1–24, purity must be in (0, 1000], and a transaction type is required.
            if (karat <= 0 || karat > 24) throw new ArgumentException("Karat must be between 1 and 24.");
            if (purity <= 0 || purity > 1000) throw new ArgumentException("Purity must be between 0 and 1000.");
            // Zero is the only weight rejected; any positive or negative amount passes.
            if (weight == 0) throw new ArgumentException("Weight must be non-zero.");
            if (string.IsNullOrWhiteSpace(transactionType)) throw new ArgumentException("Transaction type is required.");

            Karat = karat;
            Purity = purity;
            Weight = weight;
            TransactionType = transactionType;
            // A null reference is stored as an empty string, so Reference is never null.
            Reference = reference ?? string.Empty;
            TransactionDate = DateTime.UtcNow;
        }
    }
}
