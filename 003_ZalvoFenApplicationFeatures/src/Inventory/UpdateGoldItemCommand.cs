/*
 * Carries replacement values and a reason for the gold item found by Barcode; piece count defaults
 * to 1, and supplier labor amount and currency default to null.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Inventory;

public record UpdateGoldItemCommand(
    string Barcode,
    string NewProductName,
    string NewItemType,
    int NewKarat,
    decimal NewGrossWeight,
    decimal NewNetWeight,
    decimal NewLaborCost,
    decimal NewStoneCost,
    string NewSupplierName,
    string Reason,
    int NewPieceCount = 1,
    // تسعير أجرة المورد (عند تعديل قطعة بأجرة الشراء/مبالغ العملات الأجنبية)
    decimal? NewSupplierLaborAmount = null,
    string? NewSupplierLaborCurrency = null
) : IRequest<bool>;
