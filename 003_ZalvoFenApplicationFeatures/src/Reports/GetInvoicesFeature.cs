using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Reports;

/// <summary>
/// Query to get filtered invoices with date range and search
/// </summary>
public record GetFilteredInvoicesQuery(
    string? SearchTerm,
    DateTime StartDate,
    DateTime EndDate)
    : IRequest<List<InvoiceSummaryDto>>;

/// <summary>
/// Query to get a single invoice with full details
/// </summary>
public record GetInvoiceDetailsQuery(Guid InvoiceId) 
    : IRequest<InvoiceDetailsDto>;

public record InvoicesLaborSummaryDto(decimal TotalSales, LaborProfitTotals Labor);

/// <summary>
/// Query to compute item-based labor profit for invoices in a date range.
/// </summary>
public record GetInvoicesLaborSummaryQuery(
    string? SearchTerm,
    DateTime StartDate,
    DateTime EndDate)
    : IRequest<InvoicesLaborSummaryDto>;

/// <summary>
/// Invoice details DTO (shared across handlers)
/// </summary>
public record InvoiceDetailsDto(
    Guid Id,
    string InvoiceNumber,
    DateTime Date,
    string CustomerName,
    string Phone,
    decimal TotalGoldValue,
    decimal TotalLabor,
    decimal TotalVAT,
    decimal DiscountAmount,
    decimal GrandTotal,
    List<InvoiceLineItemDto> Items,
    /// <summary>
    /// Total IQD supplier labour on the jewellery cards of this invoice that
    /// were flagged HasSupplierLabor. Zero for invoices with no
    /// supplier-labour cards.
    /// </summary>
    decimal SupplierLaborIQD = 0,
    /// <summary>
    /// USD-denominated supplier labour on the same cards. Defaulted so call
    /// sites that don't populate it keep compiling.
    /// </summary>
    decimal SupplierLaborUSD = 0)
{
    /// <summary>True when at least one card carried supplier labour.</summary>
    public bool HasSupplierLabor =>
        SupplierLaborIQD > 0m
        || SupplierLaborUSD > 0m;

    /// <summary>
    /// Gold value plus labour, less the IQD supplier labour —
    /// <c>TotalGold + TotalLabor − SupplierLaborIQD</c>.
    /// USD-denominated supplier labour is not included.
    /// </summary>
    public decimal NetAfterSupplierLabor =>
        TotalGoldValue + TotalLabor - SupplierLaborIQD;
}

/// <summary>
/// Accumulator for per-item labor profit math.
/// </summary>
public sealed class LaborProfitTotals
{
    /// <summary>
    /// CustomerLabor sums every added item, but CountedCustomerLabor sums only items with a
    /// positive supplier amount not in USD, so Profit compares like with like.
    /// </summary>
    public decimal CustomerLabor { get; private set; }
    public decimal CountedCustomerLabor { get; private set; }
    public decimal SupplierLaborIQD { get; private set; }
    public decimal SupplierLaborUSD { get; private set; }
    /// <summary>
    /// Tray, missing and USD items are left out of Profit. Example: labour 100 with IQD supplier
    /// 60, plus labour 50 with USD supplier 10, gives Profit 100 − 60 = 40.
    /// </summary>
    public decimal Profit => CountedCustomerLabor - SupplierLaborIQD;
    public int Items { get; private set; }
    public int CountedItems { get; private set; }
    public int UsdItems { get; private set; }
    public int MissingItems { get; private set; }
    public int TrayItems { get; private set; }

    public void Add(decimal customerLabor, bool isTray, decimal? supplierAmount, string? supplierCurrency)
    {
        Items++;
        CustomerLabor += customerLabor;

        // A tray item adds to Items and CustomerLabor only, and never touches the supplier totals.
        if (isTray)
        {
            TrayItems++;
            return;
        }

        // A null, zero or negative supplier amount counts as missing, whatever the currency.
        decimal amt = supplierAmount ?? 0;
        if (amt <= 0)
        {
            MissingItems++;
            return;
        }

        // Only the exact, case-sensitive string "USD" goes to the USD bucket. Any other value,
        // including null, counts as IQD.
        if (supplierCurrency == "USD")
        {
            UsdItems++;
            SupplierLaborUSD += amt;
        }
        else
        {
            CountedItems++;
            SupplierLaborIQD += amt;
            CountedCustomerLabor += customerLabor;
        }
    }
}
