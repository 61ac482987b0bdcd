using MediatR;

namespace ZalvoFen.Application.Features.Purchases;

/// <summary>
/// Handled through MediatR, which returns a string. PaidGoldKarat defaults to 21, DealType to
/// "GoldAccount"; Expenses and both labour amounts may be null. A ManualOffsetPure replaces the
/// gold offset the handler otherwise works out for a cash deal.
/// </summary>
public record UpdatePurchaseInvoiceCommand(
    Guid Id,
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
    decimal? ManualOffsetPure = null) : IRequest<string>;
