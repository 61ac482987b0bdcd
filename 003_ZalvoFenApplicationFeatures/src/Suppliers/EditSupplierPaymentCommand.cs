/*
 * MediatR request with revised IQD, USD and gold amounts for a journal entry and supplier,
 * answered by a bool; gold defaults to 21 karat, purity 875.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Suppliers;

public record EditSupplierPaymentCommand(
    Guid JournalEntryId,
    Guid SupplierId,
    decimal AmountIQD,
    decimal AmountUSD,
    decimal AmountGold,
    string? Notes,
    bool IsReceiving = false,
    int GoldKarat = 21,
    decimal GoldPurity = 875m,
    bool IsScrapGold = true,
    decimal GoldPricePerGram = 0m) : IRequest<bool>;
