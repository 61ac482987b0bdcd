/*
 * Records one item received back from a workshop against a ManufacturingOrder, linked by
 * ManufacturingOrderId. Its barcode, weight, karat, purity and labor cost are stored exactly as
 * passed in.
 */
using ZalvoFen.Domain.Common;
using System;

namespace ZalvoFen.Domain.Entities
{
    public class ManufacturingReceipt : BaseEntity
    {
        public Guid ManufacturingOrderId { get; private set; }
        public string ReceivedItemBarcode { get; private set; }
        public decimal ReceivedWeight { get; private set; }
        public int Karat { get; private set; }
        public decimal Purity { get; private set; }
        public decimal LaborCost { get; private set; }

        public ManufacturingOrder Order { get; private set; }

        /// <summary>
        /// Leaves every value at its default; only the public constructor sets them.
        /// </summary>
        protected ManufacturingReceipt() { }

        public ManufacturingReceipt(Guid manufacturingOrderId, string receivedItemBarcode, decimal receivedWeight, int karat, decimal purity, decimal laborCost)
        {
            ManufacturingOrderId = manufacturingOrderId;
            ReceivedItemBarcode = receivedItemBarcode;
            ReceivedWeight = receivedWeight;
            Karat = karat;
            Purity = purity;
            LaborCost = laborCost;
        }
    }
}
