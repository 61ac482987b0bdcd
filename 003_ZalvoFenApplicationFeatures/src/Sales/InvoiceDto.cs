/*
 * Declares value-compared records for an invoice and its line items. The trailing parameters are
 * optional, so a caller that omits them gets zero for the amounts and false for IsReturned.
 */
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Application.Features.Sales;

public record InvoiceItemDto(
    Guid Id,
    string Barcode,
    decimal Weight,
    int Karat,
    decimal Purity,
    decimal GoldValue,
    decimal LaborCost,
    decimal Total,
    bool IsReturned = false
);

public record InvoiceDto(
    Guid Id,
    string InvoiceNumber,
    DateTime InvoiceDate,
    string CustomerName,
    decimal TotalAmount,
    List<InvoiceItemDto> Items,
    decimal AmountPaid = 0,
    decimal OutstandingAmount = 0,
    decimal ActiveGrandTotal = 0,
    decimal DiscountAmount = 0
);
