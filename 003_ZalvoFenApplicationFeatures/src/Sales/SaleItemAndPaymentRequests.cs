/*
 * Defines the request records for a sale: the items sold, and two forms of payment, scrap metal
 * and foreign currency.
 */
using System.Text.Json;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Sales;

/// <summary>
/// The defaults describe one whole piece with zero weight and no resize. AdjustedLaborCost stays
/// null unless a value is supplied.
/// </summary>
public record SaleItemRequest(
    Guid ItemId,
    bool IsBulkItem = false,
    int PiecesSold = 1,
    decimal WeightSold = 0,

    // Advanced Modifiers
    decimal? AdjustedLaborCost = null,
    decimal ResizeCutWeight = 0,
    decimal ResizeAddWeight = 0,
    decimal ResizeLaborCost = 0
);

/// <summary>
/// Describes scrap given as payment by its karat, purity, weight and price per gram.
/// </summary>
public record ScrapPaymentRequest(
    int Karat,
    decimal Purity,
    decimal Weight,
    decimal PricePerGram,
    Guid? TargetBulkItemId = null,
    int PiecesCount = 1
);

/// <summary>
/// Each amount is paired with its exchange rate, and the currency code falls back to USD.
/// </summary>
public record CurrencyPaymentRequest(
    decimal Amount,
    decimal ExchangeRate,
    string CurrencyCode = "USD"
);
