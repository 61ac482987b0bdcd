/*
 * Prints the shop's documents: purchase and sale invoices, trade-in receipts and report, repair
 * receipts, customer statements, expense reports and vouchers, and a summary of assets. Every
 * method except the DTO purchase-invoice overload takes the store name and phone as plain strings,
 * plus an optional storeLogoBase64 that defaults to empty.
 */
namespace ZalvoFen.Wpf.Services;

public interface IPrintService
{
    /// <summary>
    /// settings may be null, and showPreview defaults to true.
    /// </summary>
    void PrintPurchaseInvoice(
        ZalvoFen.Application.Features.Purchases.PurchaseInvoiceDto invoice,
        ZalvoFen.Application.Features.Settings.SystemSettingsDto? settings = null,
        bool showPreview = true);

    /// <summary>
    /// Flat overload: the amounts paid are split into IQD, USD and gold next to the weight and
    /// amount totals.
    /// </summary>
    void PrintPurchaseInvoice(
        string invoiceNumber,
        string supplierName,
        DateTime date,
        decimal totalWeight,
        decimal totalAmount,
        decimal paidIQD,
        decimal paidUSD,
        decimal paidGold,
        string storeName,
        string phone,
        string currency,
        string storeLogoBase64 = "");

    /// <summary>
    /// Builds from the invoice entity plus cart item view models; callers that omit them get the
    /// default currency symbol and an exchangeRate of 1m.
    /// </summary>
    void PrintInvoice(
        ZalvoFen.Domain.Entities.Invoice invoice,
        System.Collections.Generic.IEnumerable<ZalvoFen.Wpf.ViewModels.CartItemViewModel> items,
        string storeName,
        string storeAddress,
        string phone,
        string vatNumber,
        string invoiceNote = "",
        string currencySymbol = "د.ع",
        decimal exchangeRate = 1m,
        string storeLogoBase64 = "");

    /// <summary>
    /// Lists scrap items taken in and items bought; totals, discount and net balance are supplied
    /// already computed.
    /// </summary>
    void PrintTradeInReceipt(
        string receiptId,
        string customerName,
        string customerPhone,
        System.Collections.Generic.IEnumerable<ZalvoFen.Wpf.ViewModels.ScrapItemViewModel> scrapItems,
        System.Collections.Generic.IEnumerable<ZalvoFen.Wpf.ViewModels.CartItemViewModel> purchaseItems,
        decimal totalScrap,
        decimal totalPurchases,
        decimal discount,
        decimal netBalance,
        string storeName,
        string storeAddress,
        string phone,
        string vatNumber,
        string receiptNote = "",
        string currencySymbol = "د.ع",
        decimal exchangeRate = 1m,
        string storeLogoBase64 = "");

    /// <summary>
    /// Either date may be null, and totalAmountPaid defaults to 0m.
    /// </summary>
    void PrintTradeInInvoicesReport(
        System.Collections.Generic.IEnumerable<ZalvoFen.Application.Features.Sales.Queries.TradeInReceiptDto> invoices,
        DateTime? startDate,
        DateTime? endDate,
        decimal totalScrapWeight,
        decimal totalScrapValue,
        string storeName,
        string phone,
        string storeAddress = "",
        string storeLogoBase64 = "",
        decimal totalAmountPaid = 0m);

    /// <summary>
    /// Intake and delivery receipts take the same repair order entity and the same parameters.
    /// </summary>
    void PrintRepairIntakeReceipt(
        ZalvoFen.Domain.Entities.JewelryRepairOrder order,
        string storeName,
        string storeAddress,
        string phone,
        string vatNumber,
        string receiptNote = "",
        string storeLogoBase64 = "");

    void PrintRepairDeliveryReceipt(
        ZalvoFen.Domain.Entities.JewelryRepairOrder order,
        string storeName,
        string storeAddress,
        string phone,
        string vatNumber,
        string receiptNote = "",
        string storeLogoBase64 = "");

    /// <summary>
    /// Combines a customer ledger with general ledger lines.
    /// </summary>
    void PrintCustomerStatement(
        ZalvoFen.Domain.Entities.CustomerLedger customer,
        System.Collections.Generic.IEnumerable<ZalvoFen.Application.Features.Accounting.Queries.GeneralLedgerLineDto> transactions,
        string storeName,
        string storeAddress,
        string phone,
        string vatNumber,
        string currencySymbol = "د.ع",
        string receiptNote = "",
        string storeLogoBase64 = "");

    /// <summary>
    /// Unlike the trade-in report, both dates are required here.
    /// </summary>
    void PrintExpenseReport(
        System.Collections.Generic.IEnumerable<ZalvoFen.Application.Features.Expenses.ExpenseDto> expenses,
        decimal totalExpenses, DateTime startDate, DateTime endDate,
        string storeName, string storeAddress, string phone, string storeLogoBase64 = "");

    /// <summary>
    /// notes may be null.
    /// </summary>
    void PrintExpenseVoucher(
        string voucherNumber, DateTime voucherDate, string category, decimal amount,
        string currency, string? notes, string cashierName,
        string storeName, string storeAddress, string phone, string storeLogoBase64 = "");

    void PrintSummaryOfAssets(
        ZalvoFen.Application.Features.Reports.SummaryOfAssetsDto summary, DateTime asOfDate,
        string storeName, string storeAddress, string phone, string vatNumber, string storeLogoBase64 = "");
}
