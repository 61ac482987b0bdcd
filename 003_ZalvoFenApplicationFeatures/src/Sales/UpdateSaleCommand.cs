/*
 * Describes a change to an existing sale as a MediatR request whose handler returns a Guid.
 */
using MediatR;
using System;
using System.Collections.Generic;

namespace ZalvoFen.Application.Features.Sales;

/// <summary>
/// Omitted amounts default to zero and currency to IQD; scrap and currency payment lists may be
/// null.
/// </summary>
public record UpdateSaleCommand(
    Guid InvoiceId,
    List<SaleItemRequest> Items,
    string CustomerName,
    string CustomerPhone,
    string PaymentMethod,
    decimal AmountPaid = 0,
    decimal DiscountAmount = 0,
    string InvoiceCurrency = "IQD",
    List<ScrapPaymentRequest>? ScrapPayments = null,
    List<CurrencyPaymentRequest>? CurrencyPayments = null,
    decimal AllowanceAmount = 0) : IRequest<Guid>;
