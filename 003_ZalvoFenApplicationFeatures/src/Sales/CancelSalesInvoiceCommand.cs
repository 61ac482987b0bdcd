/*
 * Cancellation request carrying an invoice id, a reason and an optional expected refund, answered
 * with a bool.
 */
using System;
using MediatR;

namespace ZalvoFen.Application.Features.Sales;

public record CancelSalesInvoiceCommand (Guid InvoiceId, string Reason, decimal? ExpectedRefundAmount = null) : IRequest<bool>;
