/*
 * Defines the admin receipt-list request and the paged result shapes that its handler fills from
 * stored receipts, optionally filtered by date.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Application.Features.Sales.Queries;

public class TradeInReceiptDto
{
    public Guid Id { get; set; }
    public string ReceiptNumber { get; set; } = string.Empty;
    public DateTime TransactionDate { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string CashierName { get; set; } = string.Empty;
    public decimal TotalPurchaseValue { get; set; }
    public decimal TotalScrapValue { get; set; }
    public decimal NetSettlement { get; set; }
    public decimal AmountPaid { get; set; }
    public string PaymentMethod { get; set; } = string.Empty;
    /// <summary>
    /// Null when the handler cannot derive a weight from the receipt's incoming lines; it is not a
    /// stored column.
    /// </summary>
    public decimal? PurchasedScrapWeight { get; set; }
}

public class PagedTradeInReceiptsResult
{
    public List<TradeInReceiptDto> Items { get; set; } = new();
    public int TotalCount { get; set; }
    /// <summary>
    /// These totals cover every receipt that matches the date filter, not just the current page.
    /// </summary>
    public decimal TotalScrapWeight { get; set; }
    public decimal TotalScrapValue { get; set; }
    public decimal TotalAmountPaid { get; set; }
}

/// <summary>
/// Page is 1-based; GetAll returns every matching receipt and ignores Page and PageSize.
/// </summary>
public record GetTradeInReceiptsQuery(
    int Page = 1,
    int PageSize = 10,
    DateTime? FromDate = null,
    DateTime? ToDate = null,
    bool GetAll = false) : IRequest<PagedTradeInReceiptsResult>;
