/*
 * Builds one sales journal entry for an invoice and adds it to the repository. It reads the first
 * configuration row for the USD rate. Each invoice amount is then split into either a local figure
 * or a USD figure, depending on the invoice currency. Lines for cash, remaining balance and
 * discount go on one side, and lines for gold, stones, labor, profit and VAT go on the other; each
 * line is added only when its amount is positive. Sold-gold detail lines follow. Any gap between
 * the invoice grand total and its summed parts is posted to account 5900 before ValidateBalance
 * runs.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Domain.Entities;

namespace ZalvoFen.Application.Features.Accounting;

public partial class AccountingEngine : IAccountingEngine
{
    public async Task ExecuteCreateSaleAsync(Invoice invoice, CancellationToken ct)
    {
        // جلب سعر الصرف من الإعدادات
        var config = await _unitOfWork.Repository<AppConfiguration>().Query().FirstOrDefaultAsync(ct);
        // Falls back to 1500 when no configuration row exists or its rate is zero or negative, so
        // the divisions below never divide by zero.
        decimal exchangeRate = (config != null && config.UsdToIqdRate > 0) ? config.UsdToIqdRate : 1500m;

        var je = new JournalEntry(invoice.InvoiceNumber, $"مبيعات فاتورة رقم {invoice.InvoiceNumber}", "Sales");

        decimal totalMetalsRevenue = invoice.TotalGoldValue + invoice.TotalStones;
        decimal totalLaborRevenue = invoice.TotalLabor;
        decimal totalVATRevenue = invoice.TotalVAT;
        decimal totalSoldWeight = invoice.SaleItems.Sum(x => x.Weight);

        // Only the exact string "USD" selects USD mode; any other currency value, including null,
        // is handled as local.
        bool isUsd = invoice.InvoiceCurrency == "USD";
        
        decimal cash = invoice.AmountPaid;
        // A positive value means the customer still owes; a negative value means they paid more
        // than the grand total. For example, GrandTotal 3,000,000 with 3,500,000 paid gives
        // −500,000.
        decimal effectiveRemaining = invoice.GrandTotal - invoice.AmountPaid;
        
        // فصل القيم بين العملة الأجنبية (دولار) والعملة المحلية
        decimal displayedCash = isUsd ? Math.Round(cash / exchangeRate, 2) : 0m;
        // Each amount is filled on exactly one side. In USD mode the local figure is 0 and the USD
        // figure is the amount divided by the rate, rounded to 2 places; otherwise the reverse
        // holds. At 1500, a payment of 1,500,000 becomes 1000.00.
        decimal localCash = isUsd ? 0m : cash;
        decimal displayedRemaining = isUsd ? Math.Round(effectiveRemaining / exchangeRate, 2) : 0m;
        decimal localRemaining = isUsd ? 0m : effectiveRemaining;
        // These absolute values feed the overpayment line, which records the excess on the side
        // opposite the remaining-balance line.
        decimal absDisplayedRemaining = isUsd ? Math.Round(Math.Abs(effectiveRemaining) / exchangeRate, 2) : 0m;
        decimal absLocalRemaining = isUsd ? 0m : Math.Abs(effectiveRemaining);
        decimal displayedDiscount = isUsd ? Math.Round(invoice.DiscountAmount / exchangeRate, 2) : 0m;
        decimal localDiscount = isUsd ? 0m : invoice.DiscountAmount;
        
        decimal displayedTotalGold = isUsd ? Math.Round(totalMetalsRevenue / exchangeRate, 2) : 0m;

        decimal displayedGoldAmount = isUsd ? Math.Round(invoice.TotalGoldValue / exchangeRate, 2) : 0m;
        decimal localGoldAmount = isUsd ? 0m : invoice.TotalGoldValue;
        // The USD stones value is the gap left by rounding the combined figure and the gold figure
        // separately. For example, gold 1,500,000 and stones 1,000 at 1500 give
        // 1000.67 − 1000.00 = 0.67.
        decimal displayedStones = displayedTotalGold - displayedGoldAmount;

        decimal localStones = isUsd ? 0m : invoice.TotalStones;
        decimal displayedLabor = isUsd ? Math.Round(totalLaborRevenue / exchangeRate, 2) : 0m;
        decimal localLabor = isUsd ? 0m : totalLaborRevenue;
        decimal displayedVAT = isUsd ? Math.Round(totalVATRevenue / exchangeRate, 2) : 0m;
        decimal localVAT = isUsd ? 0m : totalVATRevenue;
        decimal totalProfitRevenue = invoice.TotalProfitMargin;
        decimal displayedProfit = isUsd ? Math.Round(totalProfitRevenue / exchangeRate, 2) : 0m;
        decimal localProfit = isUsd ? 0m : totalProfitRevenue;

        // 2. تسجيل القيد الرئيسي
        if (cash > 0)
        {
            string cashDesc = isUsd ? "تسديد نقدي (دولار)" : "تسديد نقدي (دولار)";
            // Debit-side lines pass their amounts as the second and fourth arguments, and
            // credit-side lines as the third and fifth. Within each pair, only the figure chosen
            // by the currency split above is non-zero.
            je.AddLine(await GetAccountIdAsync("1100", ct), localCash, 0, displayedCash, 0, 0m, 0m, 0, 0m, 21, 875m, cashDesc);
        }

        if (effectiveRemaining > 0)
        {
            string remDesc = $"سحب نقدي: {invoice.CustomerName} ({(isUsd ? "USD" : "IQD")})";
            je.AddLine(await GetAccountIdAsync("1200", ct), localRemaining, 0, displayedRemaining, 0, 0m, 0m, 0, 0m, 21, 875m, remDesc, invoice.CustomerId);
        }
        else if (effectiveRemaining < 0)
        {
            string remDesc = $"دفعة زائدة من العميل (رصيد له): {invoice.CustomerName}";
            // When the invoice has no customer, the excess goes to account 2100 instead of 1200.
            string accountCode = invoice.CustomerId != null ? "1200" : "2100";
            je.AddLine(await GetAccountIdAsync(accountCode, ct), 0, absLocalRemaining, 0, absDisplayedRemaining, 0m, 0m, 0, 0m, 21, 875m, remDesc, invoice.CustomerId);
        }

        if (invoice.DiscountAmount > 0)
        {
            string discDesc = isUsd ? "دفع نقدي من (دولار)" : "دفع نقدي من (دولار)";
            je.AddLine(await GetAccountIdAsync("5400", ct), localDiscount, 0, displayedDiscount, 0, 0m, 0m, 0, 0m, 21, 875m, discDesc);
        }

        if (invoice.TotalGoldValue > 0)
        {
            je.AddLine(await GetAccountIdAsync("1402", ct), 0, localGoldAmount, 0, displayedGoldAmount, 0m, 0m, 0, 0m, 21, 875m, "قيمة الذهب المباع (مركز الذهب)");
        }
        
        if (invoice.TotalStones > 0)
        {
            je.AddLine(await GetAccountIdAsync("4200", ct), 0, localStones, 0, displayedStones, 0m, 0m, 0, 0m, 21, 875m, "إيراد أحجار");
        }
        
        if (totalLaborRevenue > 0)
        {
            string laborDesc = isUsd ? "تسديد نقدي (دولار)" : "تسديد نقدي (دولار)";
            je.AddLine(await GetAccountIdAsync("4200", ct), 0, localLabor, 0, displayedLabor, 0m, 0m, 0, 0m, 21, 875m, laborDesc);
        }

        if (totalProfitRevenue > 0)
        {
            je.AddLine(await GetAccountIdAsync("4100", ct), 0, localProfit, 0, displayedProfit, 0m, 0m, 0, 0m, 21, 875m, "إيراد هامش الربح");
        }

        if (totalVATRevenue > 0)
        {
            string vatDesc = isUsd ? "تسديد مشتريات للمورد (دولار)" : "تسديد مشتريات للمورد (دولار)";
            je.AddLine(await GetAccountIdAsync("2200", ct), 0, localVAT, 0, displayedVAT, 0m, 0m, 0, 0m, 21, 875m, vatDesc);
        }

        // 8. خطوط تفاصيل الذهب المباع
        if (totalSoldWeight > 0)
        {
            // Passes each sale item's weight, karat and purity. The call is skipped when the
            // summed weight is zero or less.
            await AddSoldGoldLinesAsync(je, invoice.SaleItems.Select(x => (x.Weight, x.Karat, x.Purity)), "", ct);
        }

        // 9. تسوية كسر الذهب (فرق العملة بين الفاتورة وقيمة القيود)
        decimal calculatedGrandTotal = totalMetalsRevenue + totalLaborRevenue + totalProfitRevenue + totalVATRevenue - invoice.DiscountAmount;
        // Catches any gap between the stored grand total and its parts. For example, a GrandTotal
        // of 1,000,100 against parts of 1,000,000 gives +100, posted on the credit side. A
        // negative gap goes on the debit side as its absolute value.
        decimal roundingDiff = invoice.GrandTotal - calculatedGrandTotal;
        if (roundingDiff != 0)
        {
            var roundingAccountId = await GetAccountIdAsync("5900", ct);
            // Throws rather than posting the adjustment against an empty account id.
            if (roundingAccountId == Guid.Empty)
            {
                throw new InvalidOperationException("حساب تسوية كسر الذهب (5900) غير موجود! يرجى التأكد من دليل الحسابات لتجنب الأخطاء المحاسبية.");
            }

            string roundingDesc = $"تسوية كسر الذهب - فاتورة {invoice.InvoiceNumber}";
            if (roundingDiff > 0)
            {
                je.AddLine(roundingAccountId, 0, isUsd ? 0 : roundingDiff, 0, isUsd ? Math.Round(roundingDiff / exchangeRate, 2) : 0, 0m, 0m, 0, 0m, 21, 875m, roundingDesc);
            }
            else
            {
                decimal absRoundingDiff = Math.Abs(roundingDiff);
                je.AddLine(roundingAccountId, isUsd ? 0 : absRoundingDiff, 0, isUsd ? Math.Round(absRoundingDiff / exchangeRate, 2) : 0, 0, 0m, 0m, 0, 0m, 21, 875m, roundingDesc);
            }
        }

        // 9. التحقق من التوازن
        je.ValidateBalance();
        
        // Only adds the entry to the repository; this method calls no save.
        await _unitOfWork.Repository<JournalEntry>().AddAsync(je);
    }
}
