/*
 * Builds one journal entry that books a customer's return against its original sale invoice and
 * adds it to the unit of work's repository. When the refund is a full refund, each returned item
 * is prorated against its matching invoice line to reverse gold value, VAT, profit margin, other
 * charges and discount. Returned weight then goes back to stock, and the labour cost is reversed
 * through GetSoldLaborCostAsync. Otherwise the returned gold is booked as a scrap purchase. Both
 * paths then add the cash-paid and customer lines, which makes the entry balanced, and the entry
 * is validated before it is queued.
 */
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Threading;

namespace ZalvoFen.Application.Features.Accounting;

public partial class AccountingEngine : IAccountingEngine
{

    /// <summary>
    /// Amounts go to the USD columns only when the original invoice is in USD; in every other case,
    /// including a missing invoice, they go to the IQD columns.
    /// </summary>
    public async Task RecordSalesReturnAsync(ReturnReceipt receipt, bool isFullRefund, CancellationToken ct)
    {
        var entry = new JournalEntry(receipt.ReceiptNumber, $"إرجاع فاتورة رقم: {receipt.OriginalInvoiceId} - {(isFullRefund ? "مرتجع مبيعات" : "شراء ككسر")}", "Return");

        // The invoice is loaded without tracking and with its sale lines. It may be null, and
        // every later use guards for that case.
        var originalInvoice = await _unitOfWork.Repository<Invoice>().Query()
            .AsNoTracking()
            .Include(i => i.SaleItems)
            .FirstOrDefaultAsync(i => i.Id == receipt.OriginalInvoiceId, ct);
        // A missing invoice makes this false, so the whole entry is booked in IQD.
        bool isUsdInvoice = originalInvoice?.InvoiceCurrency == "USD";

        // 1. Get required account IDs
        var clearingAccId = await GetAccountIdAsync("1402", ct);
        var customersAccId = await GetAccountIdAsync("1200", ct);

        if (isFullRefund)
        {
            // 2. Decompose the sale: revenue lines, VAT line, Discount Allowed line from the ORIGINAL invoice
            int roundDecimals = isUsdInvoice ? 2 : 0;

            // With no invoice, an empty number is passed, so the booked sale discount is looked up
            // for an empty reference.
            var totalDiscountBase = await GetSaleDiscountBookedAsync(originalInvoice?.InvoiceNumber ?? string.Empty, ct);
            // The invoice base is the sum of line totals net of VAT. It is the denominator for
            // sharing out the discount, and when it is zero no discount is reversed.
            decimal originalInvoiceBase = originalInvoice?.SaleItems.Sum(x => x.TotalAmount - x.VATAmount) ?? 0;
            decimal originalTotalVat = originalInvoice?.SaleItems.Sum(x => x.VATAmount) ?? 0;
            // This scales line VAT down to the invoice header VAT, capped at 1. For example, if
            // the lines hold 100 of VAT and the header holds 80, the ratio is 0.8. With no line
            // VAT or no invoice, the ratio is 1.
            decimal vatRatio = originalTotalVat > 0 && originalInvoice != null ? Math.Min(1m, originalInvoice.TotalVAT / originalTotalVat) : 1m;

            decimal totalGoldValueRefunded = 0;
            decimal vatRefunded = 0;
            decimal profitMarginRefunded = 0;
            decimal discountAllowedRefunded = 0;
            decimal otherAdjustmentsRefunded = 0;
            decimal unallocatedDiscountRefunded = 0;

            foreach (var returnItem in receipt.Items)
            {
                // Only the first sale line with the same gold item is matched. Items with no
                // match, or whose matched line totals zero, fall to the else branch and post their
                // whole refund as other adjustments.
                var originalLine = originalInvoice?.SaleItems.FirstOrDefault(x => x.GoldItemId == returnItem.GoldItemId);
                if (originalLine != null && originalLine.TotalAmount > 0)
                {
                    // This is the returned share of the line by weight, capped at 1. If either
                    // weight is zero, the whole line is treated as returned.
                    decimal ratio = originalLine.Weight > 0 && returnItem.Weight > 0
                        ? Math.Min(1m, returnItem.Weight / originalLine.Weight)
                        : 1m;

                    // The VAT portion of the returned line, scaled by both vatRatio and the
                    // weight share.
                    decimal returnedVatAmount = Math.Round(originalLine.VATAmount * vatRatio * ratio, roundDecimals);
                    // Example with IQD rounding to 0 decimals and a ratio of 4/10 = 0.4. A line of
                    // total 1100 with VAT 100 gives a base of 400 and, with a VAT ratio of 1,
                    // returned VAT of 40, so the total is 440.
                    decimal returnedBaseAmount = Math.Round((originalLine.TotalAmount - originalLine.VATAmount) * ratio, roundDecimals);
                    decimal returnedTotalAmount = returnedBaseAmount + returnedVatAmount;

                    // Gold value is capped at the returned base. Margin is kept between zero and
                    // whatever base is left after gold. Continuing the example, a gold value of
                    // 300 gives 120, and a margin of 50 gives 20.
                    decimal returnedGoldValue = Math.Min(returnedBaseAmount, Math.Round(originalLine.GoldValue * ratio, roundDecimals));
                    decimal returnedProfitMargin = Math.Max(0, Math.Min(returnedBaseAmount - returnedGoldValue, Math.Round(originalLine.ProfitMargin * ratio, roundDecimals)));
                    // The booked discount is split by the line's share of the invoice base. For
                    // example, 50 × 1000 × 0.4 / 1000 = 20.
                    decimal returnedDiscountAllowed = originalInvoiceBase > 0
                        ? Math.Round((totalDiscountBase * (originalLine.TotalAmount - originalLine.VATAmount) * ratio) / originalInvoiceBase, roundDecimals)
                        : 0;

                    // This is the part of the returned value that is not refunded. The discount
                    // reversal cannot exceed it, and any excess goes to the unallocated bucket.
                    // With a refund of 430, the remainder is 10, so 10 of the 20 discount is
                    // reversed.
                    decimal remainingReturnedRevenue = Math.Max(0, returnedTotalAmount - returnItem.RefundAmount);
                    decimal returnedDiscountCap = Math.Min(returnedDiscountAllowed, remainingReturnedRevenue);

                    totalGoldValueRefunded += returnedGoldValue;
                    vatRefunded += returnedVatAmount;
                    profitMarginRefunded += returnedProfitMargin;
                    // Other adjustments take whatever is left, so gold + VAT + margin + other
                    // equals the returned total. In the example, 440 − 120 − 40 − 20 = 260.
                    otherAdjustmentsRefunded += (returnedTotalAmount - returnedGoldValue - returnedVatAmount - returnedProfitMargin);
                    discountAllowedRefunded += returnedDiscountCap;
                    unallocatedDiscountRefunded += remainingReturnedRevenue - returnedDiscountCap;

                    if (returnItem.RefundAmount > returnedTotalAmount)
                    {
                        // Any refund beyond the returned line value is added to other adjustments
                        // as well.
                        otherAdjustmentsRefunded += (returnItem.RefundAmount - returnedTotalAmount);
                    }
                }
                else
                {
                    otherAdjustmentsRefunded += returnItem.RefundAmount;
                }
            }

            // 2.2 Reverse Discount Allowed Account (5400)
            if (discountAllowedRefunded > 0)
            {
                var discountAllowedAccId = await GetAccountIdAsync("5400", ct); // الخصم المسموح به (DA)
                entry.AddLine(discountAllowedAccId,
                    0,
                    isUsdInvoice ? 0 : discountAllowedRefunded,
                    0,
                    isUsdInvoice ? discountAllowedRefunded : 0,
                    0, 0, 0, 0, 21, 875,
                    description: $"عكس حصة الخصم المسموح به (مرتجع) - {receipt.OriginalInvoiceId}");
            }

            // This line carries the portion of the returned value that was not refunded and did
            // not fit under the discount cap.
            if (unallocatedDiscountRefunded > 0)
            {
                var otherRevenueAccId = await GetAccountIdAsync("4300", ct);
                entry.AddLine(otherRevenueAccId,
                    0,
                    isUsdInvoice ? 0 : unallocatedDiscountRefunded,
                    0,
                    isUsdInvoice ? unallocatedDiscountRefunded : 0,
                    0, 0, 0, 0, 21, 875,
                    description: $"فرق غير مسترد من قيمة المرتجع - {receipt.OriginalInvoiceId}");
            }

            var stockAccId = await GetAccountIdAsync("1300", ct);

            if (totalGoldValueRefunded > 0)
            {
                // The gold value is posted to the clearing account in the same debit column as the
                // revenue and VAT reversals below.
                entry.AddLine(clearingAccId, isUsdInvoice ? 0 : totalGoldValueRefunded, 0m, isUsdInvoice ? totalGoldValueRefunded : 0, 0, 0, 0, 0, 0, 21, 875, description: $"قيمة الذهب المرتجع (مركز الذهب) - {receipt.OriginalInvoiceId}");
            }

            // 2.3 Reverse sales revenue and VAT (Debit)
            if (otherAdjustmentsRefunded > 0)
            {
                var laborRevenueAccId = await GetAccountIdAsync("4200", ct); // إيراد أجور الصياغة (4200)
                entry.AddLine(laborRevenueAccId, isUsdInvoice ? 0 : otherAdjustmentsRefunded, 0m, isUsdInvoice ? otherAdjustmentsRefunded : 0, 0, 0, 0, 0, 0, 21, 875, description: $"عكس إيراد أجور وأحجار (مرتجع) - {receipt.OriginalInvoiceId}");
            }
            
            if (profitMarginRefunded > 0)
            {
                var marginRevenueAccId = await GetAccountIdAsync("4100", ct); // إيراد المبيعات = هامش الربح فقط
                entry.AddLine(marginRevenueAccId, isUsdInvoice ? 0 : profitMarginRefunded, 0m, isUsdInvoice ? profitMarginRefunded : 0, 0, 0, 0, 0, 0, 21, 875, description: $"عكس إيراد هامش الربح (مرتجع) - {receipt.OriginalInvoiceId}");
            }
            
            if (vatRefunded > 0)
            {
                var vatAccId = await GetAccountIdAsync("2200", ct); // ضريبة القيمة المضافة المستحقة (2200)
                entry.AddLine(vatAccId, isUsdInvoice ? 0 : vatRefunded, 0,
                    isUsdInvoice ? vatRefunded : 0, 0, 0, 0, 0, 0, 21, 875,
                    description: $"عكس ضريبة القيمة المضافة (مرتجع) - {receipt.OriginalInvoiceId}");
            }

            var cogsAccId = await GetAccountIdAsync("5100", ct); // تكلفة البضاعة المباعة (COGS)

            decimal returnedPure24k = 0;
            // Items are grouped by karat and purity, so each pair gets one stock debit and one
            // clearing credit for its summed weight.
            var groups = receipt.Items.GroupBy(x => new { x.Karat, x.Purity });
            
            foreach (var group in groups)
            {
                decimal groupWeight = group.Sum(x => x.Weight);
                // The pure-equivalent weight is accumulated for the labour-cost share. A purity of
                // zero is replaced by 875 here.
                returnedPure24k += GoldHelper.To24kEquivalent(groupWeight, group.Key.Purity > 0 ? group.Key.Purity : 875m);
                
                // Re-entering gold back into Stock - Debit weight
                entry.AddLine(stockAccId, 0m, 0m, 0m, 0m, 0m, 0m, groupWeight, 0m, group.Key.Karat, group.Key.Purity, description: $"إعادة مشغولات للمخزون (مرتجع) - {receipt.OriginalInvoiceId}");
                // Reversing the sold gold weight - Credit weight
                entry.AddLine(clearingAccId, 0m, 0m, 0m, 0m, 0m, 0m, 0m, groupWeight, group.Key.Karat, group.Key.Purity, description: $"عكس وزن الذهب المباع (مرتجع) - {receipt.OriginalInvoiceId}");
            }

            // The reversed labour cost depends on the pure weight summed above, so this call must
            // come after the grouping loop.
            var (returnedLaborIQD, returnedLaborUSD) = await GetSoldLaborCostAsync(originalInvoice?.InvoiceNumber ?? string.Empty, stockAccId, returnedPure24k, ct);
            if (returnedLaborIQD > 0 || returnedLaborUSD > 0)
            {
                // Labour cost moves from COGS back into stock in both currencies, taken as
                // returned rather than following the invoice currency.
                entry.AddLine(stockAccId, returnedLaborIQD, 0m, returnedLaborUSD, 0m, 0, 0, 0, 0, 21, 875,
                    description: $"إعادة كلفة أجور المرتجع للمخزون - {receipt.OriginalInvoiceId}");
                entry.AddLine(cogsAccId, 0m, returnedLaborIQD, 0m, returnedLaborUSD, 0, 0, 0, 0, 21, 875,
                    description: $"عكس كلفة أجور البضاعة المباعة (مرتجع) - {receipt.OriginalInvoiceId}");
            }
        }
        else
        {
            // Scrap gold purchase
            var scrapGoldAccId = await GetOrCreateScrapGoldAccountIdAsync(ct);
            // In the scrap path, weight moves from clearing into the scrap account, and clearing
            // is then debited with the full refund total.
            foreach (var group in receipt.Items.GroupBy(x => new { x.Karat, x.Purity }))
            {
                decimal groupWeight = group.Sum(x => x.Weight);
                // Scrap Gold Account - Debit weight
                entry.AddLine(scrapGoldAccId, 0, 0, 0, 0, 0, 0, groupWeight, 0, group.Key.Karat, group.Key.Purity, description: $"شراء كسر من مرتجع فاتورة - {receipt.OriginalInvoiceId}");
                // Credit weight
                entry.AddLine(clearingAccId, 0, 0, 0, 0, 0, 0, 0, groupWeight, group.Key.Karat, group.Key.Purity, description: $"تسوية وزن المرتجع - {receipt.OriginalInvoiceId}");
            }

            entry.AddLine(clearingAccId, isUsdInvoice ? 0 : receipt.TotalRefundAmount, 0, isUsdInvoice ? receipt.TotalRefundAmount : 0, 0, 0, 0, 0, 0, 21, 875,
                description: isUsdInvoice ? $"تسوية نقدية للمرتجع (دولار) - {receipt.OriginalInvoiceId}" : $"تسوية نقدية للمرتجع - {receipt.OriginalInvoiceId}");
        }

        // Cash is credited only for the amount actually paid out.
        if (receipt.AmountPaid > 0)
        {
            var finalCashAccId = await GetAccountIdAsync("1100", ct); // Actual Cash Account (1100)
            entry.AddLine(finalCashAccId, 0, isUsdInvoice ? 0 : receipt.AmountPaid, 0, isUsdInvoice ? receipt.AmountPaid : 0, 0, 0, 0, 0, 21, 875,
                description: isUsdInvoice ? $"دفع قيمة المرتجع نقداً (دولار) - {receipt.OriginalInvoiceId}" : $"دفع قيمة المرتجع نقداً - {receipt.OriginalInvoiceId}");
        }

        // 3. Only the difference to/from the customer AR.
        decimal difference = receipt.TotalRefundAmount - receipt.AmountPaid;
        // Any refund not paid in cash is credited to the customer account, tagged with the
        // invoice's customer. When the paid amount equals or exceeds the refund total, no customer
        // line is added.
        if (difference > 0)
        {
            entry.AddLine(customersAccId, 0, isUsdInvoice ? 0 : difference, 0, isUsdInvoice ? difference : 0, 0, 0, 0, 0, 21, 875,
                description: isUsdInvoice ? $"تخفيض ذمم مدينة بقيمة المرتجع (دولار) - {receipt.OriginalInvoiceId}" : $"تخفيض ذمم مدينة بقيمة المرتجع - {receipt.OriginalInvoiceId}",
                entityId: originalInvoice?.CustomerId);
        }

        // Validation runs only after every line is added. The entry is then only added to the
        // repository, and no save is done in this method.
        entry.ValidateBalance();
        await _unitOfWork.Repository<JournalEntry>().AddAsync(entry);
    }

