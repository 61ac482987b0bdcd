/*
 * A MediatR request carrying a supplier ID, a USD amount, an exchange rate and notes; its handler
 * replies with a bool.
 */
using ZalvoFen.Application;
using ZalvoFen.Domain.Entities;
using MediatR;

namespace ZalvoFen.Application.Features.Suppliers;

public record ConvertSupplierCurrencyCommand(
    Guid SupplierId,
    decimal UsdAmount,
    decimal ExchangeRate,
    string Notes) : IRequest<bool>;
