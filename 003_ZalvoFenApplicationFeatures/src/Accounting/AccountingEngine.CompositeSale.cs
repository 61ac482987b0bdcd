/*
 * Builds one multi-currency journal entry for a sale paid with any mix of cash, euro notes, dollar
 * notes, discounts and scrap gold, then hands it to the repository. It first settles a
 * dinar-per-dollar rate. It then adds a debit line for each kind of payment and sums those
 * payments, in the invoice currency, into one running total. Comparing that total with the amount
 * due gives either a customer credit or a receivable. Credit lines for gold value, stones, labor,
 * profit margin and VAT follow, then the sold-weight lines, and a rounding account closes any
 * remaining gap before the balance check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Accounting
{
    /// <summary>
    /// محرك المحاسبة الموحد (AccountingEngine) المسؤول عن إنشاء القيود اليومية وتأثيرات الأقسام المختلفة بالعملات المتعددة (USD / IQD).
    /// </summary>
    public partial class AccountingEngine : IAccountingEngine
    {
        /// <summary>
        /// Invoice totals are read as dinar figures and divided down for USD invoices. cashPaid is
        /// posted in the invoice currency. currencyValueUSD and currencyValueEUR are foreign notes
        /// received, each with an *_IQD companion holding its agreed dinar value; zero or less in
        /// that companion means a rate is used instead. cashToAccountCash, transferToAccountBank
        /// and virtualToAccountEWallet are not read by this method.
        /// </summary>
        public async Task CreateJournalForCompositeSaleAsync(
            Invoice invoice, 
            decimal cashToAccountCash,
            decimal transferToAccountBank,
            decimal virtualToAccountEWallet,
            decimal cashPaid, 
            decimal totalScrapWeight, 
            decimal scrapValueIQD, 
            int scrapKarat, 
            decimal scrapPurity, 
            decimal allowance, 
            decimal currencyValueUSD, 
            decimal currencyValueUSD_IQD, 
            decimal currencyValueEUR, 
            decimal currencyValueEUR_IQD,
            CancellationToken ct,
            List<ScrapLedgerLine>? scrapLines = null)
        {
            // The entry lives only in memory until the last line. An exception anywhere below,
            // such as the scrap check, leaves nothing queued by this method.
            var journal = new JournalEntry(
                invoice.InvoiceNumber, 
                $"فاتورة مبيعات مركبة رقم {invoice.InvoiceNumber}", 
                "CompositeSale");

            // String equality here is exact and case-sensitive, so any other value, including
            // null, takes the IQD path.
            bool isUsdCurrency = invoice.InvoiceCurrency == "USD";

            // جلب إعدادات أسعار الصرف
            var config = await _unitOfWork.Repository<AppConfiguration>().Query().FirstOrDefaultAsync(ct);

            // تكوين سعر الصرف لتحويل القيم
            decimal iqdRate;

            // The rate comes from the dollars actually received when both figures are positive:
            // 200 USD valued at 300,000 IQD gives 1,500. Otherwise the configured rate is used, or
            // the fixed 1500 when no configuration row exists or its rate is not positive.
            if (currencyValueUSD > 0 && currencyValueUSD_IQD > 0)
            {
                iqdRate = currencyValueUSD_IQD / currencyValueUSD;
            }
            else
            {
                // استخدام سعر الصرف من الإعدادات في حال عدم تمرير أسعار عملات أجنبية
                iqdRate = (config?.UsdToIqdRate > 0) ? config.UsdToIqdRate : 1500m;
            }

            // القيم المنطقية الثابتة لصافي الفاتورة بالدينار
            decimal itemsValueInvoice = invoice.TotalGoldValue + invoice.TotalStones;
            decimal laborValueInvoice = invoice.TotalLabor;
            decimal vatInvoice = invoice.TotalVAT;
            decimal weight = invoice.SaleItems.Sum(x => x.Weight);

            // This dinar sum gates the discount line for both invoice currencies, even though USD
            // invoices post the converted figure.
            decimal appliedDiscountsAmount = invoice.DiscountAmount + allowance;

            // For USD invoices each dinar total is converted and rounded to two decimals on its
            // own, so the converted lines need not add up exactly to the converted grand total.
            // For IQD invoices these dollar figures stay zero and are never posted.
            decimal itemsValue = isUsdCurrency ? Math.Round(invoice.TotalGoldValue / iqdRate, 2) : 0m;
            decimal stonesValue = isUsdCurrency ? Math.Round(invoice.TotalStones / iqdRate, 2) : 0m;
            decimal laborValue = isUsdCurrency ? Math.Round(laborValueInvoice / iqdRate, 2) : 0m;
            decimal profitMargin = isUsdCurrency ? Math.Round(invoice.TotalProfitMargin / iqdRate, 2) : 0m;
            decimal vat = isUsdCurrency ? Math.Round(vatInvoice / iqdRate, 2) : 0m;

            decimal discountLine = isUsdCurrency 
                ? Math.Round(invoice.DiscountAmount / iqdRate, 2) 
                : 0m;

            decimal allowanceLine = isUsdCurrency 
                ? Math.Round(allowance / iqdRate, 2) 
                : 0m;

            // Discount and allowance are rounded separately before summing: 10,000 and 5,000 IQD
            // at 1,500 give 6.67 + 3.33 = 10.00.
            decimal appliedDiscountsAmountLine = discountLine + allowanceLine;

            Guid accCash = await GetAccountIdAsync("1100", ct);
            // The adjustment account takes the opposite side whenever a value changes currency or
            // arrives as weight. That keeps each currency and the weight column balanced within
            // the entry.
            Guid accCurrencyAdjustment = await GetAccountIdAsync("1402", ct);

            // حساب النقدية المستلمة
            decimal totalCashReceivedDebit = 0m;

            // Cash paid counts in the invoice currency: the dinar slot for IQD invoices and the
            // dollar slot for USD invoices. The 21 and 875m on this and every other money line
            // fill the karat and purity arguments that the scrap loop fills with real values.
            if (cashPaid > 0)
            {
                totalCashReceivedDebit += cashPaid;
                journal.AddLine(
                    accCash,
                    isUsdCurrency ? 0m : cashPaid,
                    0m,
                    isUsdCurrency ? cashPaid : 0m,
                    0m, 0m, 0m, 0m, 0m,
                    21, 875m,
                    isUsdCurrency ? "مقبوضات نقدية (دولار)" : "مقبوضات نقدية (دينار)");
            }

            // Euros stay in euros on cash and are matched by an equal euro credit on the
            // adjustment account. The branch below books their worth in the invoice currency on
            // the opposite side of that same account.
            if (currencyValueEUR > 0)
            {
                // الطرف المدين لليورو المستلم
                journal.AddLine(
                    accCash,
                    0m, 0m, 0m, 0m,
                    currencyValueEUR, 0m, 0m, 0m,
                    21, 875m,
                    "مقبوضات عملة أجنبية (EUR)");

                // الطرف الدائن لليورو في حساب تسوية العملات
                journal.AddLine(
                    accCurrencyAdjustment,
                    0m, 0m, 0m, 0m,
                    0m, currencyValueEUR, 0m, 0m,
                    21, 875m,
                    "تسوية عملات (EUR)");

                // The euro rate is the agreed dinar value divided by the euros when that value is
                // positive. Otherwise it is the configured euro rate, or the fixed 1600.
                if (isUsdCurrency)
                {
                    // تحويل اليورو المستلم إلى دولار
                    decimal eurToIqdRate = currencyValueEUR_IQD > 0 
                        ? currencyValueEUR_IQD / currencyValueEUR 
                        : (config?.EurToIqdRate > 0 ? config.EurToIqdRate : 1600m);

                    // Euros are converted through dinars: 100 EUR at 1,600 IQD with a dollar rate
                    // of 1,500 gives 100 × 1,600 / 1,500 = 106.67 USD. That amount counts as
                    // payment and is debited in dollars to the adjustment account.
                    decimal convertedUSD = Math.Round(currencyValueEUR * eurToIqdRate / iqdRate, 2);
                    totalCashReceivedDebit += convertedUSD;

                    // إثبات تسوية الفرق وتقييم اليورو إلى دولار
                    journal.AddLine(
                        accCurrencyAdjustment,
                        0m, 0m, convertedUSD, 0m,
                        0m, 0m, 0m, 0m,
                        21, 875m,
                        "تسوية يورو مقابل دولار");
                }
                else
                {
                    // تحويل اليورو إلى دينار مباشرة بسعر الصرف الفعلي
                    decimal eurValueIQD = currencyValueEUR_IQD > 0
                        ? currencyValueEUR_IQD
                        : Math.Round(currencyValueEUR * (config?.EurToIqdRate > 0 ? config.EurToIqdRate : 1600m), 2);
                    // The agreed dinar value is used as it stands, or failing that the euros times
                    // the configured or fixed euro rate, rounded to two decimals.
                    totalCashReceivedDebit += eurValueIQD;

                    // إثبات تسوية الفرق وتقييم اليورو إلى دينار
                    journal.AddLine(
                        accCurrencyAdjustment,
                        eurValueIQD, 0m, 0m, 0m,
                        0m, 0m, 0m, 0m,
                        21, 875m,
                        "تسوية يورو مقابل دينار");
                }
            }

            // Dollar notes are debited to cash in the dollar slot whatever the invoice currency.
            if (currencyValueUSD > 0)
            {
                // الطرف المدين للدولار المستلم
                journal.AddLine(
                    accCash,
                    0m, 0m, currencyValueUSD, 0m,
                    0m, 0m, 0m, 0m,
                    21, 875m,
                    "مقبوضات عملة أجنبية (دولار)");

                // On a USD invoice the notes already match the entry currency, so they count
                // directly and need no adjustment lines.
                if (isUsdCurrency)
                {
                    totalCashReceivedDebit += currencyValueUSD;
                }
                else
                {
                    // تحويل الدولار إلى دينار
                    decimal usdValueIQD = currencyValueUSD_IQD > 0
                        ? currencyValueUSD_IQD
                        : Math.Round(currencyValueUSD * iqdRate, 2);
                    // On an IQD invoice the dollars are valued by their agreed dinar value. When
                    // that value is not positive, iqdRate is used, which in that case came from
                    // configuration or the fixed 1500.
                    totalCashReceivedDebit += usdValueIQD;

                    // إثبات تسوية الفرق وتقييم الدولار إلى دينار
                    journal.AddLine(
                        accCurrencyAdjustment,
                        0m, 0m, 0m, currencyValueUSD,
                        0m, 0m, 0m, 0m,
                        21, 875m,
                        "تسوية عملات (دولار)");

                    // The adjustment account is credited with the dollars and debited with their
                    // dinar value. This mirrors the dollar cash debit above and the dinar credits
                    // posted further down.
                    journal.AddLine(
                        accCurrencyAdjustment,
                        usdValueIQD, 0m, 0m, 0m,
                        0m, 0m, 0m, 0m,
                        21, 875m,
                        "تسوية عملات مقابل دينار");
                }
            }

            // معالجة الخصومات المسموح بها (المدين)
            if (appliedDiscountsAmount > 0)
            {
                Guid accDiscount = await GetAccountIdAsync("5400", ct);
                // The discount is posted as a dinar debit, or as the separately rounded dollar sum
                // on USD invoices.
                journal.AddLine(
                    accDiscount,
                    isUsdCurrency ? 0m : appliedDiscountsAmount,
                    0m,
                    isUsdCurrency ? appliedDiscountsAmountLine : 0m,
                    0m, 0m, 0m, 0m, 0m,
                    21, 875m,
                    "خصومات مسموح بها (خصم + سماح)");
            }

            // معالجة الدفع بكسر الذهب (ذهب قديم مستلم من الزبون)
            if (totalScrapWeight > 0)
            {
                // Scrap is valued only in dinars, so it is refused on USD invoices. Lines already
                // added above are dropped along with the unsaved entry.
                if (isUsdCurrency)
                {
                    throw new InvalidOperationException("لا يمكن دفع كسر ذهب (ذهب كسر) على فاتورة بالدولار. يجب تحويل الفاتورة للدينار أو إلغاء دفعة الكسر.");
                }

                // The scrap's dinar value counts as payment, lowering what remains owed.
                totalCashReceivedDebit += scrapValueIQD;

                // بناء المجموعات المتاحة للكسر
                var scrapLinesToProcess = scrapLines == null || scrapLines.Count <= 0
                    ? new List<ScrapLedgerLine> 
                    { 
                        new ScrapLedgerLine(scrapKarat, scrapPurity, totalScrapWeight) 
                    }
                    : scrapLines.Where(l => l.Weight > 0)
                                .GroupBy(l => new { l.Karat, l.Purity, l.TargetAccountId })
                                .Select(g => new ScrapLedgerLine(g.Key.Karat, g.Key.Purity, g.Sum(l => l.Weight), g.Key.TargetAccountId))
                                .ToList();

                // إثبات وزن الكسر المستلم في حسابات الكسر
                Guid accDefaultScrapGold = await GetOrCreateScrapGoldAccountIdAsync(ct);
                // With no breakdown given, a single group is built from scrapKarat, scrapPurity
                // and totalScrapWeight. Otherwise positive-weight lines are merged by karat,
                // purity and target account, so 3 g and 2 g sharing all three become one 5 g line.
                // In that second case totalScrapWeight only gates this block. If every supplied
                // line weighs zero, no weight lines are posted, yet the value line below still is.
                foreach (var line in scrapLinesToProcess)
                {
                    // A group without its own target account uses the default scrap gold account.
                    // Each weight debit there is matched by an equal weight credit on the
                    // adjustment account.
                    Guid effectiveScrapGoldAccount = line.TargetAccountId ?? accDefaultScrapGold;
                    journal.AddLine(
                        effectiveScrapGoldAccount,
                        0m, 0m, 0m, 0m,
                        0m, 0m, line.Weight, 0m,
                        line.Karat, line.Purity,
                        $"{SaleScrapLineText} - عيار {line.Karat}");

                    // الجانب الدائن لجهة حساب تسوية الوزن لكل كسر
                    journal.AddLine(
                        accCurrencyAdjustment,
                        0m, 0m, 0m, 0m,
                        0m, 0m, 0m, line.Weight,
                        line.Karat, line.Purity,
                        $"تسوية وزن كسر مستلم - عيار {line.Karat}");
                }

                // إثبات قيمة الكسر المستلم في جهة حساب تسوية العملات
                journal.AddLine(
                    accCurrencyAdjustment,
                    scrapValueIQD, 
                    0m, 
                    0m, 
                    0m,
                    0m, 
                    0m, 
                    0m, 
                    0m,
                    21, 
                    875m,
                    "تسوية قيمة الكسر المستلم");
            }

            // صافي المستحق على العميل
            decimal customerAmountDue = isUsdCurrency ? Math.Round((invoice.GrandTotal - allowance) / iqdRate, 2) : (invoice.GrandTotal - allowance);
            // The amount due is the grand total less the allowance, converted and rounded for USD
            // invoices. Both sides of this subtraction are in the invoice currency. For example,
            // 1,000,000 IQD due against 1,050,000 received gives a surplus of 50,000; a difference
            // of exactly zero posts neither line below.
            decimal surplus = totalCashReceivedDebit - customerAmountDue;

            // معالجة تسوية العميل وتوزيع المدين والدائن
            if (surplus > 0)
            {
                // A surplus goes to code 1200 when a customer is linked and to code 2100
                // otherwise.
                string customerCode = invoice.CustomerId != null ? "1200" : "2100";
                Guid accCustomerFinal = await GetAccountIdAsync(customerCode, ct);

                journal.AddLine(
                    accCustomerFinal,
                    0m, 
                    isUsdCurrency ? 0m : surplus, 
                    0m,
                    isUsdCurrency ? surplus : 0m, 
                    0m, 
                    0m, 
                    0m, 
                    0m,
                    21, 
                    875m,
                    $"دفعة زائدة من العميل (رصيد له): {invoice.CustomerName}",
                    invoice.CustomerId);
            }
            else if (surplus < 0)
            {
                // A shortfall is always debited to code 1200, whether or not a customer is linked.
                // The line carries the customer id, which may be null.
                decimal shortfall = -surplus;
                Guid accReceivable = await GetAccountIdAsync("1200", ct);

                journal.AddLine(
                    accReceivable,
                    isUsdCurrency ? 0m : shortfall, 
                    0m, 
                    isUsdCurrency ? shortfall : 0m,
                    0m, 
                    0m, 
                    0m, 
                    0m, 
                    0m,
                    21, 
                    875m,
                    $"ذمم مدينة: {invoice.CustomerName} ({(isUsdCurrency ? "USD" : "IQD")})",
                    invoice.CustomerId);
            }

            // تسجيل قيمة الذهب المباع
            if (invoice.TotalGoldValue > 0)
            {
                // The gold value is credited to the adjustment account rather than to a revenue
                // code, offsetting the dinar and dollar debits booked there for foreign notes and
                // scrap.
                journal.AddLine(
                    accCurrencyAdjustment,
                    0m,
                    isUsdCurrency ? 0m : invoice.TotalGoldValue,
                    0m,
                    isUsdCurrency ? itemsValue : 0m,
                    0m,
                    0m,
                    0m,
                    0m,
                    21,
                    875m,
                    "قيمة الذهب المباع (مركز الذهب)");
            }

            // تسجيل إيرادات الأحجار
            if (invoice.TotalStones > 0)
            {
                // Stones are credited in the invoice currency, using the separately rounded dollar
                // figure on USD invoices.
                Guid accStonesRevenue = await GetAccountIdAsync("4200", ct);
                journal.AddLine(
                    accStonesRevenue,
                    0m,
                    isUsdCurrency ? 0m : invoice.TotalStones,
                    0m,
                    isUsdCurrency ? stonesValue : 0m,
                    0m,
                    0m,
                    0m,
                    0m,
                    21,
                    875m,
                    "إيراد أحجار");
            }

            // تسجيل إيرادات الأجور
            if (laborValueInvoice > 0)
            {
                // Labor is credited to code 4200, the same code that the stones line above uses.
                Guid accLaborRevenue = await GetAccountIdAsync("4200", ct);
                journal.AddLine(
                    accLaborRevenue,
                    0m,
                    isUsdCurrency ? 0m : laborValueInvoice,
                    0m,
                    isUsdCurrency ? laborValue : 0m,
                    0m,
                    0m,
                    0m,
                    0m,
                    21,
                    875m,
                    "إيراد أجور");
            }

            // تسجيل إيرادات هامش الربح
            decimal profitMarginInvoice = invoice.TotalProfitMargin;
            // The profit margin is read as its own invoice total and credited apart from the gold
            // value.
            if (profitMarginInvoice > 0)
            {
                Guid accProfitMarginRevenue = await GetAccountIdAsync("4100", ct);
                journal.AddLine(
                    accProfitMarginRevenue,
                    0m,
                    isUsdCurrency ? 0m : profitMarginInvoice,
                    0m,
                    isUsdCurrency ? profitMargin : 0m,
                    0m,
                    0m,
                    0m,
                    0m,
                    21,
                    875m,
                    "إيراد هامش الربح");
            }

            // تسجيل ضريبة القيمة المضافة
            if (vatInvoice > 0)
            {
                // VAT is credited to code 2200 in the invoice currency.
                Guid accVAT = await GetAccountIdAsync("2200", ct);
                journal.AddLine(
                    accVAT,
                    0m,
                    isUsdCurrency ? 0m : vatInvoice,
                    0m,
                    isUsdCurrency ? vat : 0m,
                    0m,
                    0m,
                    0m,
                    0m,
                    21,
                    875m,
                    "ضريبة القيمة المضافة");
            }

            // تسجيل وزن الذهب لجهة الخروج من مركز الذهب (Gold Weight Movement)
            if (weight > 0)
            {
                // Sold weight uses each item's own weight, karat and purity rather than the fixed
                // pair used on the money lines. The gate is the summed item weight, so items with
                // zero weight alone skip this step.
                await AddSoldGoldLinesAsync(
                    journal, 
                    invoice.SaleItems.Select(x => (x.Weight, x.Karat, x.Purity)), 
                    "", 
                    ct);
            }

            // موازنة القيد بحساب فروقات التقريب
            Guid accRounding = await GetAccountIdAsync("5900", ct);
            // This runs before validation so that cent gaps left by the separate two-decimal
            // conversions land on the rounding account. One such case is a USD invoice whose
            // rounded credits differ by 0.01 from the rounded amount due.
            journal.AutoBalanceWithRoundingAccount(accRounding);

            journal.ValidateBalance();
            // The entry is only added to the repository here; this method itself calls no save.
            await _unitOfWork.Repository<JournalEntry>().AddAsync(journal);
        }
    }
}
