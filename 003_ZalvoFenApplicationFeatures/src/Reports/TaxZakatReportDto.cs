/*
 * Report shapes: sales and VAT totals, stock gold grams in 24K terms, and per-invoice amount and
 * tax rows.
 */
namespace ZalvoFen.Application.Features.Reports;

public record TaxableInvoiceSummary(string InvoiceNumber, DateTime Date, decimal TotalAmount, decimal TaxAmount);

public record TaxZakatReportDto(decimal TotalSalesAmount, decimal TotalTaxCollected, decimal TotalAvailableGoldGrams, List<TaxableInvoiceSummary> InvoiceSummaries);
