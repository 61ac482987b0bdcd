/*
 * Immutable record pairing a long version with two integer identifiers, compared by value.
 */
namespace ZalvoFen.Application.Common.Interfaces;

public sealed record InventoryAuditChangeTrackingBaseline(
    long Version,
    int GoldItemsObjectId,
    int DatabaseId);
