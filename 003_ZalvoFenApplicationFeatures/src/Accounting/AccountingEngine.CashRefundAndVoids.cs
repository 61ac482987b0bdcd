using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Accounting;

public partial class AccountingEngine : IAccountingEngine
{
    /// <summary>
    /// يحسب مبالغ الاسترداد النقدي من فاتورة بيع مرتبطة بالمرجع المُعاد.
    /// إرجاع (refundIQD, refundUSD) بالنسبة المتناسبة من إجمالي البيع.
    /// </summary>
    public async Task<(decimal refundIQD, decimal refundUSD)> CalculateCashRefundAmountAsync(
        string? saleReference,
        Guid inventoryAccountId,
        decimal returnedPure24k,
        CancellationToken ct = default)
    {
        // A non-positive return or a missing reference refunds nothing, and no query is run.
        if (returnedPure24k <= 0 || string.IsNullOrEmpty(saleReference))
            return (0m, 0m);

        // جلب قيد البيع المرتبط بالفاتورة
        var cogsId = await GetAccountIdAsync("5100", ct);

        // Only lines on COGS ("5100") or the given inventory account from "Sales" or
        // "CompositeSale" entries count. Each line's purity falls back to 875 when it is not set.
        var saleLines = await _unitOfWork.Repository<JournalEntryLine>()
            .Query()
            .Where(l => l.JournalEntry.ReferenceNumber == saleReference
                     && (l.JournalEntry.Source == "Sales" || l.JournalEntry.Source == "CompositeSale")
                     && (l.AccountId == cogsId || l.AccountId == inventoryAccountId))
            .Select(l => new { l.AccountId, l.DebitIQD, l.DebitUSD, l.CreditGold, l.Purity })
            .ToListAsync(ct);

        // إجمالي عيار 24 مخروج من المخزون في فاتورة البيع
        var totalSold24k = saleLines.Where(l => l.AccountId == inventoryAccountId).Sum(l =>
            GoldHelper.To24kEquivalent(l.CreditGold, l.Purity > 0 ? l.Purity : 875m));

        // This also covers a sale with no inventory lines, which avoids dividing by zero below.
        if (totalSold24k <= 0)
            return (0m, 0m);

        // نسبة الإرجاع (لا تتجاوز 1)
        var ratio = Math.Min(1m, returnedPure24k / totalSold24k);

        // إجمالي الاسترداد النقدي من الفاتورة (من سطور COGS: مدين = نقد مسترد)
        var totalRefundIQD = saleLines.Where(l => l.AccountId == cogsId).Sum(l => l.DebitIQD);
        // The refund base is the debit on the COGS lines, summed separately for each currency, not
        // the inventory value.
        var totalRefundUSD = saleLines.Where(l => l.AccountId == cogsId).Sum(l => l.DebitUSD);

        // Both amounts are scaled by the same ratio and rounded to 2 places. Example: 1,500,000
        // IQD sold for 40g of 24k, 10g returned, gives a ratio of 0.25 and a refund of 375,000
        // IQD.
        return (Math.Round(totalRefundIQD * ratio, 2), Math.Round(totalRefundUSD * ratio, 2));
    }

    /// <summary>تسوية الفاتورة القديمة — تسجيل الفرق بين العقد القديم والجديد.</summary>
    public async Task PostContractMigrationAsync(
        Invoice invoice,
        decimal currencyValueUSD, decimal currencyValueUSD_IQD,
        decimal allowance,
        decimal cashPaid,
        decimal currencyValueEUR = 0m, decimal currencyValueEUR_IQD = 0m,
        decimal totalScrapWeight = 0m,
        decimal scrapValueIQD = 0m,
        IReadOnlyList<ScrapLedgerLine>? scrapLines = null,
        int scrapKarat = 21,
        decimal scrapPurity = 875m,
        CancellationToken ct = default)
    {
        await ExecuteInTransactionAsync(async ct =>
        {
        }, ct: ct);
    }

    /// <summary>قيد رد الاسترداد عند حذف/فشل المرتجع.</summary>
    public async Task PostReceiptVoidAsync(
        ReturnReceipt receipt,
        bool isFullRefund,
        CancellationToken ct = default)
    {
        await ExecuteInTransactionAsync(async ct =>
        {
        }, ct: ct);
    }
}
