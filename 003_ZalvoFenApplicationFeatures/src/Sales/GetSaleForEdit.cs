using MediatR;

namespace ZalvoFen.Application.Features.Sales;

// ── DTO بند بيع للتعديل ──────────────────────────────
public record SaleEditItemDto(
    Guid   SaleItemId,
    Guid   GoldItemId,
    string Barcode,
    string ProductName,
    string ItemType,
    int    Karat,
    decimal Purity,
    decimal Weight,
    decimal GoldValue,
    decimal LaborCost,
    decimal StoneCost,
    decimal ProfitMargin,
    decimal TotalAmount,
    bool    IsBulkItem,
    int     PiecesSold,
    decimal VatRate,
    decimal VATAmount,
    bool    IsReturned
);

// ── DTO الفاتورة الكاملة ─────────────────────────────
public record SaleEditDto(
    Guid                   Id,
    string                 InvoiceNumber,
    DateTime               InvoiceDate,
    string                 CustomerName,
    string                 CustomerPhone,
    Guid?                  CustomerId,
    string                 PaymentMethod,
    decimal                AmountPaid,
    string                 InvoiceCurrency,
    decimal                DiscountAmount,
    decimal                GrandTotal,
    decimal                TotalVAT,
    List<SaleEditItemDto>  Items
);

// ── Query ─────────────────────────────────────────────
public record GetSaleForEditQuery(Guid InvoiceId)
    : IRequest<SaleEditDto>;
