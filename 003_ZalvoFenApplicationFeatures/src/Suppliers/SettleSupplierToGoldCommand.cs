/*
 * A MediatR request giving a currency, an amount, a gold price per gram, karat and purity for a
 * supplier. Its handler returns a tuple of gold grams and the amount deducted.
 */
using ZalvoFen.Application;
using ZalvoFen.Domain.Entities;
using MediatR;

namespace ZalvoFen.Application.Features.Suppliers;

public record SettleSupplierToGoldCommand(
    Guid SupplierId,
    string Currency,
    decimal Amount,
    decimal GoldPricePerGram,
    int Karat,
    decimal Purity
) : IRequest<(decimal GoldGrams, decimal AmountDeducted)>;
