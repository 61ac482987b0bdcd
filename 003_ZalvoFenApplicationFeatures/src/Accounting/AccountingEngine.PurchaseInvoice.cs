/*
 * Turns a supplier purchase invoice into one journal entry that tracks money in IQD and USD and
 * gold by weight, karat and purity. Gold paid to the supplier is taken out of the scrap vault.
 * PostPurchaseInvoiceAsync first runs its checks before any line is built: a valid paid-gold karat
 * and purity, enough scrap gold of that exact pair, and enough IQD and USD in cash drawer account
 * 1100 for everything paid in cash now. It then books incoming gold to inventory against the
 * supplier and posts labor through AddPurchaseLaborLines. It also posts non-shop expenses and
 * settles what was paid. A GoldAccount deal keeps the supplier balance in gold and money side by
 * side; any other deal converts cash paid into invoice weight through purchased-gold account 1402.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Application.Features.Accounting;

public partial class AccountingEngine : IAccountingEngine
{
    /// <summary>
    /// paidIQD, paidUSD and paidGold are what is handed to the supplier now, separate from labor
    /// and expense payments carried on the invoice. paidGoldKarat and paidGoldPurity are only
    /// checked when paidGold is positive. Every check that throws InvalidOperationException runs
    /// before the entry gets its first line.
    /// </summary>
    public async Task PostPurchaseInvoiceAsync(PurchaseInvoice purchaseInvoice, decimal paidIQD, decimal paidUSD, decimal paidGold, int paidGoldKarat, decimal paidGoldPurity, CancellationToken ct)
    {
        // 0. التأكد من تغطية ذهب الكسر وسحب الكمية المدفوعة
        Guid? scrapGoldAccountId = null;
        // A negative weight is refused; zero means no gold is paid, which skips the vault check
        // and every gold payment line below.
        if (paidGold < 0)
            throw new InvalidOperationException("وزن الذهب المدفوع لا يمكن أن يكون سالباً.");

        if (paidGold > 0)
        {
            // The supplied purity must equal the karat's standard purity once both are rounded to
            // three decimals. A small rounding difference from the caller passes, while a purity
            // of another karat, or a karat TryGetPurity does not recognise, is rejected.
            if (!ZalvoFen.Domain.Common.GoldHelper.TryGetPurity(paidGoldKarat, out decimal expectedPurity) || decimal.Round(paidGoldPurity, 3) != decimal.Round(expectedPurity, 3))
            {
                throw new InvalidOperationException("عيار أو نقاوة الذهب المدفوع غير صالح.");
            }
            // From here on the rounded standard purity replaces the caller's value, so the vault
            // query, the journal lines and the vault withdrawal all use one exact purity.
            paidGoldPurity = decimal.Round(expectedPurity, 3);

            // Scrap stock for a karat and purity pair is the sum of signed vault movements, with
            // withdrawals stored as negative weights like the one added at the end of this method.
            var netScrapBalanceInKarat = await _unitOfWork.Repository<ScrapVaultTransaction>().Query()
                .Where(x => x.Karat == paidGoldKarat && x.Purity == paidGoldPurity)
                .SumAsync(x => x.Weight, ct);
                
            // The net balance can be negative, which is why the message clamps it at zero; paying
            // 12 g against 8.5 g available reports a 3.5 g shortage.
            if (paidGold > netScrapBalanceInKarat)
            {
                throw new InvalidOperationException(
                    $"رصيد ذهب الكسر غير كافٍ لعيار {paidGoldKarat}. " +
                    $"المطلوب: {paidGold:N3} غرام، " +
                    $"المتوفر: {Math.Max(0, netScrapBalanceInKarat):N3} غرام، " +
                    $"النقص: {(paidGold - Math.Max(0, netScrapBalanceInKarat)):N3} غرام.");
            }

            // The scrap gold account is resolved only when gold is paid, and later lines read
            // scrapGoldAccountId.Value only under the same paidGold > 0 condition.
            scrapGoldAccountId = await GetOrCreateScrapGoldAccountIdAsync(ct);
        }

        // Only the first configuration row is read; its dollar rate is used solely to convert cash
        // into invoice weight in the cash-deal branch.
        var appConfig = await _unitOfWork.Repository<AppConfiguration>().Query().FirstOrDefaultAsync(ct);
        decimal usdRate = appConfig?.UsdToIqdRate ?? 1500m;
        // A missing configuration row or a zero or negative rate falls back to 1500, which also
        // keeps the later division by usdRate away from zero.
        if (usdRate <= 0) usdRate = 1500m;

        var journalEntry = new JournalEntry(
            referenceNumber: purchaseInvoice.InvoiceNumber,
            description: $"فاتورة مشتريات رقم {purchaseInvoice.InvoiceNumber}",
            source: "Purchases"
        );
        // The entry carries the invoice number as its reference and the invoice date as its entry
        // date, not the posting time.
        journalEntry.SetEntryDate(purchaseInvoice.InvoiceDate);

        // حساب المصاريف النقدية إن وجدت
        decimal totalExpensesIQD = 0;
        decimal totalExpensesUSD = 0;
        // These totals feed only the cash drawer check, so they count cash expenses of every kind,
        // shop expenses included.
        if (purchaseInvoice.Expenses != null && purchaseInvoice.Expenses.Count > 0)
        {
            // Only expenses with a positive amount and a payment method of exactly Cash are
            // summed; an empty currency counts as IQD.
            totalExpensesIQD = purchaseInvoice.Expenses
                .Where(e => e.Amount > 0 && e.PaymentMethod == "Cash" && (e.Currency == "IQD" || string.IsNullOrEmpty(e.Currency)))
                .Sum(e => e.Amount);
            totalExpensesUSD = purchaseInvoice.Expenses
                .Where(e => e.Amount > 0 && e.PaymentMethod == "Cash" && e.Currency == "USD")
                .Sum(e => e.Amount);

            // The invoice-level shop expense amounts are added on top of the itemized cash
            // expenses, inside this block.
            totalExpensesIQD += purchaseInvoice.ShopExpensesIQD;
            totalExpensesUSD += purchaseInvoice.ShopExpensesUSD;
        }

        // Everything leaving the drawer now, per currency: supplier payment, labor paid now and
        // cash expenses. For example, 500,000 IQD paid plus 40,000 labor plus 25,000 expenses
        // needs 565,000 IQD in account 1100.
        decimal totalCashPaidNowIQD = paidIQD + purchaseInvoice.EffectiveLaborPaidIQD + totalExpensesIQD;
        decimal totalCashPaidNowUSD = paidUSD + purchaseInvoice.EffectiveLaborPaidUSD + totalExpensesUSD;

        // التحقق من توفر الرصيد في الصندوق النقدي (1100) في حال دفع نقدي فوري
        if (totalCashPaidNowIQD > 0 || totalCashPaidNowUSD > 0)
        {
            Guid cashDrawerAccId = await GetAccountIdAsync("1100", ct);
            // Grouping by a constant folds all drawer lines into one row, so both currency
            // balances come from a single query.
            var cashBalances = await _unitOfWork.Repository<JournalEntryLine>().Query()
                .Where(l => l.AccountId == cashDrawerAccId)
                .GroupBy(l => 1)
                .Select(g => new
                {
                    IQD = g.Sum(l => l.DebitIQD - l.CreditIQD),
                    USD = g.Sum(l => l.DebitUSD - l.CreditUSD)
                })
                .FirstOrDefaultAsync(ct);

            // An account with no lines yields no row, which is read here as a zero balance in both
            // currencies.
            decimal cashBalanceIQD = cashBalances?.IQD ?? 0m;
            decimal cashBalanceUSD = cashBalances?.USD ?? 0m;

            // Each currency is checked on its own, so a dollar surplus cannot cover a dinar
            // shortfall.
            if (totalCashPaidNowIQD > 0 && totalCashPaidNowIQD > cashBalanceIQD)
                throw new InvalidOperationException($"رصيد الصندوق (1100) بالدينار غير كافٍ لتسديد المدفوعات الفورية (دفعة المورد + المدفوع من الأجور والمصاريف). المطلوب: {totalCashPaidNowIQD:N0} د.ع، المتوفر: {cashBalanceIQD:N0} د.ع.");

            if (totalCashPaidNowUSD > 0 && totalCashPaidNowUSD > cashBalanceUSD)
                throw new InvalidOperationException($"رصيد الصندوق (1100) بالدولار غير كافٍ لتسديد المدفوعات الفورية (دفعة المورد + المدفوع من الأجور والمصاريف). المطلوب: {totalCashPaidNowUSD:N2} $، المتوفر: {cashBalanceUSD:N2} $.");
        }

        // تجميع الذهب الوارد حسب العيار
        var goldByKarat = (from x in purchaseInvoice.Items
                           group x by new { x.Karat, x.Purity } into g
                           select new { Karat = g.Key.Karat, Purity = g.Key.Purity, Weight = g.Sum(x => x.Weight), Amount = g.Sum(x => x.Amount) }).ToList();

        // استرداد معرفات الحسابات (مخزن الذهب 1300، الموردين 2100، الذهب المشترى 1402، الصندوق 1100)
        var goldInventoryAccId = await GetAccountIdAsync("1300", ct);
        // Incoming items were just grouped by karat and purity, so each distinct pair produces one
        // inventory line and one supplier line with summed weight and amount.
        var suppliersAccId = await GetAccountIdAsync("2100", ct);
        var purchasedGoldAccId = await GetAccountIdAsync("1402", ct);
        var cashDrawerMainAccId = await GetAccountIdAsync("1100", ct);

        // Only the exact string GoldAccount takes this branch; any other DealType, null included,
        // is handled as a cash deal. Here the supplier is owed the delivered weight in gold, and
        // cash paid reduces a separate money balance without being turned into weight.
        if (purchaseInvoice.DealType == "GoldAccount")
        {
            // ---- صفقة بالذهب المفتوح بدون تسعير (على الحساب) ----
            
            foreach (var g in goldByKarat)
            {
                // د/ مخزن الذهب بوزن الذهب الوارد
                journalEntry.AddLine(
                    accountId: goldInventoryAccId,
                    debitIQD: 0, creditIQD: 0, debitUSD: 0, creditUSD: 0, debitEUR: 0, creditEUR: 0, creditGold: 0,
                    description: $"مشتريات ذهب عيار {g.Karat} (على الحساب)",
                    debitGold: g.Weight,
                    karat: g.Karat,
                    purity: g.Purity
                );
                // د/ المورد (فصل الوزن الخام والقيمة المالية)
                journalEntry.AddLine(
                    accountId: suppliersAccId,
                    debitIQD: 0, creditIQD: 0, debitUSD: 0, creditUSD: 0, debitEUR: 0, creditEUR: 0, debitGold: 0,
                    description: $"فاتورة مشتريات (على الحساب): {purchaseInvoice.SupplierName}",
                    creditGold: g.Weight,
                    karat: g.Karat,
                    purity: g.Purity,
                    entityId: purchaseInvoice.SupplierId
                );
            }

            // Labor lines are added after the gold lines, with the inventory, supplier and cash
            // drawer accounts passed in; what they contain is decided inside
            // AddPurchaseLaborLines.
            AddPurchaseLaborLines(journalEntry, purchaseInvoice, goldInventoryAccId, suppliersAccId, cashDrawerMainAccId);

            // تقييد المصاريف النقدية (نقل، وصولات، فواتير معادن، إلخ)
            if (purchaseInvoice.Expenses != null && purchaseInvoice.Expenses.Count > 0)
            {
                // Shop expenses get no lines here, though their cash amounts still counted in the
                // drawer check.
                foreach (var expense in purchaseInvoice.Expenses.Where(e => e.Amount > 0 && !e.IsShopExpense))
                {
                    // An expense whose currency is neither IQD, USD nor empty gets zero in both
                    // columns, so its lines carry no amount.
                    decimal eIQD = (expense.Currency == "IQD" || string.IsNullOrEmpty(expense.Currency)) ? expense.Amount : 0;
                    decimal eUSD = (expense.Currency == "USD") ? expense.Amount : 0;

                    // Expenses are added to gold inventory as money only, with the fixed karat 21
                    // and purity 875 pair that every money-only line in this method carries.
                    journalEntry.AddLine(
                        accountId: goldInventoryAccId,
                        creditIQD: 0, creditUSD: 0, debitEUR: 0, creditEUR: 0, debitGold: 0, creditGold: 0,
                        description: $"مصاريف مشتريات ({expense.ExpenseType}): {expense.Description}",
                        debitIQD: eIQD,
                        debitUSD: eUSD,
                        karat: 21, purity: 875m
                    );

                    // The offset follows the payment method: a cash expense leaves the drawer, and
                    // any other method adds to what the supplier is owed. Either way each expense
                    // nets to zero per currency.
                    if (expense.PaymentMethod == "Cash")
                    {
                        // تقييد صرف المصاريف الفورية نقداً من الصندوق
                        journalEntry.AddLine(
                            accountId: cashDrawerMainAccId,
                            debitIQD: 0, debitUSD: 0, debitEUR: 0, creditEUR: 0, debitGold: 0, creditGold: 0,
                            description: $"سداد مصاريف مشتريات ({expense.ExpenseType}) نقداً",
                            creditIQD: eIQD,
                            creditUSD: eUSD,
                            karat: 21, purity: 875m
                        );
                    }
                    else
                    {
                        // زيادة ذمة المورد بالدين المقيد بالمصاريف المنقولة بالذمة
                        journalEntry.AddLine(
                            accountId: suppliersAccId,
                            debitIQD: 0, debitUSD: 0, debitEUR: 0, creditEUR: 0, debitGold: 0, creditGold: 0,
                            description: $"مصاريف مشتريات ({expense.ExpenseType}) - {purchaseInvoice.SupplierName}",
                            creditIQD: eIQD,
                            creditUSD: eUSD,
                            karat: 21, purity: 875m,
                            entityId: purchaseInvoice.SupplierId
                        );
                    }
                }
            }

            // ---- تقييد التسديد الفوري للدفعة النقدية للمورد ----
            if (paidIQD > 0 || paidUSD > 0)
            {
                // The drawer is credited and the supplier debited by the same IQD and USD amounts,
                // reducing the money owed without touching the supplier's gold balance.
                journalEntry.AddLine(
                    accountId: cashDrawerMainAccId,
                    debitIQD: 0, debitUSD: 0, debitEUR: 0, creditEUR: 0, debitGold: 0, creditGold: 0,
                    description: $"تسديد دفعة نقدية للمورد (نقداً)",
                    creditIQD: paidIQD,
                    creditUSD: paidUSD,
                    karat: 21, purity: 875m
                );
                // Gold paid is settled after this in weight: the scrap account is credited and the
                // supplier's gold debited at the normalized karat and purity.
                journalEntry.AddLine(
                    accountId: suppliersAccId,
                    creditIQD: 0, creditUSD: 0, debitEUR: 0, creditEUR: 0, debitGold: 0, creditGold: 0,
                    description: $"تسديد دفعة نقدية: {purchaseInvoice.SupplierName}",
                    debitIQD: paidIQD,
                    debitUSD: paidUSD,
                    karat: 21, purity: 875m,
                    entityId: purchaseInvoice.SupplierId
                );
            }

            // ---- تقييد تسديد العينية (الجزء المدفوع ذهباً إن وجد) ----
            if (paidGold > 0)
            {
                // إخراج الذهب المدفوع من حساب ذهب الكسر
                journalEntry.AddLine(
                    accountId: scrapGoldAccountId.Value,
                    debitIQD: 0, creditIQD: 0, debitUSD: 0, creditUSD: 0, debitEUR: 0, creditEUR: 0, debitGold: 0,
                    description: $"تسديد ذهب للمورد (عيار {paidGoldKarat})",
                    creditGold: paidGold,
                    karat: paidGoldKarat,
                    purity: paidGoldPurity
                );

                // خفض ذمة المورد الذهبية بالجزء المدفوع
                journalEntry.AddLine(
                    accountId: suppliersAccId,
                    debitIQD: 0, creditIQD: 0, debitUSD: 0, creditUSD: 0, debitEUR: 0, creditEUR: 0, creditGold: 0,
                    description: $"تنزيل ذهب مشتريات للمورد: {purchaseInvoice.SupplierName} (عيار {paidGoldKarat})",
                    debitGold: paidGold,
                    karat: paidGoldKarat,
                    purity: paidGoldPurity,
                    entityId: purchaseInvoice.SupplierId
                );
            }
        }
        else
        {
            // ---- صفقة نقداً (قيود العينية المفصلة لضمان توازن العملات المزدوجة) ----

            // حساب القيمة الإجمالية للفاتورة لتخصيص المدفوعات السائلة بالتناسب
            decimal totalInvoiceAmountIQD = 0;
            // Money totals are summed only in the invoice currency. With any other InvoiceCurrency
            // both stay zero, and no cash is converted to weight later.
            decimal totalInvoiceAmountUSD = 0;
            decimal totalInvoiceGoldWeight = 0;

            foreach (var g in goldByKarat)
            {
                // A group's amount lands in exactly one currency column, chosen by the invoice
                // currency, not by the item.
                decimal gIQD = purchaseInvoice.InvoiceCurrency == "IQD" ? g.Amount : 0;
                decimal gUSD = purchaseInvoice.InvoiceCurrency == "USD" ? g.Amount : 0;
                totalInvoiceAmountIQD += gIQD;
                totalInvoiceAmountUSD += gUSD;
                totalInvoiceGoldWeight += g.Weight;

                // تقييد الذهب الوارد بوزنه في المخزن
                journalEntry.AddLine(
                    accountId: goldInventoryAccId,
                    debitIQD: 0, creditIQD: 0, debitUSD: 0, creditUSD: 0, debitEUR: 0, creditEUR: 0, creditGold: 0,
                    description: $"مشتريات ذهب عيار {g.Karat}",
                    debitGold: g.Weight,
                    karat: g.Karat,
                    purity: g.Purity
                );

                // زيادة ذمة المورد الذهبية بوزن بضاعته
                journalEntry.AddLine(
                    accountId: suppliersAccId,
                    debitIQD: 0, creditIQD: 0, debitUSD: 0, creditUSD: 0, debitEUR: 0, creditEUR: 0, debitGold: 0,
                    description: $"فاتورة مشتريات من: {purchaseInvoice.SupplierName}",
                    creditGold: g.Weight,
                    karat: g.Karat,
                    purity: g.Purity,
                    entityId: purchaseInvoice.SupplierId
                );
            }

            // Labor follows the same order and accounts as in the gold-account branch.
            AddPurchaseLaborLines(journalEntry, purchaseInvoice, goldInventoryAccId, suppliersAccId, cashDrawerMainAccId);

            // تقييد المصاريف النقدية (نقل، وصولات، فواتير معادن، إلخ)
            if (purchaseInvoice.Expenses != null && purchaseInvoice.Expenses.Count > 0)
            {
                // Expenses are booked exactly as in the gold-account branch: non-shop only, offset
                // by the drawer or the supplier.
                foreach (var expense in purchaseInvoice.Expenses.Where(e => e.Amount > 0 && !e.IsShopExpense))
                {
                    decimal eIQD = (expense.Currency == "IQD" || string.IsNullOrEmpty(expense.Currency)) ? expense.Amount : 0;
                    decimal eUSD = (expense.Currency == "USD") ? expense.Amount : 0;

                    journalEntry.AddLine(
                        accountId: goldInventoryAccId,
                        creditIQD: 0, creditUSD: 0, debitEUR: 0, creditEUR: 0, debitGold: 0, creditGold: 0,
                        description: $"مصاريف مشتريات ({expense.ExpenseType}): {expense.Description}",
                        debitIQD: eIQD,
                        debitUSD: eUSD,
                        karat: 21, purity: 875m
                    );

                    if (expense.PaymentMethod == "Cash")
                    {
                        // تقييد صرف المصاريف الفورية نقداً من الصندوق
                        journalEntry.AddLine(
                            accountId: cashDrawerMainAccId,
                            debitIQD: 0, debitUSD: 0, debitEUR: 0, creditEUR: 0, debitGold: 0, creditGold: 0,
                            description: $"سداد مصاريف مشتريات ({expense.ExpenseType}) نقداً",
                            creditIQD: eIQD,
                            creditUSD: eUSD,
                            karat: 21, purity: 875m
                        );
                    }
                    else
                    {
                        // زيادة ذمة المورد بالدين المقيد بالمصاريف المنقولة بالذمة
                        journalEntry.AddLine(
                            accountId: suppliersAccId,
                            debitIQD: 0, debitUSD: 0, debitEUR: 0, creditEUR: 0, debitGold: 0, creditGold: 0,
                            description: $"مصاريف مشتريات ({expense.ExpenseType}) - {purchaseInvoice.SupplierName}",
                            creditIQD: eIQD,
                            creditUSD: eUSD,
                            karat: 21, purity: 875m,
                            entityId: purchaseInvoice.SupplierId
                        );
                    }
                }
            }

            // ---- تقييد التسديد الفوري للدفعة النقدية للمورد ----
            if (paidIQD > 0 || paidUSD > 0 || paidGold > 0)
            {
                // As in the gold deal, delivered gold is first owed to the supplier in weight.
                // Cash paid is then converted into weight and used to reduce that gold debt.
                if (paidIQD > 0 || paidUSD > 0)
                {
                    // خروج الدفعة النقدية من الصندوق
                    journalEntry.AddLine(
                        accountId: cashDrawerMainAccId,
                        debitIQD: 0, debitUSD: 0, debitEUR: 0, creditEUR: 0, debitGold: 0, creditGold: 0,
                        description: "تسديد دفعة مشتريات الذهب (نقداً)",
                        creditIQD: paidIQD,
                        creditUSD: paidUSD,
                        karat: 21, purity: 875m
                    );

                    decimal cashIQD = paidIQD;
                    decimal cashUSD = paidUSD;
                    // The drawer credit above always carries the full payment; the lines below
                    // split the matching debits between weight settlement and excess.
                    if (cashIQD > 0 || cashUSD > 0)
                    {
                        // تحويل الدفعة النقدية إلى ما يعادلها من وزن الفاتورة
                        decimal cashGoldWeight = 0;
                        // Cash is valued in the invoice currency and scaled by the invoice's price
                        // per gram. Example: 100 g invoiced at 10,000,000 IQD, paid 2,000,000 IQD
                        // plus 1,000 USD at 1500. That gives 3,500,000 / 10,000,000 × 100 = 35 g.
                        // A USD invoice divides dinars by the rate instead.
                        if (purchaseInvoice.InvoiceCurrency == "IQD" && totalInvoiceAmountIQD > 0)
                            cashGoldWeight = (cashIQD + cashUSD * usdRate) / totalInvoiceAmountIQD * totalInvoiceGoldWeight;
                        else if (purchaseInvoice.InvoiceCurrency == "USD" && totalInvoiceAmountUSD > 0)
                            cashGoldWeight = (cashUSD + cashIQD / usdRate) / totalInvoiceAmountUSD * totalInvoiceGoldWeight;

                        // الحد الأقصى للوزن القابل للتسديد نقداً بعد خصم الذهب المدفوع (بمكافئ عيار 24)
                        decimal total24k = goldByKarat.Sum(g => GoldHelper.To24kEquivalent(g.Weight, g.Purity > 0 ? g.Purity : 875m));
                        // Gold paid from the scrap vault already covers part of the debt, so it is
                        // compared in 24-karat terms against the invoice, with 875 used wherever a
                        // purity is zero.
                        decimal remaining24k = Math.Max(0, total24k - GoldHelper.To24kEquivalent(paidGold, paidGoldPurity > 0 ? paidGoldPurity : 875m));
                        // The uncovered 24k share is scaled back to the invoice's own weight. If
                        // all items share one purity and paid gold covers 70% of the 24k total, at
                        // most 30 of 100 g may be settled with cash.
                        decimal maxCashGoldWeight = total24k > 0 ? remaining24k * totalInvoiceGoldWeight / total24k : 0;

                        decimal excessIQD = 0;
                        decimal excessUSD = 0;
                        // When cash would buy more weight than remains, both currencies are scaled
                        // down by the same ratio. Example: 35 g against a 30 g cap gives ratio
                        // 0.857142…. That allows 1,714,285.71 IQD and 857.14 USD and leaves
                        // 285,714.29 IQD and 142.86 USD as excess.
                        if (cashGoldWeight > maxCashGoldWeight)
                        {
                            decimal ratio = cashGoldWeight > 0 ? maxCashGoldWeight / cashGoldWeight : 0;
                            decimal allowedIQD = decimal.Round(cashIQD * ratio, 2);
                            decimal allowedUSD = decimal.Round(cashUSD * ratio, 2);
                            // Excess is taken as the remainder after rounding, so allowed plus
                            // excess equals the amount paid in each currency.
                            excessIQD = cashIQD - allowedIQD;
                            excessUSD = cashUSD - allowedUSD;
                            cashIQD = allowedIQD;
                            cashUSD = allowedUSD;
                            // The weight is set to the cap itself, not recomputed from the rounded
                            // money amounts.
                            cashGoldWeight = maxCashGoldWeight;
                        }

                        // الزيادة النقدية عن وزن الفاتورة تبقى رصيداً للمحل عند المورد
                        if (excessIQD > 0 || excessUSD > 0)
                        {
                            // Excess cash stays as a money debit on the supplier, a balance in the
                            // shop's favour, matching the part of the drawer credit that bought no
                            // weight.
                            journalEntry.AddLine(
                                accountId: suppliersAccId,
                                creditIQD: 0, creditUSD: 0, debitEUR: 0, creditEUR: 0, debitGold: 0, creditGold: 0,
                                description: $"دفعة نقدية زائدة على وزن الفاتورة (رصيد للمحل): {purchaseInvoice.SupplierName}",
                                debitIQD: excessIQD,
                                debitUSD: excessUSD,
                                karat: 21, purity: 875m,
                                entityId: purchaseInvoice.SupplierId
                            );
                        }

                        // When the cap is zero the ratio is zero, so all cash becomes excess and
                        // both this branch and the money-only branch below are skipped.
                        if (cashGoldWeight > 0)
                        {
                            // Account 1402 takes the allowed cash as a money debit here. The lines
                            // below give it the same weight as a gold credit, swapping part of the
                            // supplier's gold debt for money.
                            journalEntry.AddLine(
                                accountId: purchasedGoldAccId,
                                creditIQD: 0, creditUSD: 0, debitEUR: 0, creditEUR: 0, debitGold: 0, creditGold: 0,
                                description: "تسديد نقدي لمشتريات الذهب",
                                debitIQD: cashIQD,
                                debitUSD: cashUSD,
                                karat: 21, purity: 875m
                            );

                            decimal totalWeight = goldByKarat.Sum(g => g.Weight);
                            if (totalWeight > 0)
                            {
                                // توزيع الوزن المسدد نقداً على العيارات بالتناسب
                                foreach (var g in goldByKarat)
                                {
                                    // The converted weight is spread over karat groups by raw
                                    // weight. Example: 35 g over 60 g of one karat and 40 g of
                                    // another gives 21 g and 14 g. Each share debits the
                                    // supplier's gold and credits 1402.
                                    decimal share = cashGoldWeight * g.Weight / totalWeight;
                                    // Groups whose share is not positive get no lines.
                                    if (share > 0)
                                    {
                                        journalEntry.AddLine(
                                            accountId: suppliersAccId,
                                            debitIQD: 0, creditIQD: 0, debitUSD: 0, creditUSD: 0, debitEUR: 0, creditEUR: 0, creditGold: 0,
                                            description: $"مشتريات ذهب للمورد: {purchaseInvoice.SupplierName} (عيار {g.Karat})",
                                            debitGold: share,
                                            karat: g.Karat,
                                            purity: g.Purity,
                                            entityId: purchaseInvoice.SupplierId
                                        );
                                        journalEntry.AddLine(
                                            accountId: purchasedGoldAccId,
                                            debitIQD: 0, creditIQD: 0, debitUSD: 0, creditUSD: 0, debitEUR: 0, creditEUR: 0, debitGold: 0,
                                            description: $"مشتريات ذهب من المورد (عيار {g.Karat})",
                                            creditGold: share,
                                            karat: g.Karat,
                                            purity: g.Purity
                                        );
                                    }
                                }
                            }
                            else
                            {
                                // With no positive grouped weight, the converted weight is posted
                                // once under the paid-gold karat and purity instead.
                                journalEntry.AddLine(
                                    accountId: suppliersAccId,
                                    debitIQD: 0, creditIQD: 0, debitUSD: 0, creditUSD: 0, debitEUR: 0, creditEUR: 0, creditGold: 0,
                                    description: $"تسديد ذهب للمورد: {purchaseInvoice.SupplierName}",
                                    debitGold: cashGoldWeight,
                                    karat: paidGoldKarat,
                                    purity: paidGoldPurity,
                                    entityId: purchaseInvoice.SupplierId
                                );
                                journalEntry.AddLine(
                                    accountId: purchasedGoldAccId,
                                    debitIQD: 0, creditIQD: 0, debitUSD: 0, creditUSD: 0, debitEUR: 0, creditEUR: 0, debitGold: 0,
                                    description: "تسديد ذهب من المورد",
                                    creditGold: cashGoldWeight,
                                    karat: paidGoldKarat,
                                    purity: paidGoldPurity
                                );
                            }
                        }
                        else if (cashIQD > 0 || cashUSD > 0)
                        {
                            // Cash that converts to no weight is booked as a plain money debit on
                            // the supplier, still matching the drawer credit. This happens when
                            // the invoice total in its currency is zero, or the currency is
                            // neither IQD nor USD.
                            journalEntry.AddLine(
                                accountId: suppliersAccId,
                                creditIQD: 0, creditUSD: 0, debitEUR: 0, creditEUR: 0, debitGold: 0, creditGold: 0,
                                description: $"تسديد نقدي / فرق: {purchaseInvoice.SupplierName}",
                                debitIQD: cashIQD,
                                debitUSD: cashUSD,
                                karat: 21, purity: 875m,
                                entityId: purchaseInvoice.SupplierId
                            );
                        }
                    }
                }

                // ---- تقييد تسديد العينية (الجزء المدفوع ذهباً إن وجد) ----
                if (paidGold > 0)
                {
                    // إخراج الذهب المدفوع من حساب ذهب الكسر
                    journalEntry.AddLine(
                        accountId: scrapGoldAccountId.Value,
                        debitIQD: 0, creditIQD: 0, debitUSD: 0, creditUSD: 0, debitEUR: 0, creditEUR: 0, debitGold: 0,
                        description: $"تسديد ذهب للمورد (عيار {paidGoldKarat})",
                        creditGold: paidGold,
                        karat: paidGoldKarat,
                        purity: paidGoldPurity
                    );

                    // خفض ذمة المورد الذهبية بالجزء المدفوع
                    journalEntry.AddLine(
                        accountId: suppliersAccId,
                        debitIQD: 0, creditIQD: 0, debitUSD: 0, creditUSD: 0, debitEUR: 0, creditEUR: 0, creditGold: 0,
                        description: $"تنزيل ذهب مشتريات للمورد: {purchaseInvoice.SupplierName} (عيار {paidGoldKarat})",
                        debitGold: paidGold,
                        karat: paidGoldKarat,
                        purity: paidGoldPurity,
                        entityId: purchaseInvoice.SupplierId
                    );
                }
            }
        }

        // خصم الذهب المسدد بالنظام من حساب ذهب الكسر الداخلي
        if (paidGold > 0)
        {
            // The vault withdrawal is stored as a negative weight at the normalized karat and
            // purity, tagged with the invoice number, so the next balance check for that pair sums
            // it in.
            await _unitOfWork.Repository<ScrapVaultTransaction>().AddAsync(new ScrapVaultTransaction(
                paidGoldKarat, 
                paidGoldPurity, 
                -paidGold, 
                $"تسديد ذهب فاتورة مشتريات", 
                purchaseInvoice.InvoiceNumber
            ));
        }

        // 5. التوازن والترحيل النهائي
        journalEntry.ValidateBalance();
        // ValidateBalance runs just before this line, so an exception from it keeps the entry from
        // being added, though the vault row above has already gone to its repository. No save call
        // is made in this method.
        await _unitOfWork.Repository<JournalEntry>().AddAsync(journalEntry);
    }
}
