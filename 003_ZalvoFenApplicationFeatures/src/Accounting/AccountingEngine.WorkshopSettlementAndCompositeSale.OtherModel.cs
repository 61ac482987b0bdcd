/*
 * Builds and stores two kinds of journal entries, each inside ExecuteInTransactionAsync: a labor
 * and gold settlement for a finished manufacturing order, and the full posting of a composite sale
 * invoice. Both methods create a JournalEntry whose reference comes from the order barcode or
 * invoice number. They resolve each account code through GetAccountIdAsync, add debit, credit and
 * weight lines, call ValidateBalance, and add the entry through the unit-of-work repository. The
 * sale method also derives revenue, allowance closing, cost of goods, scrap, prepaid-gold and
 * payment lines from the invoice and its caller's figures. It then balances rounding into 5900 and
 * updates the customer's gold account balance with the stored entry.
 */
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Repositories;

namespace ZalvoFen.Application.Features.Accounting;

// Kept out of the build (see ZalvoFen.Application.csproj): these two bodies of
// AccountingEngine.WorkshopsStaffRepairsAndTradeIns.cs were written for another data model
// (WorkshopDispatch, AYW gold unit, coupon campaigns). That file now posts them through
// AccountingEngine.ManufacturingLaborCloseout.cs and AccountingEngine.CompositeSale.cs, which
// are written against the live entities.
public partial class AccountingEngine : IAccountingEngine
{
    /// <summary>
    /// Records actual labor settlement/payment to manufacturing workshop when order is settled.
    /// </summary>
    public async Task RecordManufacturingSettlementAsync(Domain.Entities.ManufacturingOrder order, CancellationToken ct)
    {
        // The lambda's own argument is never used; every account lookup in this body uses the
        // method's ct.
        await ExecuteInTransactionAsync(async (a) =>
        {
            // Reference is SET- plus the order barcode, with Manufacturing as the entry's source.
            var journalEntry = new Domain.Entities.JournalEntry(
                $"SET-{order.Barcode}",
                $"تصفية وتسوية أجور ورشة التصنيع للأمر (بعد الضريبة والخصم): {order.Barcode}",
                "Manufacturing");

            // Tax is clamped so a negative TaxAmount counts as zero. Net labor is also clamped, so
            // tax above labor gives zero net. Example: labor 100,000 and tax 5,000 give netLabor
            // 95,000. Labor 3,000 and tax 5,000 give netLabor 0.
            var laborCost = order.LaborCost;
            var tax = Math.Max(0, order.TaxAmount);
            
            // Deduct tax from final labor cost
            var netLabor = Math.Max(0, laborCost - tax); 
            // totalPayable is simply netLabor; nothing else is added to or taken from it.
            var totalPayable = netLabor; // Workshops currently pay 100% labor cost. Gold shrinkage/wastage does not reduce labor.

            // 1. Dr. 2100 (Reduce Workshop Payable), Cr. 5310 (Labor/Service Expenses)
            if (totalPayable > 0)
            {
                // The trailing order.WorkshopId ties this 2100 debit to the workshop; the matching
                // 5310 credit below carries no workshop id.
                journalEntry.AddLine(
                    await GetAccountIdAsync("2100", ct),
                    totalPayable, 0, 0, 0, 0, 0, 0, 0,
                    21, 875m,
                    $"تسوية صافي أجور تصنيع الأمر {order.Barcode} بعد خصم الضريبة ({tax} د.ع)",
                    order.WorkshopId);

                // Debit and credit here are the same totalPayable, so this pair balances on its
                // own.
                journalEntry.AddLine(
                    await GetAccountIdAsync("5310", ct),
                    0, totalPayable, 0, 0, 0, 0, 0, 0,
                    21, 875m,
                    $"صافي مصنعيات ورشة صياغة للأمر {order.Barcode}");
            }

            // 2. Tax Liability: withheld from the workshop's payable
            if (tax > 0)
            {
                // Together with the net-labor pair, 2100 is debited netLabor plus tax. Example:
                // labor 100,000 and tax 5,000 give 2100 Dr 95,000 and Dr 5,000, 5310 Cr 95,000,
                // 2300 Cr 5,000. If tax exceeds labor, only the tax pair posts.
                journalEntry.AddLine(
                    await GetAccountIdAsync("2100", ct),
                    tax, 0, 0, 0, 0, 0, 0, 0,
                    21, 875m,
                    $"ضريبة مستقطعة من أجور الأمر {order.Barcode}",
                    order.WorkshopId);

                // Credits 2300 for exactly the tax debited on 2100 above, keeping this pair
                // balanced.
                journalEntry.AddLine(
                    await GetAccountIdAsync("2300", ct), // Tax Payable
                    0, tax, 0, 0, 0, 0, 0, 0,
                    21, 875m,
                    $"ضريبة مستحقة للأمر {order.Barcode}");
            }

            // 3. Gold Custody (1320) and Gold Inventory (1300) transfer
            if (order.ReceivedWeight > 0)
            {
                // 1320 Work In Progress is kept at the workshop level weight from start to finish
                var wipEntries = await _unitOfWork.Repository<WorkshopDispatch>().FindAsync(d => d.OrderId == order.Id);
                // Dispatches numbered "4C" are left out here because the 4C variance is posted
                // further down from the order totals, not from a dispatch row.
                var relevantEntries = wipEntries.Where(d => d.DispatchNumber != "4C").ToList();

                // Each remaining dispatch moves its own WeightDispatched from 1320 to 1300, using
                // that dispatch's karat and purity snapshot.
                foreach (var dispatch in relevantEntries)
                {
                    // A dispatch with zero or negative weight is skipped and adds no lines.
                    var clearWip = dispatch.WeightDispatched;
                    if (clearWip <= 0) continue;

                    // The weight sits in the seventh amount position on the 1300 line and in the
                    // eighth on the matching 1320 line. A purity snapshot of zero or less falls
                    // back to GoldHelper.GetPurity for the dispatch karat.
                    journalEntry.AddLine(
                        await GetAccountIdAsync("1300", ct), // Gold Inventory - Trading
                        0, 0, 0, 0, 0, 0, clearWip, 0,
                        dispatch.Karat, dispatch.PuritySnapshot > 0 ? dispatch.PuritySnapshot : GoldHelper.GetPurity(dispatch.Karat),
                        $"استلام/تسوية أرباح وخسارة ذهب (نسخ {dispatch.DispatchNumber}) للأمر {order.Barcode}"
                    );
                    
                    // Uses the same weight, karat and purity as the 1300 line just added, so the
                    // pair stays equal per dispatch.
                    journalEntry.AddLine(
                        await GetAccountIdAsync("1320", ct), // Gold Inventory - WIP
                        0, 0, 0, 0, 0, 0, 0, clearWip,
                        dispatch.Karat, dispatch.PuritySnapshot > 0 ? dispatch.PuritySnapshot : GoldHelper.GetPurity(dispatch.Karat),
                        $"خصم ذهب ورشة تصنيع (نسخ {dispatch.DispatchNumber}) للأمر {order.Barcode}"
                    );
                }

                // الإدخال الثاني: إشعار (4C) للربح والخسارة
                var clearing4CWeight = order.ReceivedWeight - order.WeightDispatched;
                // Receipt karat wins when set; otherwise the order's own karat is used.
                var clear4CKarat = order.ReceiptKarat > 0 ? order.ReceiptKarat : order.Karat;
                // Purity falls back in order: ReceiptPurity, then PuritySnapshot, then
                // GoldHelper.GetPurity of the karat chosen above.
                var clear4CPurity = order.ReceiptPurity > 0 ? order.ReceiptPurity : (order.PuritySnapshot > 0 ? order.PuritySnapshot : GoldHelper.GetPurity(clear4CKarat));

                // Zero variance adds no lines. Example: received 105.5 and dispatched 100 give
                // +5.5 for the gain branch. Received 97 and dispatched 100 give −3 for the
                // shortage branch.
                if (clearing4CWeight != 0)
                {
                    // With a positive variance, 5310 is debited and 2100 credited by the weight
                    // figure in the money positions. 1300 takes it in the seventh amount position
                    // and 1320 in the eighth.
                    if (clearing4CWeight > 0)
                    {
                        // Positive variance: workshop delivered more gold or received less -> expense
                        journalEntry.AddLine(await GetAccountIdAsync("5310", ct), clearing4CWeight, 0, 0, 0, 0, 0, 0, 0, 21, 875m, $"تسجيل ربح ورشة (أرباح وخسائر دخل) للأمر {order.Barcode}");
                        // The workshop id ties this 2100 credit to the workshop's balance, as on
                        // the labor lines.
                        journalEntry.AddLine(await GetAccountIdAsync("2100", ct), 0, clearing4CWeight, 0, 0, 0, 0, 0, 0, 21, 875m, $"تسجيل ربح ورشة (ذمة الورشة) للأمر {order.Barcode}", order.WorkshopId);
                        // Uses the receipt karat and purity chosen above, not the order's dispatch
                        // values.
                        journalEntry.AddLine(await GetAccountIdAsync("1300", ct), 0, 0, 0, 0, 0, 0, clearing4CWeight, 0, clear4CKarat, clear4CPurity, $"تسجيل ربح ورشة (مخزن) للأمر {order.Barcode}");
                        // Pairs with the 1300 line above, using the same weight, karat and purity.
                        journalEntry.AddLine(await GetAccountIdAsync("1320", ct), 0, 0, 0, 0, 0, 0, 0, clearing4CWeight, clear4CKarat, clear4CPurity, $"تسجيل ربح ورشة (عهدة) للأمر {order.Barcode}");
                    }
                    else
                    {
                        // Shortage uses the absolute value, so −3 becomes 3. Each of the four
                        // lines below swaps sides relative to the gain branch.
                        var shrinkageW = Math.Abs(clearing4CWeight);
                        // Negative variance (shortage): higher loss -> expense
                        journalEntry.AddLine(await GetAccountIdAsync("5310", ct), 0, shrinkageW, 0, 0, 0, 0, 0, 0, 21, 875m, $"تسجيل خسارة ورشة (أرباح وخسائر مصروف) للأمر {order.Barcode}");
                        // 2100 is debited here, the opposite side from the gain branch.
                        journalEntry.AddLine(await GetAccountIdAsync("2100", ct), shrinkageW, 0, 0, 0, 0, 0, 0, 0, 21, 875m, $"تسجيل خسارة ورشة (ذمة الورشة) للأمر {order.Barcode}", order.WorkshopId);
                        // The weight moves to the eighth amount position on 1300, the reverse of
                        // the gain branch.
                        journalEntry.AddLine(await GetAccountIdAsync("1300", ct), 0, 0, 0, 0, 0, 0, 0, shrinkageW, clear4CKarat, clear4CPurity, $"تسجيل خسارة ورشة (مخزن) للأمر {order.Barcode}");
                        // The weight moves to the seventh amount position on 1320, mirroring the
                        // 1300 line above.
                        journalEntry.AddLine(await GetAccountIdAsync("1320", ct), 0, 0, 0, 0, 0, 0, shrinkageW, 0, clear4CKarat, clear4CPurity, $"تسجيل خسارة ورشة (عهدة) للأمر {order.Barcode}");
                    }
                }
            }

            // Balance is checked only once every line has been added, and the entry is handed to
            // the repository after that check.
            journalEntry.ValidateBalance();
            // Adds the finished entry through the unit-of-work repository inside the same
            // transaction as the lines above.
            await _unitOfWork.Repository<Domain.Entities.JournalEntry>().AddAsync(journalEntry);
        }, ct);
    }

