/*
 * A MediatR request giving IQD, USD and gold amounts, karat, purity and notes for a supplier; its
 * handler replies with a bool.
 */
using ZalvoFen.Application;
using ZalvoFen.Domain.Entities;
using MediatR;

namespace ZalvoFen.Application.Features.Suppliers;

public record WaiveSupplierAmountCommand(
    Guid SupplierId,
    decimal AmountIQD,
    decimal AmountUSD,
    decimal AmountGold,
    int Karat,
    decimal Purity,
    string Notes) : IRequest<bool>;
