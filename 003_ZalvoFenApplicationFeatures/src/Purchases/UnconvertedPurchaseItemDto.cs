/*
 * Immutable record pairing one purchase item's karat, purity and weights with its invoice,
 * supplier and purchase date.
 */
namespace ZalvoFen.Application.Features.Purchases;

public record UnconvertedPurchaseItemDto(
    Guid ItemId,
    Guid InvoiceId,
    string SupplierName,
    string InvoiceNumber,
    DateTime PurchaseDate,
    string ItemType,
    int Karat,
    decimal Purity,
    decimal Weight,
    decimal RemainingWeight);
