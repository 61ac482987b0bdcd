/*
 * Carries a gold item's barcode, names, karat, purity, weights, costs, margin and supplier details
 * as a MediatR request that is answered with a string.
 */
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using MediatR;

namespace ZalvoFen.Application.Features.Inventory;

/// <summary>
/// Only the first eleven values are required; the rest default to a zero purchase rate, not bulk,
/// one piece, fixed tray and source labels, and no supplier labour.
/// </summary>
public record CreateGoldItemCommand(
    string Barcode,
    string ProductName,
    string ItemType,
    int Karat,
    decimal Purity,
    decimal GrossWeight,
    decimal NetWeight,
    decimal LaborCost,
    decimal StoneCost,
    decimal ProfitMargin,
    string SupplierName,
    decimal PurchaseGoldRate = 0,
    bool IsBulkItem = false,
    int PieceCount = 1,
    string TrayType = "صينية",
    string GoldSource = "مشتريات من مورد (جديد)",
    decimal? SupplierLaborAmount = null,
    string? SupplierLaborCurrency = null) : IRequest<string>;
