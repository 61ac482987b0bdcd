/*
 * Result records for invoice reports: a summary for each invoice, and a breakdown for each item of
 * its weight and cost components.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;

namespace ZalvoFen.Application.Features.Reports;

/// <summary>
/// Callers that leave out the optional parameters get a cancellable invoice, nothing paid and IQD.
/// </summary>
public record InvoiceSummaryDto(
    Guid Id, string InvoiceNumber, DateTime Date,
    string CustomerName, string Phone,
    decimal GrandTotal, bool CanBeCancelled = true, decimal AmountPaid = 0, string Currency = "IQD");

public record InvoiceLineItemDto(
    string ProductName, string ItemType, string? Barcode,
    int Karat, decimal Weight,
    decimal GoldValue, decimal LaborCost, decimal StoneCost, decimal TotalAmount);
