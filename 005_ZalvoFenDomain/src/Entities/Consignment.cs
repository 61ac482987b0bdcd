/*
 * Captures a single gold consignment with a party: weight, karat, purity, direction and open or
 * closed status. The constructor validates the numeric inputs and stamps the date. No method
 * changes any property afterwards, so each instance is fixed once created.
 */
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Domain.Entities
{
    /// <summary>
    /// ذمم ومخزون العهدات — واردة من تجار أو صادرة.
    /// </summary>
    public class Consignment : BaseEntity
    {
        public string PartyName { get; private set; } = string.Empty;
        public decimal TotalWeight { get; private set; }
        public int Karat { get; private set; }
        public decimal Purity { get; private set; }
        public string Type { get; private set; } = "Inbound"; // "Inbound" (وارد) or "Outbound" (صادر)
        public string Status { get; private set; } = "Open"; // "Open" or "Closed"
        public DateTime ConsignmentDate { get; private set; } = DateTime.UtcNow;

        // For EF Core deserialization
        private Consignment() { }

        public Consignment(string partyName, decimal totalWeight, int karat, decimal purity, string type, string status)
        {
            if (string.IsNullOrWhiteSpace(partyName)) throw new ArgumentException("Party name cannot be empty.", nameof(partyName));
            // Enforced ranges: weight above zero, karat 1 to 24 inclusive, and purity above zero
            // and at most 1000. For example, karat 0 or 25 throws, and purity 1000 passes.
            if (totalWeight <= 0) throw new ArgumentException("Total weight must be positive.", nameof(totalWeight));
            if (karat <= 0 || karat > 24) throw new ArgumentException("Karat must be between 1 and 24.", nameof(karat));
            if (purity <= 0 || purity > 1000) throw new ArgumentException("Purity must be between 0 and 1000.", nameof(purity));
            
            PartyName = partyName;
            TotalWeight = totalWeight;
            Karat = karat;
            Purity = purity;
            // Type and Status are checked only for null; any other string is stored, including one
            // outside the values named in the property comments.
            Type = type ?? throw new ArgumentNullException(nameof(type));
            Status = status ?? throw new ArgumentNullException(nameof(status));
            ConsignmentDate = DateTime.UtcNow;
        }
    }
}
