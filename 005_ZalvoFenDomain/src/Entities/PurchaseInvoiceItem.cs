using System;
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Domain.Entities
{
    public class PurchaseInvoiceItem : BaseEntity
    {
        public string LaborCurrency { get; private set; } = "IQD";

        // Private constructor for EF Core
        private PurchaseInvoiceItem() { }

        public string ItemType { get; private set; } = null!; // e.g., Ring, Necklace, Bracelet, Raw
        public int Karat { get; private set; } // 24, 21, 18, etc.
        public decimal Purity { get; private set; } // 875, 999, etc.
        public decimal Weight { get; private set; } // Weight in grams
        public decimal RemainingWeight { get; private set; } // Weight remaining in inventory
        public decimal Amount { get; private set; } // Total price of this item line
        
        // Labor fee recorded on the supplier invoice for this item line.
        public decimal LaborCost { get; private set; }

        // Labor cost tracking (per-piece or per-line)
        public bool IsPerPieceLabor { get; private set; }
        public int PieceCount { get; private set; }
        public decimal PieceLaborCost { get; private set; } // cost per piece

        public bool IsConverted { get; private set; } // Marked fully converted into gold items or sold as scrap
        public Guid? GoldItemId { get; private set; } // Link to the created GoldItem

        // Normalized pure content (24K equivalent)
        public decimal PureWeight => Domain.Common.GoldHelper.To24kEquivalent(Weight, Purity > 0 ? Purity : 875);

        public PurchaseInvoiceItem(
            string itemType,
            int karat,
            decimal purity,
            decimal weight,
            decimal amount,
            decimal laborCost = 0m,
            string laborCurrency = "IQD",
            bool isPerPieceLabor = false,
            int pieceCount = 0,
            decimal pieceLaborCost = 0m)
        {
            // Karat range 1–24 and purity in (0, 1000] are enforced only here; the EF constructor
            // bypasses them.
            if (karat < 1 || karat > 24) throw new ArgumentOutOfRangeException(nameof(karat), "Karat must be between 1 and 24.");
            if (purity <= 0 || purity > 1000) throw new ArgumentOutOfRangeException(nameof(purity), "Purity must be between 0 and 1000.");
            if (weight <= 0) throw new ArgumentOutOfRangeException(nameof(weight), "Weight must be positive.");

            ItemType = itemType;
            Karat = karat;
            Purity = purity;
            Weight = weight;
            // The whole weight starts as available stock.
            RemainingWeight = weight;
            Amount = amount;
            LaborCost = laborCost;
            // Anything other than exactly "USD", including null, is stored as IQD.
            LaborCurrency = laborCurrency == "USD" ? "USD" : "IQD";
            IsPerPieceLabor = isPerPieceLabor;
            PieceCount = pieceCount;
            PieceLaborCost = pieceLaborCost;
            IsConverted = false;
        }

        public decimal GetEffectiveLaborCost()
        {
            // Recomputed from the piece fields, so it agrees with LaborCost only while those
            // fields are unchanged.
            return IsPerPieceLabor ? PieceCount * PieceLaborCost : LaborCost;
        }

        /// <summary>
        /// Restore weight to item when a gold item sale is cancelled.
        /// </summary>
        public void RestoreWeight(decimal weightToRestore)
        {
            if (weightToRestore <= 0) throw new ArgumentException("Weight to restore must be greater than zero.");
            // Restoring can never push remaining stock above the original weight.
            if (RemainingWeight + weightToRestore > Weight) 
                throw new InvalidOperationException("Cannot restore more weight than the original total weight.");
                
            RemainingWeight += weightToRestore;
            // Always true after a positive restore, so restoring any weight clears the converted
            // flag.
            if (RemainingWeight > 0)
            {
                IsConverted = false;
            }
            UpdatedAt = DateTime.UtcNow;
        }

        // Business methods
        public void ConsumeWeight(decimal weightToConsume)
        {
            if (weightToConsume <= 0) throw new ArgumentException("Weight to consume must be greater than zero.");
            // Consuming exactly the remaining weight is allowed and marks the item converted.
            if (weightToConsume > RemainingWeight) throw new InvalidOperationException("Not enough remaining weight in this purchase item.");

            RemainingWeight -= weightToConsume;
            if (RemainingWeight == 0)
            {
                IsConverted = true;
            }
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Sets the flag without touching RemainingWeight, so a converted item may still report
        /// stock.
        /// </summary>
        public void MarkAsConverted()
        {
            IsConverted = true;
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetGoldItemId(Guid goldItemId)
        {
            GoldItemId = goldItemId;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
