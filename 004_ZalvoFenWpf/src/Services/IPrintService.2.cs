/*
 * Printing contract in which every method takes its data plus store header fields and returns
 * nothing. A base64 logo is optional in each method. Several methods default the currency symbol
 * to "د.ع", and the sale, trade-in and statement methods also default the exchange rate to 1.0m.
 */
namespace ZalvoFen.Wpf.Services;

public interface IPrintService
{
    /// <summary>
    /// The DTO overload takes optional settings and a preview flag that defaults to true.
    /// </summary>
    void PrintPurchaseInvoice(ZalvoFen.Application.Features.Purchases.PurchaseInvoiceDto invoice, ZalvoFen.Application.Features.Settings.SystemSettingsDto? settings = null, bool showPreview = true);
    /// <summary>
    /// Flat overload of the purchase invoice that passes each header value and the paid amounts
    /// (IQD, USD, gold) as separate arguments.
    /// </summary>
    void PrintPurchaseInvoice(string invoiceNumber, string supplierName, System.DateTime date, decimal totalWeight, decimal totalAmount, decimal paidIQD, decimal paidUSD, decimal paidGold, string storeName, string phone, string currency, string storeLogoBase64 = "");
    /// <summary>
    /// Takes the domain Invoice together with the cart item view models. A caller that omits the
    /// exchange rate passes 1.0m.
    /// </summary>
    void PrintInvoice(ZalvoFen.Domain.Entities.Invoice invoice, System.Collections.Generic.IEnumerable<ViewModels.CartItemViewModel> items, string storeName, string storeAddress, string phone, string vatNumber, string invoiceNote = "", string currencySymbol = "د.ع", decimal exchangeRate = 1.0m, string storeLogoBase64 = "");
    /// <summary>
    /// Trade-in receipts receive both item lists and the precomputed totals, discount and net
    /// balance as separate arguments.
    /// </summary>
    void PrintTradeInReceipt(string receiptId, string customerName, string customerPhone, System.Collections.Generic.IEnumerable<ViewModels.ScrapItemViewModel> scrapItems, System.Collections.Generic.IEnumerable<ViewModels.CartItemViewModel> purchaseItems, decimal totalScrap, decimal totalPurchases, decimal discount, decimal netBalance, string storeName, string storeAddress, string phone, string vatNumber, string receiptNote = "", string currencySymbol = "د.ع", decimal exchangeRate = 1.0m, string storeLogoBase64 = "");
    /// <summary>
    /// The date range is nullable here, and totalAmountPaid defaults to 0m when not supplied.
    /// </summary>
    void PrintTradeInInvoicesReport(
        System.Collections.Generic.IEnumerable<ZalvoFen.Application.Features.Sales.Queries.TradeInReceiptDto> invoices,
        System.DateTime? startDate,
        System.DateTime? endDate,
        decimal totalScrapWeight,
        decimal totalScrapValue,
        string storeName,
        string phone,
        string storeAddress = "",
        string storeLogoBase64 = "",
        decimal totalAmountPaid = 0m);
    /// <summary>
    /// Repair intake and delivery receipts share the same signature, built from one
    /// JewelryRepairOrder.
    /// </summary>
    void PrintRepairIntakeReceipt(ZalvoFen.Domain.Entities.JewelryRepairOrder order, string storeName, string storeAddress, string phone, string vatNumber, string receiptNote = "", string storeLogoBase64 = "");
    void PrintRepairDeliveryReceipt(ZalvoFen.Domain.Entities.JewelryRepairOrder order, string storeName, string storeAddress, string phone, string vatNumber, string receiptNote = "", string storeLogoBase64 = "");
    /// <summary>
    /// Customer statement built from a ledger entity and its general-ledger lines.
    /// </summary>
    void PrintCustomerStatement(ZalvoFen.Domain.Entities.CustomerLedger customer, System.Collections.Generic.IEnumerable<ZalvoFen.Application.Features.Accounting.Queries.GeneralLedgerLineDto> transactions, string storeName, string storeAddress, string phone, string vatNumber, string currencySymbol = "د.ع", string receiptNote = "", string storeLogoBase64 = "");
    /// <summary>
    /// Unlike the trade-in report, the expense report requires both dates.
    /// </summary>
    void PrintExpenseReport(System.Collections.Generic.IEnumerable<ZalvoFen.Application.Features.Expenses.ExpenseDto> expenses, decimal totalExpenses, System.DateTime startDate, System.DateTime endDate, string storeName, string storeAddress, string phone, string storeLogoBase64 = "");
    /// <summary>
    /// A single expense voucher; only its notes may be null.
    /// </summary>
    void PrintExpenseVoucher(string voucherNumber, System.DateTime voucherDate, string category, decimal amount, string currency, string? notes, string cashierName, string storeName, string storeAddress, string phone, string storeLogoBase64 = "");
    /// <summary>
    /// Asset summary printed as of a given date.
    /// </summary>
    void PrintSummaryOfAssets(ZalvoFen.Application.Features.Reports.SummaryOfAssetsDto summary, System.DateTime asOfDate, string storeName, string storeAddress, string phone, string vatNumber, string storeLogoBase64 = "");
}
