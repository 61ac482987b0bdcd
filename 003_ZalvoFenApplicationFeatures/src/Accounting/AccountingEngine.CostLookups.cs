/*
 * Reads posted journal lines to work out two cost figures: the net discount booked for a sale and
 * its reversal, and the labor-cost share of an inventory account in proportion to the pure gold
 * sold. Both methods query JournalEntryLine through the unit of work and return zero on empty or
 * non-positive input.
 */
using System.Linq.Expressions;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Accounting;

public partial class AccountingEngine : IAccountingEngine
{
    public async Task<decimal> GetSaleDiscountBookedAsync(string saleReference, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(saleReference)) return 0m;

        var discountId = await GetAccountIdAsync("5400", ct);
        var reversalReference = $"Reversal of {saleReference}";
        // The query looks for the reversal reference cut to its first 50 characters, so a long
        // sale reference still matches.
        if (reversalReference.Length > 50) reversalReference = reversalReference[..50];

        var lines = await _unitOfWork.Repository<JournalEntryLine>().Query()
            .Where(l => l.AccountId == discountId && 
                       (l.JournalEntry.ReferenceNumber == saleReference || l.JournalEntry.ReferenceNumber == reversalReference) &&
                       (l.JournalEntry.Source == "Sales" || l.JournalEntry.Source == "CompositeSale"))
            .Select(l => new { l.DebitIQD, l.CreditIQD, l.DebitUSD, l.CreditUSD })
            .ToListAsync(ct);

        // The IQD and USD net debits are summed into one figure, and a net credit gives 0.
        return Math.Max(0m, lines.Sum(l => (l.DebitIQD - l.CreditIQD) + (l.DebitUSD - l.CreditUSD)));
    }

    public async Task<(decimal ReimburseIQD, decimal ReimburseUSD)> GetAverageInventoryLaborCostAsync(Guid inventoryAccountId, decimal soldPure24k, CancellationToken ct = default)
    {
        if (soldPure24k <= 0m) return (0m, 0m);

        var inventoryBalance = await _unitOfWork.Repository<JournalEntryLine>().Query()
            .Where(l => l.AccountId == inventoryAccountId)
            .GroupBy(l => 1)
            .Select(g => new {
                IQD = g.Sum(l => l.DebitIQD - l.CreditIQD),
                USD = g.Sum(l => l.DebitUSD - l.CreditUSD),
                Pure = g.Sum(l => (l.DebitGold - l.CreditGold) * (l.Purity > 0 ? l.Purity : 875m) / 1000m)
            })
            .FirstOrDefaultAsync(ct);

        if (inventoryBalance == null || inventoryBalance.Pure <= 0m) return (0m, 0m);

        // The ratio is capped at 1. Selling 50 pure out of a 200 balance gives 0.25, so an IQD
        // balance of 1000 reimburses 250.
        var ratio = Math.Min(1m, soldPure24k / inventoryBalance.Pure);
        var reimburseIQD = decimal.Round(Math.Max(0m, inventoryBalance.IQD) * ratio, 2);
        var reimburseUSD = decimal.Round(Math.Max(0m, inventoryBalance.USD) * ratio, 2);

        return (reimburseIQD, reimburseUSD);
    }
}
