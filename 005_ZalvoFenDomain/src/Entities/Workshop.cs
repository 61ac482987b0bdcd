using System;
using System.Collections.Generic;
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Domain.Entities
{
    public class Workshop : BaseEntity
    {
        public string Name { get; private set; } = null!;
        public string Phone { get; private set; } = null!;
        
        // Gold currently held by the workshop (in grams)
        public decimal TotalGoldWithWorkshop { get; private set; }
        
        // Leftover/wasted gold from manufacturing (in grams)
        public decimal TotalWaste { get; private set; }

        // Amount still owed in IQD (debt to workshop)
        public decimal AccountBalance { get; private set; }

        // Navigation property for orders list
        public ICollection<ManufacturingOrder> Orders { get; private set; } = new List<ManufacturingOrder>();

        // Constructor for EF Core
        protected Workshop() { }

        public Workshop(string name, string phone)
        {
            Name = name;
            Phone = phone;
            TotalGoldWithWorkshop = 0m;
            TotalWaste = 0m;
            AccountBalance = 0m;
        }

        // Methods to adjust gold and wallet
        public void AddGold(decimal weight)
        {
            TotalGoldWithWorkshop += weight;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Both returned gold and waste leave the workshop's holding; waste is also added to the
        /// running total. No check keeps the holding non-negative.
        /// </summary>
        public void RemoveGold(decimal amountReturned, decimal waste)
        {
            // Total removed from workshop = given back + leftover waste
            TotalGoldWithWorkshop -= (amountReturned + waste);
            TotalWaste += waste;
            UpdatedAt = DateTime.UtcNow;
        }

        public void AddDebt(decimal laborCost)
        {
            AccountBalance += laborCost;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Overpaying is allowed and drives the balance negative.
        /// </summary>
        public void PayDebt(decimal amountPaid)
        {
            AccountBalance -= amountPaid;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
