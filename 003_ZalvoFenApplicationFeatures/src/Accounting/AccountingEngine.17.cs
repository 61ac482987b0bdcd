using System.Linq;
using System.Threading;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Domain.Entities;

namespace ZalvoFen.Application.Features.Accounting;

public partial class AccountingEngine : IAccountingEngine
{
    public async Task SettleGoldBucketsAsync(Guid accountId, Guid? entityId, decimal amountGold, decimal paymentPurity, int paymentKarat, bool isCredit, JournalEntry je, string notes, CancellationToken ct = default)
    {
        // Zero or negative amounts add no lines.
        if (amountGold <= 0) return;

        // The balance per karat and purity bucket is credit minus debit, taken only from lines
        // that carry gold for this account and entity. A null entityId matches only lines whose
        // entity is also null.
        var aggregated = await _unitOfWork.Repository<JournalEntryLine>()
            .Query()
            .Where(x => x.AccountId == accountId && x.EntityId == entityId && (x.DebitGold > 0 || x.CreditGold > 0))
            .GroupBy(x => new { x.Karat, x.Purity })
            .Select(g => new { g.Key.Karat, g.Key.Purity, Balance = g.Sum(x => x.CreditGold - x.DebitGold) })
            .ToListAsync(ct);

        // Purity is in parts per thousand, so the payment is reduced to pure 24k gold before
        // matching. For example, 10 g at purity 875 is 8.75 g pure.
        decimal remainingTo24k = amountGold * paymentPurity / 1000;
        // A credit settles buckets the party owes (negative balance), and a debit settles buckets
        // held in the party's favour. Higher karats are consumed first.
        var sortedBuckets = isCredit
            ? aggregated.Where(b => b.Balance < 0).OrderByDescending(b => b.Karat).ToList()
            : aggregated.Where(b => b.Balance > 0).OrderByDescending(b => b.Karat).ToList();

        foreach (var bucket in sortedBuckets)
        {
            if (remainingTo24k <= 0) break;

            decimal availableTo24k = Math.Abs(bucket.Balance) * bucket.Purity / 1000;
            // Takes no more than the bucket holds, so a bucket is never pushed past zero in the
            // opposite direction.
            decimal usedTo24k = Math.Min(remainingTo24k, availableTo24k);
            // Converts the pure-gold amount back into this bucket's own weight, so the line is
            // booked in the bucket's karat. For example, 7 g pure at purity 750 gives 9.333 g.
            decimal usedGold = usedTo24k * 1000 / bucket.Purity;

            if (isCredit)
            {
                je.AddLine(accountId, 0, 0, 0, 0, 0, 0, 0, usedGold, bucket.Karat, bucket.Purity, notes + $" (تحويل ذهب عيار {bucket.Karat})", entityId);
            }
            else
            {
                je.AddLine(accountId, 0, 0, 0, 0, 0, 0, usedGold, 0, bucket.Karat, bucket.Purity, notes + $" (تحويل ذهب عيار {bucket.Karat})", entityId);
            }
            remainingTo24k -= usedTo24k;
        }

        // Any pure gold not absorbed by existing buckets is booked in the payment's own karat and
        // purity, so the full amount always appears in the entry.
        if (remainingTo24k > 0)
        {
            decimal eqGold = remainingTo24k * 1000 / paymentPurity;
            if (isCredit)
            {
                je.AddLine(accountId, 0, 0, 0, 0, 0, 0, 0, eqGold, paymentKarat, paymentPurity, notes, entityId);
            }
            else
            {
                je.AddLine(accountId, 0, 0, 0, 0, 0, 0, eqGold, 0, paymentKarat, paymentPurity, notes, entityId);
            }
        }
    }

