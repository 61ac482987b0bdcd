/*
 * Tracks a jewelry repair job from intake to delivery: customer, item details, cost, payments, and
 * a free-form status that starts as Pending. The constructor generates an order number and takes
 * the initial payment. UpdateStatus and RegisterPayment change state afterwards and stamp
 * UpdatedAt.
 */
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Domain.Entities
{
    public class JewelryRepairOrder : BaseEntity
    {
        public string OrderNumber { get; private set; }
        public string CustomerName { get; private set; }
        public string PhoneNumber { get; private set; }
        public string ItemType { get; private set; } // e.g., Ring, Necklace, Bracelet
        public string ProblemDescription { get; private set; }
        public decimal Weight { get; private set; }
        public int Karat { get; private set; }
        // Status can be: Pending, InProgress, Completed, Delivered, Cancelled
        public string Status { get; private set; }
        public decimal ExpectedCost { get; private set; }
        public decimal AmountPaid { get; private set; }
        public DateTime ExpectedDeliveryDate { get; private set; }

        private JewelryRepairOrder() { } // For EF Core

        public JewelryRepairOrder(
            string customerName,
            string phoneNumber,
            string itemType,
            string problemDescription,
            decimal weight,
            int karat,
            decimal expectedCost,
            decimal amountPaid,
            DateTime expectedDeliveryDate)
        {
            // The order number is REP-, the local date as yyyyMMdd, then the first six hex
            // characters of a new GUID in upper case, for example REP-yyyyMMdd-1A2B3C. The date
            // uses local time, unlike the UTC used for UpdatedAt.
            OrderNumber = $"REP-{DateTime.Now:yyyyMMdd}-{Guid.NewGuid().ToString("N").Substring(0, 6).ToUpper()}";
            CustomerName = customerName;
            PhoneNumber = phoneNumber;
            ItemType = itemType;
            ProblemDescription = problemDescription;
            Weight = weight;
            Karat = karat;
            ExpectedCost = expectedCost;
            AmountPaid = amountPaid;
            ExpectedDeliveryDate = expectedDeliveryDate;
            Status = "Pending";
        }

        public void UpdateStatus(string newStatus)
        {
            // Any string is accepted; the values listed above the property are not enforced here.
            Status = newStatus;
            UpdatedAt = DateTime.UtcNow;
        }

        public void RegisterPayment(decimal amount)
        {
            // Adds onto the payment taken at construction.
            AmountPaid += amount;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
