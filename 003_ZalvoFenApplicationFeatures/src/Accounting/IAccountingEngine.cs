/*
 * Declares the operations that application features call to post the accounting side of business
 * events. These cover boutique sales, purchases and expenses; stock and manufacturing movements;
 * staff pay; repairs, returns and trade-ins; supplier and workshop dealings; audits, daily
 * closures and fiscal-year close; POS composite sales; gold settlements; and partner equity. Every
 * member is asynchronous, and most return a bare Task. A few return values that later calls take
 * back, such as a Guid from a custom journal entry. Cancellation tokens sit in different positions
 * and are often optional, so callers should name later optional arguments.
 */
using ZalvoFen.Application.Features.Accounting.Commands;
using ZalvoFen.Domain.Entities;

namespace ZalvoFen.Application.Features.Accounting;

public interface IAccountingEngine
{
    // ==========================================
    // 1. BOUTIQUE OPERATIONS (Inventory & Sales)
    // ==========================================
    Task RecordScrapToFinishedTransferAsync(
        string barcode,
        decimal weight,
        int karat,
        decimal purity,
        decimal laborCostIQD = 0,
        CancellationToken ct = default);
    Task RecordSalesInvoiceAsync(Invoice invoice, CancellationToken cancellationToken);

    /// <summary>
    /// Gold paid on a purchase defaults to 21 karat at purity 875, and 21/24 × 1000 = 875, so
    /// purity here is per thousand. A caller paying other gold should pass karat and purity
    /// together.
    /// </summary>
    Task RecordPurchaseInvoiceAsync(
        PurchaseInvoice purchaseInvoice,
        decimal paidIQD,
        decimal paidUSD,
        decimal paidGold,
        int paidGoldKarat = 21,
        decimal paidGoldPurity = 875m,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reversing an expense takes the Expense entity itself. The general reversal below takes only
    /// an existing journal entry's Guid and a reason.
    /// </summary>
    Task RecordExpenseAsync(Expense expense, CancellationToken cancellationToken);
    Task ReverseExpenseAsync(Expense expense, CancellationToken cancellationToken);
    Task ReverseJournalEntryAsync(Guid originalEntryId, string reason, CancellationToken ct);

    /// <summary>
    /// Lines arrive as OpeningBalanceItem values, and the result is a Guid, the same type
    /// ReverseJournalEntryAsync takes to identify an entry.
    /// </summary>
    Task<Guid> RecordCustomJournalEntryAsync(DateTime entryDate, string referenceNumber, string source, string description, IEnumerable<OpeningBalanceItem> lines, CancellationToken cancellationToken);

    /// <summary>
    /// Allocation is keyed by both the customer and a journal entry id and returns a decimal.
    /// RollbackCustomerPaymentAllocationAsync takes only that journal entry id, so the same id must
    /// be kept for a later rollback.
    /// </summary>
    Task<decimal> AllocateCustomerPaymentAsync(
        Guid customerId,
        Guid journalEntryId,
        string paymentReference,
        decimal amountIQD,
        CancellationToken ct = default);
    Task RollbackCustomerPaymentAllocationAsync(Guid journalEntryId, CancellationToken ct = default);
    /// <summary>
    /// Works per invoice and carries a reason, unlike the rollback above, which works per journal
    /// entry.
    /// </summary>
    Task RefundInvoiceAllocatedPaymentsAsync(Invoice invoice, string reason, CancellationToken ct = default);

    /// <summary>
    /// laborCostUSD follows the cancellation token, so a caller with only an IQD cost can stop
    /// after the token, while one with a USD cost must add it after the token.
    /// </summary>
    Task RecordInventoryAdditionAsync(GoldItem item, decimal laborCostIQD, CancellationToken cancellationToken, decimal laborCostUSD = 0);
    /// <summary>
    /// The returned tuple reports the labour cost, in IQD and USD, that the deletion removed from
    /// stock, for callers that need them after posting.
    /// </summary>
    Task<(decimal RemovedCostIQD, decimal RemovedCostUSD)> RecordInventoryDeletionAsync(GoldItem item, CancellationToken cancellationToken);

    /// <summary>
    /// sentPurity and fromScrapVault come after the token; leaving them out passes null and false.
    /// </summary>
    Task RecordManufacturingIssueAsync(
        ManufacturingOrder order,
        string paymentMethod,
        CancellationToken cancellationToken,
        decimal? sentPurity = null,
        bool fromScrapVault = false);
    /// <summary>
    /// workshopId and the three WIP values are all nullable; the WIP karat, purity and weight
    /// default to null when omitted.
    /// </summary>
    Task RecordManufacturingReceiptAsync(
        ManufacturingReceipt receipt,
        Guid? workshopId,
        CancellationToken cancellationToken,
        int? wipKarat = null,
        decimal? wipPurity = null,
        decimal? wipWeight = null);
    Task RecordManufacturingSettlementAsync(ManufacturingOrder order, CancellationToken cancellationToken);

    // Staff Finance
    Task RecordStaffLoanIssueAsync(Employee employee, decimal amount, CancellationToken cancellationToken);
    Task RecordStaffLoanRepaymentAsync(Employee employee, decimal amount, CancellationToken cancellationToken);
    /// <summary>
    /// Gross salary, loan deduction and net payment arrive as three separate figures, so the caller
    /// supplies the net: a gross of 1,000,000 less a 200,000 deduction is passed as 800,000.
    /// </summary>
    Task RecordSalaryPaymentAsync(Employee employee, decimal totalSalary, decimal loanDeducted, decimal netPaid, CancellationToken cancellationToken);

    // Workshop Repair Finance
    Task RecordRepairRevenueAsync(string orderNumber, string customerName, decimal amount, CancellationToken cancellationToken);
    /// <summary>
    /// Recording and releasing custody take the same order number, customer name, weight and karat,
    /// so a release can be given the values of the earlier custody posting.
    /// </summary>
    Task RecordRepairAssetCustodyAsync(string orderNumber, string customerName, decimal weight, int karat, CancellationToken cancellationToken);
    Task ReleaseRepairAssetCustodyAsync(string orderNumber, string customerName, decimal weight, int karat, CancellationToken cancellationToken);

    // Return & Purchase Finance
    Task RecordSalesReturnAsync(ReturnReceipt receipt, bool isFullRefund, CancellationToken cancellationToken);
    Task RecordScrapPurchaseAsync(ScrapGoldTransaction transaction, CancellationToken cancellationToken);
    Task RecordTradeInAsync(TradeInReceipt receipt, CancellationToken cancellationToken);

    // Alchemy (Scrap/Inventory Conversions)
    Task RecordScrapToInventoryConversionAsync(string barcode, decimal weight, int karat, decimal purity, decimal laborCost, CancellationToken cancellationToken);
    /// <summary>
    /// The conversion to scrap carries both lost labour and lost stone cost, whereas the
    /// scrap-to-inventory conversion above carries a single labour cost.
    /// </summary>
    Task RecordInventoryToScrapConversionAsync(string barcode, decimal weight, int karat, decimal purity, decimal lostLaborCost, decimal lostStoneCost, CancellationToken cancellationToken);

    // Inventory Audit (Shrinkage & Manufacturing Waste)
    Task RecordInventoryWeightAdjustmentAsync(GoldItem item, decimal weightDelta, int karat, decimal purity, bool counterpartIsScrapVault, string reason, CancellationToken ct = default);

    /// <summary>
    /// sourceDocument is optional, follows the token and defaults to null.
    /// </summary>
    Task RecordInventoryShrinkageAsync(GoldItem item, decimal shrinkageWeight, CancellationToken ct = default, string? sourceDocument = null);

    /// <summary>
    /// Original, new and waste weights are all passed by the caller. For example, a bulk item going
    /// from 100 g to 98.5 g is passed with a waste weight of 1.5.
    /// </summary>
    Task RecordManufacturingWasteAsync(string bulkItemBarcode, decimal originalWeight, decimal newWeight, decimal wasteWeight, int karat, decimal purity, string notes, CancellationToken ct = default);

    // Internal Transfers & Cash Vouchers
    Task RecordInternalTransferAsync(
        string sourceAccountCode,
        string destAccountCode,
        decimal amount,
        string currency,
        string notes,
        int karat = 21,
        decimal purity = 875m,
        CancellationToken ct = default);

    /// <summary>
    /// Both accounts are given as account-code strings. isReceipt picks the voucher kind for the
    /// same pair of codes.
    /// </summary>
    Task RecordVoucherAsync(
        string vaultAccountCode,
        string offsetAccountCode,
        decimal amount,
        string currency,
        bool isReceipt,
        string notes,
        CancellationToken ct = default);
    /// <summary>
    /// entityId is optional; a call made without it passes null.
    /// </summary>
    Task RecordLiquidityTransactionAsync(
        string vaultAccountCode,
        decimal amount,
        string currency,
        bool isDeposit,
        string category,
        string notes,
        Guid? entityId = null,
        CancellationToken ct = default);
    // ==========================================
    // 2. PROCUREMENT (Suppliers)
    // ==========================================
    Task RecordDeliverItemToSupplierAsync(GoldItem item, Supplier supplier, CancellationToken ct = default);

    /// <summary>
    /// isReceiving selects the payment direction. isScrapGold and goldPricePerGram follow the token
    /// and default to false and 0.
    /// </summary>
    Task RecordSupplierPaymentAsync(
        Supplier supplier,
        decimal amountIQD,
        decimal amountUSD,
        decimal amountGold,
        int goldKarat,
        decimal goldPurity,
        string notes,
        bool isReceiving,
        CancellationToken ct = default,
        bool isScrapGold = false,
        decimal goldPricePerGram = 0m);
    Task RecordSupplierCurrencyConversionAsync(
        Supplier supplier,
        decimal usdAmount,
        decimal exchangeRate,
        string notes,
        CancellationToken ct = default);

    Task RecordSupplierWaiveAmountAsync(
        Supplier supplier,
        decimal amountIQD,
        decimal amountUSD,
        decimal amountGold,
        int karat,
        decimal purity,
        string notes,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike supplier payments, a workshop payment takes a single amount with a payment-method
    /// string and no currency split.
    /// </summary>
    Task RecordWorkshopPaymentAsync(Workshop workshop, decimal amount, string paymentMethod, CancellationToken ct = default);

    // ==========================================
    // 3. SECURITY & MANAGEMENT
    // ==========================================
    Task RecordInventoryAuditVarianceAsync(string sessionNumber, decimal missingGoldWeight, decimal extraGoldWeight, int karat, decimal purity, CancellationToken ct = default, decimal missingAmountIQD = 0, decimal extraAmountIQD = 0);
    /// <summary>
    /// The expected IQD and USD cash are passed in beside the closure rather than read from it, and
    /// the flag decides whether a shortage is charged to the cashier.
    /// </summary>
    Task RecordDailyClosureAsync(DailyClosure closure, decimal expectedCashIQD, decimal expectedCashUSD, bool chargeShortageToCashier, CancellationToken ct = default);
    /// <summary>
    /// The fiscal year is identified by a string id, not a Guid.
    /// </summary>
    Task CloseFiscalYearAsync(string fiscalYearId, CancellationToken ct = default);
    // ==========================================
    // 4. POS TERMINAL (COMPLEX SESSION)
    // ==========================================
    Task RecordCompositeSaleAsync(
        Invoice invoice,
        decimal cashPaid,
        decimal totalScrapWeight,
        int scrapKarat,
        decimal scrapPurity,
        decimal scrapValueIQD,
        decimal currencyValueUSD,
        decimal currencyValueUSD_IQD,
        decimal currencyValueEUR,
        decimal currencyValueEUR_IQD,
        decimal allowance,
        CancellationToken ct = default,
        IReadOnlyList<ScrapLedgerLine>? scrapLines = null);
    // ==========================================
    // SETTLEMENT & LIQUIDITY (تصفية الذمم وصرف السبائك)
    // ==========================================

    Task RecordSettleToGoldAsync(
        string entityType,
        Guid entityId,
        string entityName,
        string currency,
        decimal amount,
        decimal goldPricePerGram,
        int karat,
        decimal purity,
        CancellationToken ct = default);

    // ==========================================
    // PARTNERSHIP
    // ==========================================
    Task RecordPartnerCapitalAsync(Partner partner, decimal amount, CancellationToken ct = default);
    /// <summary>
    /// Withdrawals and deposits take an IQD amount with notes, whereas RecordPartnerCapitalAsync
    /// above takes an amount without notes.
    /// </summary>
    Task RecordPartnerWithdrawalAsync(Partner partner, decimal amountIQD, string notes, CancellationToken ct = default);
    Task RecordPartnerDepositAsync(Partner partner, decimal amountIQD, string notes, CancellationToken ct = default);
    /// <summary>
    /// The profit share is tied to an explicit period given by its start and end dates.
    /// </summary>
    Task RecordProfitDistributionAsync(Partner partner, decimal profitShare, DateTime periodStart, DateTime periodEnd, CancellationToken ct = default);
}