    /// <summary>
    /// Records a composite sale invoice with proper balancing of all payment/exchange sources.
    /// </summary>
    public async Task RecordCompositeSaleAsync(
        Domain.Entities.Invoice invoice,
        decimal cashPaid,
        decimal totalScrapWeight,
        int scrapKarat,
        decimal scrapPurity,
        decimal scrapValueIQD,
        decimal currencyValueUSD,
        decimal currencyValueUSD_IQD,
        decimal currencyValueEUR,
        decimal currencyValueEUR_IQD,
        decimal allowance,
        CancellationToken ct,
        IReadOnlyList<ScrapLedgerLine>? scrapLines = null)
    {
        // All lookups, item changes and the gold-balance update below run inside one transaction
        // call.
        await ExecuteInTransactionAsync(async (cancellationToken) =>
        {
            // Reference is SALE- plus the invoice number, with CompositeSale as the source.
            var journalEntry = new Domain.Entities.JournalEntry(
                $"SALE-{invoice.InvoiceNumber}",
                $"قيود فاتورة المبيعات المدمجة: {invoice.InvoiceNumber}",
                "CompositeSale");

            // Computed before the reset further down, so zeroing TotalSellingPriceIQD there does
            // not change it. Example: 2,000,000 + 150,000 + 50,000 − 100,000 = 2,100,000.
            decimal totalIQDRevenue = invoice.TotalSellingPriceIQD + invoice.TotalLaborRevenueIQD + invoice.TotalStoneRevenueIQD - invoice.DiscountAmountIQD;
            // Sums clamped weight times clamped GoldPriceAtSale over non-deleted items. A null
            // Items list gives 0.
            decimal totalWholesaleSalesValue =
                invoice.Items?.Where(i => !i.IsDeleted).Sum(i => Math.Max(0, i.Weight) * Math.Max(0, i.GoldPriceAtSale)) ?? 0m;
            // Prefers the weight-times-price total; the invoice selling price is used only when
            // that total is zero.
            decimal inventorySaleValue =
                totalWholesaleSalesValue > 0 ? totalWholesaleSalesValue : invoice.TotalSellingPriceIQD;
            // When the invoice has no selling price but its items carry weight and gold price, the
            // invoice entity itself is changed. Item unit and total prices and the invoice selling
            // price are set to zero, and zero-weight items lose their gold price.
            if (invoice.TotalSellingPriceIQD <= 0
                && totalWholesaleSalesValue > 0
                && invoice.Items is { Count: > 0 } fallbackItems)
            {
                // Only non-deleted items are changed; deleted ones keep their prices.
                foreach (var item in fallbackItems.Where(i => !i.IsDeleted))
                {
                    var weight = Math.Max(0, item.Weight);
                    // Unit and total prices are cleared so the item carries only its gold price
                    // for this sale.
                    item.UnitPriceIQD = 0m;
                    item.TotalPriceIQD = 0m;
                    // A negative gold price is clamped to zero; items with zero or negative weight
                    // get zero.
                    item.GoldPriceAtSale = weight > 0 ? Math.Max(0, item.GoldPriceAtSale) : 0m;
                }

                // The invoice-level selling price is cleared to match the cleared item prices.
                invoice.TotalSellingPriceIQD = 0m;
            }
            // Both arms of the outer ternary pass AverageGoldPriceAtSale; only the second clamps a
            // negative average to zero. The returned weight is reused for the cash and transfer
            // weight shares near the end.
            var revenueTriple = ToAyw(
                inventorySaleValue,
                totalWholesaleSalesValue > 0 ? invoice.AverageGoldPriceAtSale : (invoice.AverageGoldPriceAtSale > 0 ? invoice.AverageGoldPriceAtSale : 0m));
            // Gold weight behind the IQD revenue, added to scrap weight below to give the total
            // revenue weight.
            decimal iqdRevenueWeight = revenueTriple.weight;

            // Items grouped by karat/purity for COGS
            var allItems = invoice.Items?.Where(i => !i.IsDeleted).ToList() ?? new List<InvoiceItem>();
            // Grouping is deferred and runs again in each of the two loops over it. allItems is a
            // materialized list, so both passes see the same groups.
            var itemKaratGroups = allItems.GroupBy(i => new { i.Karat, i.Purity });
            
            // Invoice total with tax is the cap for what the caller's cashPaid may count toward.
            decimal totalReceivables = invoice.TotalValueWithTaxIQD;
            // cashPaid is clamped between 0 and the invoice total. Example: 2,500,000 against a
            // total of 2,300,000 counts as 2,300,000, and a negative value counts as 0.
            decimal invoiceCashPaid = Math.Max(0, Math.Min(cashPaid, totalReceivables));
            // A negative allowance counts as zero.
            decimal invoiceTotalCurrentAllowance = Math.Max(0, allowance);

            // Only a Transfer invoice counts the clamped payment as transfer, and only an Exchange
            // invoice counts it as cash settled. Other methods leave both at zero.
            decimal invoiceTransferPaid = invoice.TransactionMethod == "Transfer" ? invoiceCashPaid : 0;
            decimal invoiceCashSettled = invoice.TransactionMethod == "Exchange" ? invoiceCashPaid : 0;

            // These two amounts drive the 2650 and 2600 closing pairs further down.
            decimal cashClosingAllowance = 0;
            decimal bankClosingAllowance = 0;

            // The per-item split runs only for Cash invoices with both a payment and an allowance.
            // invoiceCashPaid > 0 implies a positive total, so the ratio of grams below never
            // divides by zero.
            if (invoice.TransactionMethod == "Cash" && invoiceCashPaid > 0 && invoiceTotalCurrentAllowance > 0)
            {
                // Both amounts are divided by the same 18000m, so their ratio equals the share
                // paid. Example: 1,000,000 paid of 2,000,000 gives a ratio of 0.5.
                decimal totalGrams = totalReceivables / 18000m;
                decimal paidGrams = invoiceCashPaid / 18000m;

                // Calculate worst/maximum discount percentage of any item in this invoice
                decimal maxDiscountPct = 0m;
                if (allItems.Any())
                {
                    // The largest per-gram gap between calculated and actual unit price over items
                    // with positive weight. Example: 10 g, 200,000 calculated and 180,000 actual
                    // give 2,000. With no weighted items the result is null and the maximum stays
                    // zero.
                    var maxPct = allItems
                        .Where(i => i.Weight > 0)
                        .Select(i => (decimal?)((i.CalculatedSellingPriceIQD - i.UnitPriceIQD) / i.Weight))
                        .DefaultIfEmpty(null)
                        .Max();
                        
                    // A zero or negative maximum leaves maxDiscountPct at zero, which stops every
                    // item from entering the split below.
                    if (maxPct.HasValue && maxPct.Value > 0)
                    {
                        maxDiscountPct = maxPct.Value;
                    }
                }

                // Retail value of paid portion (in IQD equivalent to maintain ledger cash value)
                decimal paidRetailIQDTotal = (totalReceivables - invoiceTotalCurrentAllowance) * (paidGrams / totalGrams);

                // These running remainders are used up item by item in list order, so earlier
                // items take the paid grams first.
                decimal remainingPaidGrams = paidGrams;
                decimal remainingPaidRetailLedgerIQD = paidRetailIQDTotal;

                // Items are walked in invoice order; an item is skipped unless its gap to weight ×
                // 18000m exceeds 0.01 and paid grams remain.
                foreach (var item in allItems)
                {
                    // The gap compares UnitPriceIQD with weight × 18000m, not with
                    // CalculatedSellingPriceIQD used for maxDiscountPct.
                    decimal expectedRetail = item.Weight * 18000m;
                    decimal itemDiscount = expectedRetail - item.UnitPriceIQD;
                    decimal itemNetIQD = item.UnitPriceIQD;

                    if (itemDiscount > 0.01m && maxDiscountPct > 0 && remainingPaidGrams > 0)
                    {
                        // Example: a 10 g item with maxDiscountPct 2,000 gives 20,010, the
                        // multiplier applied to grams released below.
                        decimal itemMaxAllowance = item.Weight * (maxDiscountPct + 1);
                        decimal itemExpectedRetail = item.Weight * 18000m;

                        // Cash released using this item
                        decimal itemCashGrams = Math.Min(item.Weight, remainingPaidGrams);
                        // Allowance recovered using this item
                        decimal itemAllowance = Math.Min(remainingPaidGrams - itemCashGrams, item.Weight * maxDiscountPct);

                        // Example with 5 paid grams left: a 3 g item releases 3 cash grams, and
                        // the allowance grams are min(2, 3 × maxDiscountPct).
                        if (itemCashGrams > 0)
                        {
                            // Proceeds from selling pure cash gold
                            decimal cashRetailRecovered = itemCashGrams * itemMaxAllowance;
                            // Transfer to close item COGS
                            decimal cashGoldCost = itemCashGrams * (item.GoldCostSnapshot > 0 ? item.GoldCostSnapshot : item.GoldPriceAtSale);
                            
                            // The cash closing takes at most the remaining paid retail ledger
                            // amount, so the sum across items never passes paidRetailIQDTotal.
                            decimal closingAlloc = Math.Min(remainingPaidRetailLedgerIQD, cashGoldCost);
                            cashClosingAllowance += closingAlloc;

                            // Vault and 5400 lines are added only when the recovered amount beats
                            // the gold cost by more than 0.01. Item cost uses GoldCostSnapshot and
                            // falls back to GoldPriceAtSale.
                            if (cashRetailRecovered > cashGoldCost + 0.01m)
                            {
                                journalEntry.AddLine(
                                    await GetAccountIdAsync("1100", cancellationToken), // Cash Vault
                                    cashRetailRecovered, 0, 0, 0, itemCashGrams * 18.000m,
                                    21, 875m,
                                    $"متحصل فروقات بيع ذهب لموازنة المسموحات - {item.Barcode}");

                                // Credits 5400 only with the margin above gold cost, carrying the
                                // invoice's coupon campaign id.
                                journalEntry.AddLine(
                                    await GetAccountIdAsync("5400", cancellationToken), // مسموحات بيع داخل العام
                                    0, cashRetailRecovered - cashGoldCost, 0, 0, 0,
                                    21, 875m,
                                    $"مسموحات بيع داخل العام (موازنة) - {item.Barcode}",
                                    invoice.CouponCampaignId);
                            }

                            // Cash grams and ledger amount are taken off before the allowance part
                            // of the same item uses the remainders.
                            remainingPaidGrams -= itemCashGrams;
                            remainingPaidRetailLedgerIQD -= closingAlloc;
                        }

                        // The allowance part feeds bankClosingAllowance instead of the cash total,
                        // with the same 0.01 test and capping.
                        if (itemAllowance > 0)
                        {
                            // Portion of proceeds consisting of allowance margins
                            decimal allowanceRetailRecovered = itemAllowance * itemMaxAllowance;
                            // Transfer to close allowance COGS
                            decimal allowanceGoldCost = itemAllowance * (item.GoldCostSnapshot > 0 ? item.GoldCostSnapshot : item.GoldPriceAtSale);

                            // Capped by what is left of the paid retail ledger amount after the
                            // cash part of this item.
                            decimal closingAlloc = Math.Min(remainingPaidRetailLedgerIQD, allowanceGoldCost);
                            bankClosingAllowance += closingAlloc;

                            // Same 0.01 margin test as the cash part; smaller margins add no vault
                            // or 5400 lines.
                            if (allowanceRetailRecovered > allowanceGoldCost + 0.01m)
                            {
                                journalEntry.AddLine(
                                    await GetAccountIdAsync("1100", cancellationToken), // Cash Vault
                                    allowanceRetailRecovered, 0, 0, 0, itemAllowance * 18.000m,
                                    21, 875m,
                                    $"متحصل مصروفات مقدمة لإستهلاك مسموحات داخل العام - {item.Barcode}");

                                journalEntry.AddLine(
                                    await GetAccountIdAsync("5400", cancellationToken), // مسموحات بيع داخل العام
                                    0, allowanceRetailRecovered - allowanceGoldCost, 0, 0, 0,
                                    21, 875m,
                                    $"مسموحات بيع داخل العام (موازنة) - {item.Barcode}",
                                    invoice.CouponCampaignId);
                            }

                            // Reduces the same remainders the cash part used, so later items see
                            // less.
                            remainingPaidGrams -= itemAllowance;
                            remainingPaidRetailLedgerIQD -= closingAlloc;
                        }
                    }
                }
            }
            else
            {
                // Outside the Cash split, each closing amount is capped by its payment. Example:
                // allowance 50,000 on a Transfer of 30,000 gives bank 30,000 and cash 0.
                bankClosingAllowance = Math.Min(invoiceTotalCurrentAllowance, invoiceTransferPaid);
                cashClosingAllowance = Math.Min(invoiceTotalCurrentAllowance, invoiceCashSettled);
            }

            // An allowance below half a unit cancels both closings, whichever branch set them.
            if (invoiceTotalCurrentAllowance < 0.005m)
            {
                cashClosingAllowance = 0;
                bankClosingAllowance = 0;
            }

            // This 5400 and 5450 pair is added even when the allowance is zero; the lines then
            // carry zero amounts.
            journalEntry.AddLine(
                await GetAccountIdAsync("5400", cancellationToken), // Current Year Allowances & Discounts
                invoiceTotalCurrentAllowance, 0, 0, 0, 0,
                21, 875m,
                $"تحمّل مسموحات/خصومات الفترة الحالية (2650) - {invoice.InvoiceNumber}",
                invoice.CouponCampaignId);

            // Credits 5450 with the same full allowance debited on 5400, so the pair balances on
            // its own.
            journalEntry.AddLine(
                await GetAccountIdAsync("5450", cancellationToken), // Obligations/Settlements vs Previous Allows
                0, invoiceTotalCurrentAllowance, 0, 0, 0,
                21, 875m,
                $"تمويل داخلي بدوّار مسموحات/كوبونات عمليات - {invoice.InvoiceNumber}",
                invoice.CouponCampaignId);

            // Closings of 0.01 or less add no lines.
            if (cashClosingAllowance > 0.01m)
            {
                // Credits 2650 with the cash closing amount, carrying the invoice's coupon
                // campaign id.
                journalEntry.AddLine(
                    await GetAccountIdAsync("2650", cancellationToken), // Unearned/Prior Discounts
                    0, cashClosingAllowance, 0, 0, 0,
                    21, 875m,
                    $"تحويل مسموحات مكتسبة من الفترة السابقة (2650) - {invoice.InvoiceNumber}",
                    invoice.CouponCampaignId);

                // Debits 5450 with the same amount credited on 2650, so this pair balances.
                journalEntry.AddLine(
                    await GetAccountIdAsync("5450", cancellationToken), // Obligations vs previous allowances
                    cashClosingAllowance, 0, 0, 0, 0,
                    21, 875m,
                    $"تسوية مستحقات مسموحات يدوية كاش (تحميل مباشر على الربح) - {invoice.InvoiceNumber}",
                    invoice.CouponCampaignId);
            }

            // Closings of 0.01 or less add no lines.
            if (bankClosingAllowance > 0.01m)
            {
                // Credits 2600 with the bank closing amount, carrying the invoice's coupon
                // campaign id.
                journalEntry.AddLine(
                    await GetAccountIdAsync("2600", cancellationToken), // Bank Drawer Prepaid Allowances
                    0, bankClosingAllowance, 0, 0, 0,
                    21, 875m,
                    $"تحويل مسموحات حوالات مسبقة (2600) - {invoice.InvoiceNumber}",
                    invoice.CouponCampaignId);

                // Debits 5450 with the same amount credited on 2600, so this pair balances.
                journalEntry.AddLine(
                    await GetAccountIdAsync("5450", cancellationToken), // Obligations vs previous allowances
                    bankClosingAllowance, 0, 0, 0, 0,
                    21, 875m,
                    $"تسوية مستحقات مسموحات من الدرج البنكي (تحميل مباشر على الربح) - {invoice.InvoiceNumber}",
                    invoice.CouponCampaignId);
            }

            // Runs the same per-group cost rule as the posting loop further down; iqdWeight from
            // here feeds totalCOGS and currentCostAyw.
            decimal totalIQDCost = 0;
            decimal iqdWeight = 0;
            foreach (var group in itemKaratGroups)
            {
                // The whole group's weight, including items that have no cost snapshot.
                var groupWeight = group.Sum(g => g.Weight);
                decimal groupCost;
                // Only items in this karat and purity group that carry a positive GoldCostSnapshot
                // are used for the cost.
                var groupCostRecords = allItems.Where(g => g.Karat == group.Key.Karat && g.Purity == group.Key.Purity && g.GoldCostSnapshot > 0).ToList();
                if (groupCostRecords.Count > 0)
                {
                    decimal sumW = groupCostRecords.Sum(g => g.Weight);
                    // The snapshot-weighted average is scaled to the whole group weight. Example:
                    // 8 g at 100,000 plus 2 g without a snapshot gives 800,000 × 10 / 8 =
                    // 1,000,000. If the snapshot items weigh zero, the first snapshot times the
                    // group weight is used.
                    groupCost = sumW > 0 ? (groupCostRecords.Sum(g => g.GoldCostSnapshot * g.Weight) * groupWeight) / sumW : groupWeight * groupCostRecords[0].GoldCostSnapshot;
                }
                else
                {
                    // Without snapshots, the looked-up average acquisition cost is used. If that
                    // is null, group weight times the first item's GoldPriceAtSale is used, or
                    // zero.
                    var avgAcquisitionCost = await GetAverageAcquisitionCostForInventoryItemsAsync(group, cancellationToken);
                    groupCost = avgAcquisitionCost ?? groupWeight * (group.FirstOrDefault()?.GoldPriceAtSale ?? 0);
                }
                // Adds this group's cost to the running total.
                totalIQDCost += groupCost;
                // Adds this group's weight to iqdWeight, used for totalCOGS and currentCostAyw
                // below.
                iqdWeight += groupWeight;
            }
            // An empty but non-null scrapLines gives cost 0 instead of weight × scrapValueIQD.
            // Lines with a null Cost add nothing to the sum.
            decimal totalScrapCost = scrapLines?.Sum(l => l.Cost) ?? (totalScrapWeight * scrapValueIQD);
            // Item weight is costed at GoldCashPerAyw per unit, not at the group costs above.
            decimal totalCOGS = iqdWeight * GoldCashPerAyw + totalScrapCost;
            
            // If invoice revenue is zero but we are returning items, fallback to highest estimated market
            // retail rate for return cost to maintain account integrity.
            if (totalIQDRevenue <= 0 && totalCOGS > 0)
            {
                // Example: COGS 1,000,000 with no revenue gives 1,500,000. This figure then feeds
                // the 4100 credit, the payment weight shares and the prepaid revenue.
                totalIQDRevenue = totalCOGS * 1.5m; // Approximation to balance retail amount
            }

            // AV policy: revenue in 18K (AYW) = sold grams (by work karat); COGS in 18K = dispatch karat (HV/22K-aware lines below).
            decimal totalScrapRevenueAyw = 0m;
            // Scrap cost weight, added to iqdWeight when forming currentCostAyw below.
            decimal scrapCostAyw = 0m;
            // With zero scrap weight both scrap totals stay zero, even if scrapLines has entries.
            if (totalScrapWeight > 0)
            {
                // Per line, revenue weight uses the work karat and purity, while cost weight uses
                // the line's own karat and purity.
                if (scrapLines is { Count: > 0 })
                {
                    foreach (var sl in scrapLines)
                    {
                        // Adds this line's revenue weight, converted with the work karat and
                        // purity.
                        var (w, k, p) = ToAyw(sl.GrossWeight, sl.WorkKarat, sl.WorkPurity);
                        totalScrapRevenueAyw += w;
                        // Adds this line's cost weight, converted with its own karat and purity.
                        var (cw, _, _) = ToAyw(sl.GrossWeight, sl.Karat, sl.Purity);
                        scrapCostAyw += cw;
                    }
                }
                else
                {
                    // Without lines, revenue converts the total at the fixed 21 and 875m, while
                    // cost keeps the unconverted weight.
                    var (w, k, p) = ToAyw(totalScrapWeight, 21, 875m);
                    totalScrapRevenueAyw = w;
                    // Cost here takes the raw scrap weight with no conversion.
                    scrapCostAyw = totalScrapWeight;
                }
            }

            // Combined revenue weight from items and scrap; it caps the salvage release and the
            // deferred release below.
            decimal totalRevenueAyw = iqdRevenueWeight + totalScrapRevenueAyw;

            // Current portion revenue & COGS = National Portion
            // Salvage portion revenue & COGS = Reward/Vehicle Portion
            decimal hybridSalvageCurrentRevenueAyw = 0m;
            // Stays zero unless the invoice qualifies for the Hybrid Salvage split below.
            decimal hybridSalvageCurrentCostAyw = 0m;

            // Hybrid invoices with a Salvage discount source and prepaid gold cap the salvage
            // revenue at the prepaid value, then cost it by item retail.
            if (invoice.TransactionMethod == "Hybrid" && invoice.DiscountSource == "Salvage" && invoice.PrepaidGoldValueAYW > 0)
            {
                hybridSalvageCurrentRevenueAyw = Math.Min(totalRevenueAyw, invoice.PrepaidGoldValueAYW);
                // The salvage cost is derived from the item list and the capped salvage revenue,
                // not from the cost totals above.
                hybridSalvageCurrentCostAyw = CalculateAywByItemRetail(allItems, hybridSalvageCurrentRevenueAyw);
            }

            // Defaults for ordinary invoices. In the hybrid case both are overwritten below with
            // the salvage portion only. Example: total 20 and prepaid 8 first give 12, and then 8.
            decimal currentRevenueAyw = totalRevenueAyw - hybridSalvageCurrentRevenueAyw;
            // Ordinary invoices take cost from item weight plus scrap cost weight, minus the
            // salvage cost, which is zero here.
            decimal currentCostAyw = iqdWeight + scrapCostAyw - hybridSalvageCurrentCostAyw;
            // These stay null for ordinary invoices, so the revenue lines below fall back to
            // totalIQDRevenue.
            decimal? currentGoldRevenueIqd = null;
            decimal? currentGoldCostIqd = null;
            // Only the Hybrid Salvage case prices its revenue and cost in IQD from gold rates.
            if (hybridSalvageCurrentRevenueAyw > 0m)
            {
                // Item revenue weight is priced at the average gold price. Scrap revenue weight is
                // priced at scrapValueIQD, or at the average when that is not positive.
                decimal totalGoldRevenueIqd =
                    iqdRevenueWeight * (invoice.AverageGoldPriceAtSale > 0 ? invoice.AverageGoldPriceAtSale : 0m)
                    + totalScrapRevenueAyw * (scrapValueIQD > 0 ? scrapValueIQD : (invoice.AverageGoldPriceAtSale > 0 ? invoice.AverageGoldPriceAtSale : 0m));
                // Overwrites the defaults set above with the salvage portion alone.
                currentRevenueAyw = hybridSalvageCurrentRevenueAyw;
                currentCostAyw = hybridSalvageCurrentCostAyw;
                // The IQD-per-weight rate divides by item revenue weight plus scrap cost weight.
                // When that sum is zero, the average gold price is used instead.
                currentGoldRevenueIqd = hybridSalvageCurrentRevenueAyw
                    * (iqdRevenueWeight + scrapCostAyw > 0 ? totalGoldRevenueIqd / (iqdRevenueWeight + scrapCostAyw) : (invoice.AverageGoldPriceAtSale > 0 ? invoice.AverageGoldPriceAtSale : 0m));
                // Salvage cost in IQD is its weight times GoldCashPerAyw.
                currentGoldCostIqd = hybridSalvageCurrentCostAyw * GoldCashPerAyw;
            }

            // Revenue and phase close: Dr deferred or Cr revenue by payment type
            if (currentRevenueAyw > 0)
            {
                // The 4100 credit uses the salvage IQD figure when set, else totalIQDRevenue. The
                // 4101 line carries the matching weight.
                var currentRevenueTriple = ToTrip(currentGoldRevenueIqd ?? totalIQDRevenue, currentRevenueAyw, isReverse: false);
                journalEntry.AddLine(await GetAccountIdAsync("4100", cancellationToken), 0, currentGoldRevenueIqd ?? totalIQDRevenue, 0, 0, 0, currentRevenueTriple.karat, currentRevenueTriple.purity, 0, 0, 0, 21, 875m, $"إيرادات مبيعات الذهب الحالي");
                journalEntry.AddLine(await GetAccountIdAsync("4101", cancellationToken), 0, 0, 0, currentRevenueTriple.weight, 0, currentRevenueTriple.karat, currentRevenueTriple.purity, 0, 0, 0, 21, 875m, $"إيرادات وزن المبيعات الحالي");

                // In the salvage case, 2600 is debited with the salvage cost in IQD and weight.
                if (hybridSalvageCurrentRevenueAyw > 0m)
                {
                    journalEntry.AddLine(await GetAccountIdAsync("2600", cancellationToken), hybridSalvageCurrentCostAyw * GoldCashPerAyw, 0, 0, 0, hybridSalvageCurrentCostAyw, GoldHelper.WorkKarat, 875m, 0, 0, 0, 21, 875m, $"تصفية الخصم المبكر ومسموحات الخردة (الرصيد المسبق) - {invoice.InvoiceNumber}");
                }
            }
            // Salvage invoices add a 2500 line carrying no amounts; all others credit 1300 with
            // currentCostAyw × GoldCashPerAyw.
            if (hybridSalvageCurrentRevenueAyw > 0m)
            {
                // Balance asset/cash side of Salvage invoice using inventory deduction (1300)
                journalEntry.AddLine(await GetAccountIdAsync("2500", cancellationToken), 0, 0, 0, 0, 0, 21, 875m, $"استهلاك دروع الخصم التدريجيه - {invoice.InvoiceNumber}");
            }
            else
            {
                // Balance asset/cash side of fiat/promo/discount invoice using inventory deduction (1300)
                journalEntry.AddLine(await GetAccountIdAsync("1300", cancellationToken), 0, currentCostAyw * GoldCashPerAyw, 0, 0, 0, GoldHelper.WorkKarat, 875m, 0, 0, 0, 21, 875m, $"تصفية المخزون المخصوم - {invoice.InvoiceNumber}");
            }

            // COGS: inventory lines carry weight in item karat; AYW credited in GoldCashPerAyw (WC16).
            foreach (var group in itemKaratGroups)
            {
                // Recomputes cost exactly as the earlier loop did. Changing one rule without the
                // other makes iqdWeight and the posted 5100 cost disagree.
                var groupWeight = group.Sum(g => g.Weight);
                
                // Match matching acquisition-cost lines for this exact karat/purity pair
                var groupCostRecords = allItems.Where(g => g.Karat == group.Key.Karat && g.Purity == group.Key.Purity && g.GoldCostSnapshot > 0).ToList();
                // Set by one of the two branches below, following the same rule as the first loop.
                decimal groupCost;
                
                // Same scaling as the first loop: snapshot-weighted average times the whole group
                // weight.
                if (groupCostRecords.Count > 0)
                {
                    // When snapshot items weigh zero, the cost falls back to the first snapshot
                    // times the group weight.
                    decimal sumW = groupCostRecords.Sum(g => g.Weight);
                    groupCost = sumW > 0 ? (groupCostRecords.Sum(g => g.GoldCostSnapshot * g.Weight) * groupWeight) / sumW : groupWeight * groupCostRecords[0].GoldCostSnapshot;
                }
                else
                {
                    // Without snapshots, the average acquisition cost is looked up again, with the
                    // same fallbacks as the first loop.
                    var avgAcquisitionCost = await GetAverageAcquisitionCostForInventoryItemsAsync(group, cancellationToken);
                    // Null acquisition cost falls back to group weight times the first item's
                    // GoldPriceAtSale, or zero.
                    groupCost = avgAcquisitionCost ?? groupWeight * (group.FirstOrDefault()?.GoldPriceAtSale ?? 0);
                }

                // The 5100 debit carries the group cost in IQD and the weight passed through
                // AywAt918.
                journalEntry.AddLine(
                    await GetAccountIdAsync("5100", cancellationToken),
                    groupCost, 0, 0, 0, AywAt918(groupWeight), 21, 875m,
                    $"تكلفة بيع الذهب (عيار {group.Key.Karat}) - {invoice.InvoiceNumber}");

                // The 5101 line carries the raw group weight in the group's own karat and purity.
                journalEntry.AddLine(
                    await GetAccountIdAsync("5101", cancellationToken),
                    0, 0, 0, 0, groupWeight, group.Key.Karat, group.Key.Purity,
                    $"تكلفة وزن المذاب (عيار {group.Key.Karat}) - {invoice.InvoiceNumber}");
            }

            // 3. Scrap Gold Inventory Debit / Expense (booked on each line's item karat/dispatch, not the work/report karat)
            if (scrapLines is { Count: > 0 })
            {
                // One cost line and one weight line per scrap line, so each stays on its own karat
                // and inventory item.
                foreach (var sl in scrapLines)
                {
                    // Cost.Value requires every line to have a Cost; a null Cost throws
                    // InvalidOperationException here.
                    journalEntry.AddLine(
                        await GetAccountIdAsync("5500", cancellationToken),
                        sl.Cost.Value, 0, 0, 0, AywAt918(sl.GrossWeight), 21, 875m,
                        $"تكلفة شراء الذهب المكسور - {invoice.InvoiceNumber}");

                    // Weight uses GrossWeight when positive, else NetWeight, and the line is tied
                    // to its InventoryItemId.
                    journalEntry.AddLine(
                        await GetAccountIdAsync("5501", cancellationToken),
                        0, 0, sl.PurityPct, sl.GrossWeight > 0 ? sl.GrossWeight : sl.NetWeight, sl.GrossWeight, sl.Karat, sl.Purity,
                        $"تكلفة وزن المكسور المباع (عيار {sl.Karat}) - {invoice.InvoiceNumber}",
                        sl.InventoryItemId);
                }
            }
            else
            {
                // Without lines, one pair is posted at the caller's scrap karat and purity, costed
                // at weight × scrapValueIQD.
                var (w, k, p) = ToAyw(totalScrapWeight, scrapKarat, scrapPurity);
                // Debits 5500 with weight times scrapValueIQD and the converted weight.
                journalEntry.AddLine(await GetAccountIdAsync("5500", cancellationToken), totalScrapWeight * scrapValueIQD, 0, 0, 0, w, 21, 875m, $"تكلفة شراء الذهب المكسور - {invoice.InvoiceNumber}");
                // The 5501 weight line uses the caller's scrap karat and purity.
                journalEntry.AddLine(await GetAccountIdAsync("5501", cancellationToken), 0, 0, p, totalScrapWeight, totalScrapWeight, scrapKarat, scrapPurity, $"تكلفة وزن المكسور المباع - {invoice.InvoiceNumber}");
            }

            // 4. Deferred Gold Release (when consuming staff deposits / corporate credits)
            var totalPrepaidAyw = invoice.TotalWeightDeferred;
            // Release is capped at the total revenue weight. Example: 10 deferred against 8 of
            // revenue releases 8.
            if (totalPrepaidAyw > 0)
            {
                // Released weight is the smaller of the deferred weight and the total revenue
                // weight.
                var weightDeferred = Math.Min(totalPrepaidAyw, totalRevenueAyw);
                // Prepaid cost weight is derived from item retail for the released weight.
                var prepaidCost = CalculateAywByItemRetail(allItems, weightDeferred);
                // Only the first tuple element is kept; the default string is discarded.
                var (deferTriple, _) = (ToTrip(prepaidCost * GoldCashPerAyw, weightDeferred, isReverse: false), default(string));
                
                // Debits 2600 with the released cost in IQD.
                journalEntry.AddLine(
                    await GetAccountIdAsync("2600", cancellationToken), // Deferred Gold Payable Account
                    prepaidCost * GoldCashPerAyw, 0, 0, 0, 0, // 18K cost released
                    deferTriple.karat, deferTriple.purity, 0, 0, 0,
                    21, 875m,
                    $"تصفية ذهب الفاصل والمقدم (خصم تراكمي/نجمة) - {invoice.InvoiceNumber}");

                // Example: 4 released of 8 current revenue weight on 2,000,000 gives 1,000,000
                // revenue; a cost of 600,000 leaves 400,000 for 5400.
                var prepaidCostIqd = prepaidCost * GoldCashPerAyw;
                // Revenue for the prepaid part is its grams at the revenue per gram posted above.
                // Cash and 5400 lines are added only when this beats cost by more than 0.01.
                var prepaidRevenueIqd = currentRevenueAyw > 0 ? weightDeferred * (currentGoldRevenueIqd ?? totalIQDRevenue) / currentRevenueAyw : 0;
                // When the prepaid revenue beats cost by more than 0.01, the vault is debited with
                // the revenue and 5400 credited with the margin.
                if (prepaidRevenueIqd > prepaidCostIqd + 0.01m)
                {
                    journalEntry.AddLine(await GetAccountIdAsync("1100", cancellationToken), prepaidRevenueIqd, 0, 0, 0, weightDeferred * 18.000m, 21, 875m, $"متحصل مبيعات ذهب مقدّم - {invoice.InvoiceNumber}");
                    journalEntry.AddLine(await GetAccountIdAsync("5400", cancellationToken), 0, prepaidRevenueIqd - prepaidCostIqd, 0, 0, 0, 21, 875m, $"مسموحات بيع داخل العام - ذهب مقدّم - {invoice.InvoiceNumber}", invoice.CouponCampaignId);
                }
            }

            // 5. Settlement tracks cash vs hybrid exchange
            var totalBankPaid = invoice.AmountPaidTransferIQD;
            // Not clamped: a payment below NetPayableCashIQD gives a negative excess, which posts
            // nothing.
            var totalOverTenderExcess = cashPaid - invoice.NetPayableCashIQD;

            // The cash receipt carries a weight share in proportion to the cash amount.
            if (invoice.AmountPaidCashIQD > 0)
            {
                // The weight share is the revenue weight times cash over revenue. Example: weight
                // 20 and 1,050,000 of 2,100,000 give 10. Zero revenue gives zero weight.
                var wc = totalIQDRevenue > 0
                    ? revenueTriple.weight * (invoice.AmountPaidCashIQD / totalIQDRevenue)
                    : 0m;
                // Debits 1100 with the cash received and its weight share at the work karat.
                journalEntry.AddLine(await GetAccountIdAsync("1100", cancellationToken), invoice.AmountPaidCashIQD, 0, 0, 0, wc, GoldHelper.WorkKarat, 875m, 0, 0, 0, 21, 875m, $"مقبوضات نقدية لفاتورة {invoice.InvoiceNumber}");
            }

            // Transfer receipts get their weight share the same way as cash.
            if (totalBankPaid > 0)
            {
                // Bank weight share is the revenue weight times transfer over revenue, or zero
                // when revenue is zero.
                var wc = totalIQDRevenue > 0
                    ? revenueTriple.weight * (totalBankPaid / totalIQDRevenue)
                    : 0m;
                // Debits 1200 with the transfer received and its weight share at the work karat.
                journalEntry.AddLine(await GetAccountIdAsync("1200", cancellationToken), totalBankPaid, 0, 0, 0, wc, GoldHelper.WorkKarat, 875m, 0, 0, 0, 21, 875m, $"مقبوضات تحويل مصرفي لفاتورة {invoice.InvoiceNumber}");
            }

            // Excess cash return as shortage to sell to customer
            if (totalOverTenderExcess > 0)
            {
                // The excess is converted to weight; a conversion giving zero or less adds no
                // lines.
                var (excessGramsAyw, k, p) = ToAywFromIqd(totalOverTenderExcess);
                if (excessGramsAyw > 0)
                {
                    // Credits 1100 with the excess amount at the converted karat and purity.
                    journalEntry.AddLine(
                        await GetAccountIdAsync("1100", cancellationToken), 
                        0, totalOverTenderExcess, 0, 0, 0, k, p, 0, 0, 0, 
                        21, 875m,
                        $"صرف ذهب من الدرج للموازنة (فائض التسديد النقدي) - {invoice.InvoiceNumber}");

                    // Debits 1300 with the same excess amount and its converted weight.
                    journalEntry.AddLine(
                        await GetAccountIdAsync("1300", cancellationToken), 
                        totalOverTenderExcess, 0, 0, 0, excessGramsAyw, 21, 875m,
                        $"بيع كمية ذهب AYW مواز لقيمة فائض التسديد - {invoice.InvoiceNumber}");
                }
            }

            // Same test as the salvage split above, so release equals the salvage revenue weight.
            if (invoice.TransactionMethod == "Hybrid" && invoice.DiscountSource == "Salvage" && invoice.PrepaidGoldValueAYW > 0)
            {
                // The release is the total revenue weight capped at the prepaid gold value.
                var release = Math.Min(totalRevenueAyw, invoice.PrepaidGoldValueAYW);
                // A release of zero or less adds no 2650 line.
                if (release > 0)
                {
                    // Customer settles sales with his deferred prepaid cash → debit the 2650 deferred liability
                    journalEntry.AddLine(
                        await GetAccountIdAsync("2650", cancellationToken),
                        invoice.AmountPaidDeferredIQD, 0, 0, 0, release, 21, 875m,
                        $"تصفية المشتريات من الخزينة (السلوت المقدم) - {invoice.InvoiceNumber}");
                }
            }

            // Marketing coupons are settled via a separate coupon settlement journal at the POS level to align with treasury outflow days.
            // Invoice posting remains neutral for coupons to prevent double-expense.

            // 6. Balance rounding differences
            journalEntry.AutoBalanceWithRoundingAccount(await GetAccountIdAsync("5900", cancellationToken));

            // Checked after rounding has been posted to 5900, so rounding gaps do not fail the
            // check.
            journalEntry.ValidateBalance();
            // After the add, the customer's gold balance is updated with this entry's Id and
            // TotalWeight. A null CustomerId passes Guid.Empty.
            await _unitOfWork.Repository<Domain.Entities.JournalEntry>().AddAsync(journalEntry);
            
            // Update hybrid/standard GoldAccountBalance and append history lines
            await UpdateGoldAccountBalanceAsync(
                invoice.CustomerId ?? Guid.Empty,
                journalEntry.Id,
                0, 
                journalEntry.TotalWeight,
                "Sale",
                journalEntry.Reference,
                $"اشتقاق تسويات مبيعات الفاتورة - {invoice.InvoiceNumber}",
                96,
                1.000m);
        }, ct);
    }
}
