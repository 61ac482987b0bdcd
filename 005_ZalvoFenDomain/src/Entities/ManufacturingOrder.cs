/*
 * Records gold sent to a workshop for manufacture. The constructor fixes what was sent and opens
 * the order as "Pending" with a UTC order date. SetAdditionalDetails later fills in net gold,
 * stone and receiver details, and CompleteOrder moves the order to "Completed", while Receipts
 * collects the ManufacturingReceipt rows that point back to it.
 */
using ZalvoFen.Domain.Common;
using System;
using System.Collections.Generic;

namespace ZalvoFen.Domain.Entities
{
    public class ManufacturingOrder : BaseEntity
    {
        public string OrderNumber { get; private set; }
        public Guid WorkshopId { get; private set; }
        public decimal SentRawWeight { get; private set; }
        public decimal NetGoldWeight { get; private set; }
        public decimal StoneWeight { get; private set; }
        public decimal StonePrice { get; private set; }
        public string ReceiverName { get; private set; }
        public int SentKarat { get; private set; }
        public decimal EstimatedWorkshopFees { get; private set; }
        /// <summary>
        /// A plain string, set to "Pending" by the constructor and to "Completed" by CompleteOrder.
        /// </summary>
        public string Status { get; private set; } // Pending, Completed
        public DateTime OrderDate { get; private set; }

        public Workshop Workshop { get; private set; }
        public ICollection<ManufacturingReceipt> Receipts { get; private set; } = new List<ManufacturingReceipt>();

        protected ManufacturingOrder() { }

        public ManufacturingOrder(string orderNumber, Guid workshopId, decimal sentRawWeight, int sentKarat, decimal estimatedWorkshopFees)
        {
            OrderNumber = orderNumber;
            WorkshopId = workshopId;
            SentRawWeight = sentRawWeight;
            SentKarat = sentKarat;
            EstimatedWorkshopFees = estimatedWorkshopFees;
            Status = "Pending";
            OrderDate = DateTime.UtcNow;
        }

        public void SetAdditionalDetails(decimal netGoldWeight, decimal stoneWeight, decimal stonePrice, string receiverName)
        {
            NetGoldWeight = netGoldWeight;
            StoneWeight = stoneWeight;
            StonePrice = stonePrice;
            // A null receiver name is stored as empty; the numeric details are stored unchecked
            // and are overwritten by any later call.
            ReceiverName = receiverName ?? string.Empty;
        }

        /// <summary>
        /// The current status is not checked, so a repeat call only refreshes UpdatedAt.
        /// </summary>
        public void CompleteOrder()
        {
            Status = "Completed";
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
