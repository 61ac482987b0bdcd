/*
 * Prints supplier documents: purchase invoices, through two overloads matching the IPrintService
 * signatures, and supplier payment receipts.
 */
namespace ZalvoFen.Wpf.Services;

public interface ISupplierPrintService
{
    void PrintPurchaseInvoice(
        ZalvoFen.Application.Features.Purchases.PurchaseInvoiceDto invoice,
        ZalvoFen.Application.Features.Settings.SystemSettingsDto? settings = null,
        bool showPreview = true);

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
    /// Amounts are split into IQD, USD and gold; isReceiving defaults to false.
    /// </summary>
    void PrintSupplierPaymentReceipt(
        string supplierName,
        decimal paidIQD,
        decimal paidUSD,
        decimal paidGold,
        DateTime date,
        string notes,
        string storeName,
        string phone,
        bool isReceiving = false,
        string storeLogoBase64 = "");
}
