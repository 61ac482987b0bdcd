/*
 * Immutable records carry manufacturing order data and workshop receipt lines between layers.
 */
using System;

namespace ZalvoFen.Application.Features.Manufacturing;

/// <summary>
/// The stone and receiver fields default to zero and an empty string, so callers can omit them.
/// </summary>
public record ManufacturingOrderDto(
    Guid Id,
    string OrderNumber,
    Guid WorkshopId,
    string WorkshopName,
    decimal SentRawWeight,
    int SentKarat,
    decimal EstimatedWorkshopFees,
    string Status,
    DateTime OrderDate,
    decimal NetGoldWeight = 0,
    decimal StoneWeight = 0,
    decimal StonePrice = 0,
    string ReceiverName = "");

/// <summary>
/// When left unset, GrossWeight is zero, TargetBulkItemId is null and PiecesCount is one.
/// </summary>
public record ManufacturingReceiptItemDto(
    string ProductName,
    string ItemType,
    decimal Weight,
    int Karat,
    decimal Purity,
    decimal LaborCost,
    decimal GrossWeight = 0,
    Guid? TargetBulkItemId = null,
    int PiecesCount = 1);
