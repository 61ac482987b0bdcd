using MediatR;

namespace ZalvoFen.Application.Features.Purchases;

/// <summary>
/// MediatR request to record a supplier purchase invoice; when omitted, paid gold defaults to 21
/// karat and the deal type to "GoldAccount". A ManualOffsetPure replaces the gold offset the
/// handler otherwise works out for a cash deal.
/// </summary>
public record CreatePurchaseInvoiceCommand(
    Guid SupplierId,
    string SupplierName,
    string InvoiceCurrency,
    decimal GoldRate,
    string? Notes,
    List<PurchaseItemInput> Items,
    decimal PaidAmountIQD,
    decimal PaidAmountUSD,
    decimal PaidAmountGold,
    int PaidGoldKarat = 21,
    string DealType = "GoldAccount",
    List<PurchaseExpenseInput>? Expenses = null,
    decimal? LaborPaidIQD = null,
    decimal? LaborPaidUSD = null,
    decimal? ManualOffsetPure = null)
    : IRequest<string>;