    /// <summary>
    /// The labour cost the sale entry of this invoice took out of the inventory account
    /// (AddSoldGoldLinesAsync), in IQD and USD, net of any reversal of that entry, prorated by the
    /// returned pure weight against the pure weight that entry took out. The share is capped at 1.
    /// </summary>
    private async Task<(decimal LaborIQD, decimal LaborUSD)> GetSoldLaborCostAsync(string invoiceNumber, Guid inventoryAccountId, decimal returnedPure24k, CancellationToken ct)
    {
        // With no invoice number or no returned pure weight, no labour cost is reversed.
        if (string.IsNullOrEmpty(invoiceNumber) || returnedPure24k <= 0m) return (0m, 0m);

        // Cut to 50 characters, as ReverseJournalEntryAsync stores it.
        var reversalReference = $"Reversal of {invoiceNumber}";
        if (reversalReference.Length > 50) reversalReference = reversalReference[..50];
        // This sums, in one query, the inventory lines of the sale entries and of their reversal.
        // The net is taken as credit minus debit, and pure weight uses purity/1000 with 875 when
        // purity is zero. When no rows match, the result is null.
        var sold = await _unitOfWork.Repository<JournalEntryLine>().Query()
            .AsNoTracking()
            .Where(l => l.AccountId == inventoryAccountId && !l.IsDeleted && !l.JournalEntry.IsDeleted &&
                        (l.JournalEntry.ReferenceNumber == invoiceNumber || l.JournalEntry.ReferenceNumber == reversalReference) &&
                        (l.JournalEntry.Source == "Sales" || l.JournalEntry.Source == "CompositeSale"))
            .GroupBy(l => 1)
            .Select(g => new
            {
                IQD = g.Sum(l => l.CreditIQD - l.DebitIQD),
                USD = g.Sum(l => l.CreditUSD - l.DebitUSD),
                Pure = g.Sum(l => (l.CreditGold - l.DebitGold) * (l.Purity > 0 ? l.Purity : 875m) / 1000m)
            })
            .FirstOrDefaultAsync(ct);

        // A null result or zero sold pure weight avoids dividing by zero.
        if (sold == null || sold.Pure <= 0m) return (0m, 0m);

        // For example, if the sale took out 10 pure and 4 is returned, the share is 0.4, so 50000
        // IQD gives 20000. Negative nets are treated as zero.
        var ratio = Math.Min(1m, returnedPure24k / sold.Pure);
        return (decimal.Round(Math.Max(0m, sold.IQD) * ratio, 2), decimal.Round(Math.Max(0m, sold.USD) * ratio, 2));
    }
}
