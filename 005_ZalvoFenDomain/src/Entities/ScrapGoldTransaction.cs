/*
 * Records one purchase of scrap gold from a named customer. The constructor rejects bad weight,
 * karat, purity, price or name. After creation, only the status can change.
 */
using System;
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Domain.Entities
{
    public class ScrapGoldTransaction : BaseEntity
    {
        // Private constructor for EF Core
        private ScrapGoldTransaction() { }

        public decimal GrossWeight { get; private set; }
        public int EstimatedKarat { get; private set; }
        public decimal Purity { get; private set; }
        public decimal PurchasePrice { get; private set; }
        
        // Denormalized customer name since no Customer entity is created for scrap sellers
        public string CustomerName { get; private set; } = string.Empty;
        public string Status { get; private set; } = "InStore"; // InStore, Melted, SoldToRefiner
        public DateTime TransactionDate { get; private set; } = DateTime.UtcNow;

        /// <summary>
        /// Karat must be positive, with no upper limit here. Purity is in parts per thousand within
        /// (0, 1000], so 875 and 1000 pass and 0 fails. A price of zero is allowed. A blank
        /// customer name throws. The status is not checked.
        /// </summary>
        public ScrapGoldTransaction(decimal grossWeight, int estimatedKarat, decimal purity, decimal purchasePrice, string customerName, string status = "InStore")
        {
            if (grossWeight <= 0) throw new ArgumentException("Gross weight must be positive.");
            if (estimatedKarat <= 0) throw new ArgumentException("Karat must be positive.");
            if (purity <= 0 || purity > 1000) throw new ArgumentException("Purity must be between 0 and 1000.");
            if (purchasePrice < 0) throw new ArgumentException("Purchase price cannot be negative.");
            if (string.IsNullOrWhiteSpace(customerName)) throw new ArgumentException("Customer name is required.");

            GrossWeight = grossWeight;
            EstimatedKarat = estimatedKarat;
            Purity = purity;
            PurchasePrice = purchasePrice;
            CustomerName = customerName;
            Status = status;
            // The date is taken at construction, so a record always carries the time it was
            // created, not a time supplied by the caller.
            TransactionDate = DateTime.UtcNow;
        }

        /// <summary>
        /// Stores any string as the new status, with no check on the value or on the order of
        /// changes; it stamps UpdatedAt.
        /// </summary>
        public void UpdateStatus(string newStatus)
        {
            Status = newStatus;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
