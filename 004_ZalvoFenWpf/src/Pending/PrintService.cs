// PENDING (issue 7): placeholder until the real implementation lands.
using ZalvoFen.Application.Features.Accounting.Queries;
using ZalvoFen.Application.Features.Expenses;
using ZalvoFen.Application.Features.Purchases;
using ZalvoFen.Application.Features.Reports;
using ZalvoFen.Application.Features.Sales.Queries;
using ZalvoFen.Application.Features.Settings;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Wpf.ViewModels;

namespace ZalvoFen.Wpf.Services;

public class PrintService : IPrintService
{
    public void PrintPurchaseInvoice(PurchaseInvoiceDto invoice, SystemSettingsDto? settings = null, bool showPreview = true)
        => throw new NotImplementedException("issue 7");

    public void PrintPurchaseInvoice(string invoiceNumber, string supplierName, DateTime date, decimal totalWeight, decimal totalAmount,
        decimal paidIQD, decimal paidUSD, decimal paidGold, string storeName, string phone, string currency, string storeLogoBase64 = "")
        => throw new NotImplementedException("issue 7");

    public void PrintInvoice(Invoice invoice, IEnumerable<CartItemViewModel> items, string storeName, string storeAddress, string phone,
        string vatNumber, string invoiceNote = "", string currencySymbol = "د.ع", decimal exchangeRate = 1m, string storeLogoBase64 = "")
        => throw new NotImplementedException("issue 7");

    public void PrintTradeInReceipt(string receiptId, string customerName, string customerPhone, IEnumerable<ScrapItemViewModel> scrapItems,
        IEnumerable<CartItemViewModel> purchaseItems, decimal totalScrap, decimal totalPurchases, decimal discount, decimal netBalance,
        string storeName, string storeAddress, string phone, string vatNumber, string receiptNote = "", string currencySymbol = "د.ع",
        decimal exchangeRate = 1m, string storeLogoBase64 = "")
        => throw new NotImplementedException("issue 7");

    public void PrintTradeInInvoicesReport(IEnumerable<TradeInReceiptDto> invoices, DateTime? startDate, DateTime? endDate,
        decimal totalScrapWeight, decimal totalScrapValue, string storeName, string phone, string storeAddress = "",
        string storeLogoBase64 = "", decimal totalAmountPaid = 0m)
        => throw new NotImplementedException("issue 7");

    public void PrintRepairIntakeReceipt(JewelryRepairOrder order, string storeName, string storeAddress, string phone, string vatNumber,
        string receiptNote = "", string storeLogoBase64 = "")
        => throw new NotImplementedException("issue 7");

    public void PrintRepairDeliveryReceipt(JewelryRepairOrder order, string storeName, string storeAddress, string phone, string vatNumber,
        string receiptNote = "", string storeLogoBase64 = "")
        => throw new NotImplementedException("issue 7");

    public void PrintCustomerStatement(CustomerLedger customer, IEnumerable<GeneralLedgerLineDto> transactions, string storeName,
        string storeAddress, string phone, string vatNumber, string currencySymbol = "د.ع", string receiptNote = "", string storeLogoBase64 = "")
        => throw new NotImplementedException("issue 7");

    public void PrintExpenseReport(IEnumerable<ExpenseDto> expenses, decimal totalExpenses, DateTime startDate, DateTime endDate,
        string storeName, string storeAddress, string phone, string storeLogoBase64 = "")
        => throw new NotImplementedException("issue 7");

    public void PrintExpenseVoucher(string voucherNumber, DateTime voucherDate, string category, decimal amount, string currency,
        string? notes, string cashierName, string storeName, string storeAddress, string phone, string storeLogoBase64 = "")
        => throw new NotImplementedException("issue 7");

    public void PrintSummaryOfAssets(SummaryOfAssetsDto summary, DateTime asOfDate, string storeName, string storeAddress, string phone,
        string vatNumber, string storeLogoBase64 = "")
        => throw new NotImplementedException("issue 7");
}
