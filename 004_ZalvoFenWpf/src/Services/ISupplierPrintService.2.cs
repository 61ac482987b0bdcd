/*
 * Supplier printing contract. Both PrintPurchaseInvoice overloads have the same signatures as
 * those on IPrintService. It adds a supplier payment receipt.
 */
using System;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Wpf.ViewModels;

namespace ZalvoFen.Wpf.Services;

public interface ISupplierPrintService
{
    void PrintPurchaseInvoice(ZalvoFen.Application.Features.Purchases.PurchaseInvoiceDto invoice, ZalvoFen.Application.Features.Settings.SystemSettingsDto? settings = null, bool showPreview = true);
    void PrintPurchaseInvoice(string invoiceNumber, string supplierName, DateTime date, decimal totalWeight, decimal totalAmount, decimal paidIQD, decimal paidUSD, decimal paidGold, string storeName, string phone, string currency, string storeLogoBase64 = "");
    /// <summary>
    /// Carries paid IQD, USD and gold amounts like the flat invoice overload. isReceiving defaults
    /// to false.
    /// </summary>
    void PrintSupplierPaymentReceipt(string supplierName, decimal paidIQD, decimal paidUSD, decimal paidGold, DateTime date, string? notes, string storeName, string phone, bool isReceiving = false, string storeLogoBase64 = "");
}
