/*
 * A MediatR request giving IQD, USD and gold amounts for a supplier. Callers who leave out the
 * options get 21 karat, purity 875, scrap gold, not receiving and a zero gold price.
 */
using ZalvoFen.Domain.Entities;
using MediatR;

namespace ZalvoFen.Application.Features.Suppliers;

public record PaySupplierCommand(
    Guid SupplierId,
    decimal AmountIQD,
    decimal AmountUSD,
    decimal AmountGold,
    string Notes,
    bool IsReceiving = false,
    int GoldKarat = 21,
    decimal GoldPurity = 875m,
    bool IsScrapGold = true,
    decimal GoldPricePerGram = 0) : IRequest<bool>;
