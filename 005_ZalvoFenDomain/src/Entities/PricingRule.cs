using System;
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Domain.Entities
{
    /// <summary>
    /// A simple, deterministic pricing rule that decides the labor fee for an item
    /// by its karat, type and weight.
    /// </summary>
    /// <remarks>
    /// Rule fields:
    ///   - Karat       : 0 = any. Otherwise must equal the item's karat.
    ///   - ItemType    : "" or null = any. Otherwise must equal the item's ItemType (case-insensitive).
    ///   - MaxWeight   : item must weigh this much or less. Must be > 0.
    ///   - FlatFeePerPiece : the fixed labor fee per piece (IQD). The calculation is
    ///                       laborPerGram = FlatFeePerPiece / weight (e.g. 2,000,000 / 8.5 = 235,294).
    ///   - IsActive    : rules marked inactive are never matched.
    ///   - Priority    : ordering value of the rule.
    /// </remarks>
    public class PricingRule : BaseEntity
    {
        private PricingRule() { }

        public string Name { get; private set; } = null!;
        public int Karat { get; private set; }
        public string ItemType { get; private set; } = null!;
        public decimal MaxWeight { get; private set; }
        public decimal FlatFeePerPiece { get; private set; }
        public bool IsActive { get; private set; }
        public int Priority { get; private set; }

        public PricingRule(
            string name,
            int karat,
            string itemType,
            decimal maxWeight,
            decimal flatFeePerPiece,
            bool isActive = true,
            int priority = 0)
        {
            Name = name;
            Karat = karat;
            ItemType = itemType;
            MaxWeight = maxWeight;
            FlatFeePerPiece = flatFeePerPiece;
            IsActive = isActive;
            Priority = priority;
        }

        public void Update(string name, int karat, string itemType, decimal maxWeight, decimal flatFeePerPiece, bool isActive, int priority)
        {
            Name = name;
            Karat = karat;
            ItemType = itemType;
            MaxWeight = maxWeight;
            FlatFeePerPiece = flatFeePerPiece;
            IsActive = isActive;
            Priority = priority;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Returns true when this rule applies to an item of the given karat, type and weight.
        /// </summary>
        public bool Matches(int itemKarat, string itemTypeName, decimal weight)
        {
            // Order of checks only matters for cost: any failed check returns false, so a rule
            // with bad MaxWeight or a negative fee never matches.
            if (!IsActive) return false;
            if (weight <= 0) return false;
            if (MaxWeight <= 0) return false;
            if (FlatFeePerPiece < 0) return false;
            // Karat 0 acts as a wildcard.
            if (Karat != 0 && Karat != itemKarat) return false;
            // A null itemTypeName never equals a non-blank ItemType, so it only matches wildcard
            // rules.
            if (!string.IsNullOrWhiteSpace(ItemType)
                && !ItemType.Equals(itemTypeName, StringComparison.OrdinalIgnoreCase))
                return false;
            // Inclusive bound: an item of exactly MaxWeight matches.
            return weight <= MaxWeight;
        }

        /// <summary>
        /// Approximated labor cost per gram using this rule.
        /// </summary>
        public decimal CalculateEffectiveLaborPerGram(decimal weight)
        {
            // Zero or negative weight returns the whole piece fee instead of dividing by zero.
            // Example: 2,000,000 / 8.5 = 235,294.12 per gram.
            return weight > 0 ? FlatFeePerPiece / weight : FlatFeePerPiece;
        }
    }
}
