/*
 * A MediatR request keyed by one invoice id, whose response is the details record declared below.
 */
using ZalvoFen.Domain.Interfaces;
using FluentValidation;
using MediatR;
using ZalvoFen.Application.Features.Invoices;
using ZalvoFen.Domain.Entities;

namespace ZalvoFen.Application.Features.Reports;

public record GetInvoiceDetailsQuery(Guid InvoiceId) : IRequest<InvoiceDetailsDto>;

/// <summary>
/// Positional record holding header and customer fields, decimal money totals and the invoice's
/// line items as a list.
/// </summary>
public record InvoiceDetailsDto(
    Guid Id,
    string InvoiceNumber,
    DateTime Date,
    string CustomerName,
    string Phone,
    decimal TotalGoldValue,
    decimal TotalLabor,
    decimal TotalVAT,
    decimal DiscountAmount,
    decimal GrandTotal,
    List<InvoiceLineItemDto> Items);
