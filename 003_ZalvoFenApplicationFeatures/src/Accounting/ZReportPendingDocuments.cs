/*
 * Holds invoices, returns, trade-ins and expenses as four lists that must all be set at creation
 * and cannot be reassigned afterward.
 */
using System.Collections.Generic;
using ZalvoFen.Domain.Entities;

namespace ZalvoFen.Application.Features.Accounting;

public sealed class ZReportPendingDocuments
{
    public required List<Invoice> Invoices { get; init; }
    public required List<ReturnReceipt> Returns { get; init; }
    public required List<TradeInReceipt> TradeIns { get; init; }
    public required List<Expense> Expenses { get; init; }
}
