using System;
using System.Collections.Generic;
using System.Linq;
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Domain.Entities
{
    public class PurchaseInvoice : BaseEntity
    {
        public string DealType { get; private set; } = "GoldAccount";
        public List<PurchaseInvoiceItem> Items { get; private set; } = new();
        public List<PurchaseInvoiceExpense> Expenses { get; private set; } = new();

        // Private constructor for EF Core
        private PurchaseInvoice() { }

        public string InvoiceNumber { get; private set; } = null!;
        public DateTime InvoiceDate { get; private set; }
        public Guid SupplierId { get; private set; }
        public string SupplierName { get; private set; } = null!;
        public string InvoiceCurrency { get; private set; } = null!;
        public decimal TotalWeight { get; private set; } // Sum of all item weights
        public decimal TotalAmount { get; private set; } // Sum of all item amounts (before gold shop expenses)
        public decimal SecondaryAmount { get; private set; } = 0m; // Value of the non-invoice currency
        public decimal GoldRate { get; private set; } // 24K pure gold rate at the time of purchase
        public decimal PaidAmountIQD { get; private set; }
        public decimal PaidAmountUSD { get; private set; }
        public decimal PaidAmountGold { get; private set; }
        public string Notes { get; private set; } = null!;

        /// <summary>
        /// Pure (24K) gold of a cash deal set off against the supplier's gold balance and the gold
        /// paid, rather than paid for; 0 when there is none. Null on invoices recorded before the
        /// column existed.
        /// </summary>
        public decimal? GoldOffsetPure { get; private set; }

        // Calculated properties
        public decimal TotalAmountIQD => InvoiceCurrency == "IQD" ? TotalAmount : SecondaryAmount;
        public decimal TotalAmountUSD => InvoiceCurrency == "USD" ? TotalAmount : SecondaryAmount;
        public decimal TotalPureWeight => Items.Sum(i => i.PureWeight); // Weight converted to 24K
        /// <summary>
        /// Unlike TotalAmount, this is recomputed from the loaded Items, so it needs the Items
        /// collection loaded to be correct.
        /// </summary>
        public decimal TotalGoldValue => Items.Sum(i => i.Amount);

        /// <summary>
        /// The portion of invoice labor in IQD (items whose labor currency is IQD or not set).
        /// </summary>
        public decimal TotalLaborIQD => Items
            .Where(i => i.LaborCurrency == "IQD" || string.IsNullOrEmpty(i.LaborCurrency))
            .Sum(i => i.GetEffectiveLaborCost());

        /// <summary>
        /// The portion of invoice labor recorded in USD.
        /// </summary>
        public decimal TotalLaborUSD => Items
            .Where(i => i.LaborCurrency == "USD")
            .Sum(i => i.GetEffectiveLaborCost());

        /// <summary>
        /// All charges that count towards the supplier debt (shop expenses are excluded):
        /// for each currency, the item-level labor recorded in that currency PLUS extra
        /// expenses paid "WithLabor".
        /// </summary>
        public decimal TotalChargesIQD =>
            TotalLaborIQD +
            Expenses.Where(e => e.PaymentMethod == PurchaseInvoiceExpense.WithLabor && e.Currency == "IQD").Sum(e => e.Amount);

        public decimal TotalChargesUSD =>
            TotalLaborUSD +
            Expenses.Where(e => e.PaymentMethod == PurchaseInvoiceExpense.WithLabor && e.Currency == "USD").Sum(e => e.Amount);

        /// <summary>
        /// "مصاريف على المحل" totals — expenses paid from the shop treasury, which do not
        /// add to supplier debt.
        /// </summary>
        public decimal ShopExpensesIQD => Expenses
            .Where(e => e.IsShopExpense && e.Currency != "USD")
            .Sum(e => e.Amount);

        public decimal ShopExpensesUSD => Expenses
            .Where(e => e.IsShopExpense && e.Currency == "USD")
            .Sum(e => e.Amount);

        /// <summary>
        /// How much of this invoice's labor & expenses the shop has already settled towards the supplier.
        /// null means nothing was explicitly recorded — in that case the full charges are treated as paid.
        /// </summary>
        public decimal? LaborPaidIQD { get; private set; }
        public decimal? LaborPaidUSD { get; private set; }

        /// <summary>
        /// Effective paid amount; defaults to the full invoice charges when nothing was explicitly recorded.
        /// </summary>
        public decimal EffectiveLaborPaidIQD => LaborPaidIQD ?? TotalChargesIQD;
        public decimal EffectiveLaborPaidUSD => LaborPaidUSD ?? TotalChargesUSD;

        /// <summary>
        /// Can be negative if charges shrink after a payment was recorded, since the bound is
        /// checked only in SetLaborPayment.
        /// </summary>
        public decimal LaborRemainingIQD => TotalChargesIQD - EffectiveLaborPaidIQD;
        public decimal LaborRemainingUSD => TotalChargesUSD - EffectiveLaborPaidUSD;

        /// <summary>
        /// Paid amounts must lie between zero and the current charges per currency; both currencies
        /// are stored together, so a call always records an explicit value and ends the "treated as
        /// paid" default.
        /// </summary>
        public void SetLaborPayment(decimal paidIQD, decimal paidUSD)
        {
            if (paidIQD < 0 || paidUSD < 0)
                throw new InvalidOperationException("المدفوع من الأجور والمصاريف لا يمكن أن يكون سالباً.");
            if (paidIQD > TotalChargesIQD)
                throw new InvalidOperationException($"المدفوع بالدينار ({paidIQD:N0}) أكبر من مجموع الأجور والمصاريف بالدينار ({TotalChargesIQD:N0}).");
            if (paidUSD > TotalChargesUSD)
                throw new InvalidOperationException($"المدفوع بالدولار ({paidUSD:N2}) أكبر من مجموع الأجور والمصاريف بالدولار ({TotalChargesUSD:N2}).");
            LaborPaidIQD = paidIQD;
            LaborPaidUSD = paidUSD;
            UpdatedAt = DateTime.UtcNow;
        }

        public PurchaseInvoice(
            string invoiceNumber,
            Guid supplierId,
            string supplierName,
            string invoiceCurrency,
            decimal goldRate,
            string notes = "",
            string dealType = "GoldAccount")
        {
            InvoiceNumber = invoiceNumber;
            // Set to now on creation; PreserveInvoiceDate restores the earlier date when an
            // invoice is rebuilt.
            InvoiceDate = DateTime.UtcNow;
            SupplierId = supplierId;
            SupplierName = supplierName;
            InvoiceCurrency = invoiceCurrency;
            GoldRate = goldRate;
            Notes = notes;
            // Blank or null deal type falls back to "GoldAccount", same as SetDealType.
            DealType = string.IsNullOrWhiteSpace(dealType) ? "GoldAccount" : dealType;
        }

        /// <summary>
        /// Updates the deal type after the invoice already exists.
        /// </summary>
        public void SetDealType(string dealType)
        {
            DealType = string.IsNullOrWhiteSpace(dealType) ? "GoldAccount" : dealType;
            UpdatedAt = DateTime.UtcNow;
        }

        public PurchaseInvoiceItem AddItem(string itemType, int karat, decimal purity, decimal weight, decimal amount, 
                                           decimal laborCost = 0m, string laborCurrency = "IQD", 
                                           bool isPerPieceLabor = false, int pieceCount = 0, decimal pieceLaborCost = 0m)
        {
            // Per-piece labor is piece count times piece cost. Example: 3 pieces at 25,000 =
            // 75,000, stored as LaborCost too.
            decimal effectiveLabor = isPerPieceLabor ? pieceCount * pieceLaborCost : laborCost;
            var item = new PurchaseInvoiceItem(itemType, karat, purity, weight, amount, effectiveLabor, laborCurrency, isPerPieceLabor, pieceCount, pieceLaborCost);
            Items.Add(item);
            // Running totals are only added to here; no method removes items, so they can diverge
            // from Items if the list is changed directly.
            TotalWeight += weight;
            TotalAmount += amount;
            UpdatedAt = DateTime.UtcNow;
            return item;
        }

        public void AddExpense(string expenseType, string description, decimal amount, string currency, string paidToParty, string paymentMethod)
        {
            // Zero or negative amounts are silently skipped here rather than letting the expense
            // constructor throw.
            if (amount <= 0) return;
            var expense = new PurchaseInvoiceExpense(expenseType, description, amount, currency, paidToParty, paymentMethod);
            // Uses this invoice's Id, which BaseEntity assigns at construction, so the link is
            // valid before saving.
            expense.SetInvoiceId(Id);
            Expenses.Add(expense);
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetGoldOffset(decimal goldOffsetPure)
        {
            GoldOffsetPure = goldOffsetPure;
            UpdatedAt = DateTime.UtcNow;
        }

        public void PreserveInvoiceDate(DateTime originalDate)
        {
            InvoiceDate = originalDate;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Values are stored as given, with no sign or total check.
        /// </summary>
        public void SetPaidAmounts(decimal iqd, decimal usd, decimal gold)
        {
            PaidAmountIQD = iqd;
            PaidAmountUSD = usd;
            PaidAmountGold = gold;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
