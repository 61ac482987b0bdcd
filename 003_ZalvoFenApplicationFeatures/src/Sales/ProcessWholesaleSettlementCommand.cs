/*
 * Carries a wholesale settlement request for a supplier: gram and ounce weights, a USD ounce
 * price, exchange rate, total, notes and an owes-us flag, answered with a Guid; karat defaults to
 * 24.
 */
using MediatR;
using System;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;

namespace ZalvoFen.Application.Features.Sales
{
    public record ProcessWholesaleSettlementCommand(
        Guid SupplierId,
        string SupplierName,
        string SupplierPhone,
        string SupplierCurrency,
        decimal WeightInGrams,
        decimal OunceWeight,
        decimal PricePerOunceUsd,
        decimal ExchangeRate,
        decimal TotalValue,
        string Notes,
        bool IsSupplierOwesUs,
        int GoldKarat = 24) : IRequest<Guid>;
}
