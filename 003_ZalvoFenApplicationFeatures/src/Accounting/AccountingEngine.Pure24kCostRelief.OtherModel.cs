/*
 * Converts a sold quantity of pure 24k gold into per-item transfers on one inventory account. It
 * groups the account's item-tagged journal lines into per-item buckets of net money cost and net
 * pure weight. It then consumes the buckets in query order until the sale is covered. For each
 * bucket it posts and saves a balanced gold journal entry that moves the portion from the
 * item-tagged line to an untagged line on the same account. It returns accumulated cost and profit
 * figures.
 */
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
    public async Task<(decimal realizedGain, decimal realizedLoss)> TransformInventoryAssetToPure24kAsync(Guid inventoryAccountId, decimal soldPure24k, Guid? saleInvoiceId, Guid? branchId, string userId, string? description, CancellationToken ct = default)
    {
        // A zero or negative sale does nothing and queries nothing.
        if (soldPure24k <= 0) return (0, 0);

        // Only lines tagged with an inventory item and carrying gold movement or a modification
        // count toward a bucket, so untagged lines posted by earlier runs are excluded.
        var buckets = await _unitOfWork.Repository<JournalEntryLine>()
            .Query()
            .Where(x => x.AccountId == inventoryAccountId && x.InventoryItemId != null && (x.DebitGold > 0 || x.CreditGold > 0 || x.Modification != null))
            .GroupBy(x => x.InventoryItemId!.Value)
            .Select(g => new { 
                ItemId = g.Key, 
                WeightedCost = g.Sum(l => l.DebitAmount - l.CreditAmount), 
                NetPure24k = g.Sum(l => l.Debit24kEq - l.Credit24kEq) 
            })
            .ToListAsync(ct);

        // Buckets at or below 0.0001 pure grams are treated as exhausted, so tiny rounding
        // leftovers are not sold.
        var activeBuckets = buckets.Where(b => b.NetPure24k > 0.0001m).ToList();
        decimal totalAvailablePure24k = activeBuckets.Sum(b => b.NetPure24k);
        if (totalAvailablePure24k <= 0) return (0, 0);

        // The sale is capped at what is available: selling 150 pure grams against 100 available
        // processes only 100.
        decimal remainingToSell = System.Math.Min(soldPure24k, totalAvailablePure24k);
        decimal totalCostRecognized = 0;
        decimal totalProfitRecognized = 0;

        foreach (var bucket in activeBuckets)
        {
            if (remainingToSell <= 0) break;

            decimal qtyToSell = System.Math.Min(remainingToSell, bucket.NetPure24k);
            // Cost per pure gram is the item's net money amount (debits less credits) divided by
            // its net pure weight.
            decimal avgCostPerGram = bucket.WeightedCost / bucket.NetPure24k;
            // Example: a bucket with 6000 net cost and 100 pure grams costs 60 per gram, so
            // selling 40 grams gives a portion cost of 2400.
            decimal portionCost = qtyToSell * avgCostPerGram;

            // The newest matching line, by entry date and then creation time, supplies the karat
            // and purity used for the transfer.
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
                // The scaling treats purity as parts per thousand: 40 pure grams at purity 875
                // become 40 × 1000 / 875 ≈ 45.714 grams of that karat.
                unitTransferQty = qtyToSell * 1000 / invPur;
                qtyInInvKt = unitTransferQty;
            }

            // The entry moves gold only, so its cash and USD totals are zero and both gold totals
            // equal the transferred quantity.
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
                        // When the quantity is positive, the item-tagged line is credited and the
                        // untagged line on the same account is debited by the same amount.
                        AccountId = inventoryAccountId,
                        DebitGold = qtyInInvKt < 0 ? -qtyInInvKt : 0,
                        CreditGold = qtyInInvKt > 0 ? qtyInInvKt : 0,
                        Karat = invKt,
                        Purity = invPur,
                        InventoryItemId = bucket.ItemId,
                        Description = "فصل أصل الذهب القاصر من الحساب قبل البيع"
                    },
                    new JournalEntryLine
                    {
                        AccountId = inventoryAccountId,
                        DebitGold = qtyInInvKt > 0 ? qtyInInvKt : 0,
                        CreditGold = qtyInInvKt < 0 ? -qtyInInvKt : 0,
                        Karat = invKt,
                        Purity = invPur,
                        InventoryItemId = null,
                        Description = "تحويل أصل البيع للوعاء الإجمالي المعتمد (24K) لاحتساب العيار والربح"
                    }
                }
            };

            await _unitOfWork.Repository<JournalEntry>().AddAsync(transferJe, ct);
            // Each bucket is saved on its own, so an earlier bucket's entry stays committed if a
            // later one fails.
            await _unitOfWork.SaveChangesAsync(ct);

            totalCostRecognized += portionCost;
            totalProfitRecognized += totalCostRecognized;

            // The loop ends once the capped sale quantity is fully consumed.
            remainingToSell -= qtyToSell;
        }

        return (totalProfitRecognized, totalCostRecognized);
    }
}