    /// <summary>
    /// Items are drawn in the order the grouped query returns them, until the sold pure weight is
    /// used up.
    /// </summary>
    public async Task<(decimal realizedGain, decimal realizedLoss)> TransformInventoryAssetToPure24kAsync(Guid inventoryAccountId, decimal soldPure24k, Guid? saleInvoiceId, Guid? branchId, string userId, string? description, CancellationToken ct = default)
    {
        if (soldPure24k <= 0) return (0, 0);

        var buckets = await _unitOfWork.Repository<JournalEntryLine>()
            .Query()
            .Where(x => x.AccountId == inventoryAccountId && x.InventoryItemId != null && (x.DebitGold > 0 || x.CreditGold > 0 || x.Modification != null))
            .GroupBy(x => x.InventoryItemId!.Value)
            .Select(g => new { 
                ItemId = g.Key, 
                WeightedCost = g.Sum(l => l.DebitAmount + l.CreditAmount), 
                NetPure24k = g.Sum(l => l.Debit24kEq - l.Credit24kEq) 
            })
            .ToListAsync(ct);

        // The 0.0001 threshold drops items whose net pure weight is only rounding residue. Only
        // items with stock remaining take part.
        var activeBuckets = buckets.Where(b => b.NetPure24k > 0.0001m).ToList();
        decimal totalAvailablePure24k = activeBuckets.Sum(b => b.NetPure24k);
        if (totalAvailablePure24k <= 0) return (0, 0);

        // The sale is capped at what inventory holds, so any excess over the pool is not costed.
        decimal remainingToSell = System.Math.Min(soldPure24k, totalAvailablePure24k);
        decimal totalCostRecognized = 0;
        decimal totalProfitRecognized = 0;

        foreach (var bucket in activeBuckets)
        {
            if (remainingToSell <= 0) break;

            decimal qtyToSell = System.Math.Min(remainingToSell, bucket.NetPure24k);
            // Cost per pure gram is the item's summed money amounts divided by its net pure
            // weight.
            decimal avgCostPerGram = bucket.WeightedCost / bucket.NetPure24k;
            decimal portionCost = qtyToSell * avgCostPerGram;

            // The most recent gold-bearing line for the item supplies the karat and purity used
            // for the transfer.
            var lastLine = await _unitOfWork.Repository<JournalEntryLine>()
                .Query()
                .Include(x => x.JournalEntry)
                .Where(x => x.AccountId == inventoryAccountId && x.InventoryItemId == bucket.ItemId && (x.DebitGold > 0 || x.CreditGold > 0 || x.Modification != null))
                .OrderByDescending(x => x.JournalEntry!.EntryDate)
                .ThenByDescending(x => x.CreatedAt)
                .FirstOrDefaultAsync(ct);

            if (lastLine == null) continue;

            decimal lastDebit24k = lastLine.Debit24kEq;
            decimal lastCredit24k = lastLine.Credit24kEq;
            int invKt = lastLine.Karat;
            decimal invPur = lastLine.Purity;

            decimal unitTransferQty;
            decimal qtyInInvKt;

            if (bucket.NetPure24k < 0)
            {
                unitTransferQty = (-lastCredit24k) * qtyToSell / System.Math.Abs(bucket.NetPure24k) * 1000 / invPur;
                qtyInInvKt = -unitTransferQty;
            }
            else
            {
                unitTransferQty = lastDebit24k * qtyToSell / bucket.NetPure24k * 1000 / invPur;
                qtyInInvKt = unitTransferQty;
            }

            // Each item gets its own posted entry. Its two lines move the same weight out of the
            // item and into the unassigned pool (InventoryItemId null), so gold debits equal gold
            // credits.
            var transferJe = new JournalEntry
            {
                  EntryDate = DateTime.UtcNow,
                Description = description ?? $"تحويل من عيار الشراء القاصر إلى المعتمد (مبيعات 24K) للمنتج {bucket.ItemId}",
                ReferenceType = "JEWELRY_SALE",
                ReferenceId = saleInvoiceId,
                BranchId = branchId,
                TotalDebitCash = 0,
                TotalCreditCash = 0,
                TotalDebitGold = unitTransferQty,
                TotalCreditGold = unitTransferQty,
                TotalDebitUsd = 0,
                TotalCreditUsd = 0,
                ExchangeRateUsed = 0,
                IsPosted = true,
                PostedBy = userId,
                PostedAt = DateTime.UtcNow,
                Lines = new List<JournalEntryLine>
                {
                    new JournalEntryLine
                    {
                        AccountId = inventoryAccountId,
                        DebitGold = qtyInInvKt > 0 ? qtyInInvKt : 0,
                        CreditGold = qtyInInvKt < 0 ? -qtyInInvKt : 0,
                        Karat = invKt,
                        Purity = invPur,
                        InventoryItemId = bucket.ItemId,
                        Description = "فصل أصل الذهب القاصر من الحساب قبل البيع"
                    },
                    new JournalEntryLine
                    {
                        AccountId = inventoryAccountId,
                        DebitGold = qtyInInvKt < 0 ? -qtyInInvKt : 0,
                        CreditGold = qtyInInvKt > 0 ? qtyInInvKt : 0,
                        Karat = invKt,
                        Purity = invPur,
                        InventoryItemId = null,
                        Description = "تحويل أصل البيع للوعاء الإجمالي المعتمد (24K) لاحتساب العيار والربح"
                    }
                }
            };

            await _unitOfWork.Repository<JournalEntry>().AddAsync(transferJe, ct);
            // Saving inside the loop persists each transfer before the next item is processed.
            await _unitOfWork.SaveChangesAsync(ct);

            totalCostRecognized += portionCost;
            totalProfitRecognized += totalCostRecognized;

            remainingToSell -= qtyToSell;
        }

        return (totalProfitRecognized, totalCostRecognized);
    }
}
