using System;
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Domain.Entities
{
    /// <summary>
    /// Represents a single monthly balance record as seen in the 'Clients record' Excel file.
    /// This preserves the exact format for the requested clients while supporting multiple materials per row.
    /// </summary>
    public class ExcelLedgerRecord : BaseEntity
    {
        /// <summary>
        /// Uses local time, unlike the UTC stamps used elsewhere.
        /// </summary>
        public DateTime Date { get; set; } = DateTime.Now;
        public string TransactionType { get; set; } = ""; // e.g., بيع, شراء, انتقال, تصفية

        // Gold (grams)
        public decimal GoldForUs { get; set; }
        public decimal GoldForThem { get; set; }

        // Dollars ($)
        public decimal UsdForUs { get; set; }
        public decimal UsdForThem { get; set; }

        // IQD (IQD)
        public decimal IqdForUs { get; set; }
        public decimal IqdForThem { get; set; }

        // Scrap / Melted (كسر)
        public decimal ScrapForUs { get; set; }
        public decimal ScrapForThem { get; set; }
        
        /// <summary>
        /// Row order for display, kept apart from Date.
        /// </summary>
        public int DisplayIndex { get; set; }
    }
}
