// Kept out of the build (see ZalvoFen.Application.csproj). RecordPurchaseInvoiceAsync and
// RefundInvoiceAllocatedPaymentsAsync as written against another data model: purchases in 875
// grams with phi/raw/workshop-fee weights and combined proprietor suppliers, refunds through bank
// vouchers. The built AccountingEngine.cs runs PostPurchaseInvoiceAsync (AccountingEngine.PurchaseInvoice.cs) and
// ReverseAllocationPostingAsync (AccountingEngine.AllocationRefund.cs) for these two interface methods.
using System.Collections.Concurrent;
using System.Data;
using ZalvoFen.Application.Features.Accounting.Commands;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Accounting;

public partial class AccountingEngine : IAccountingEngine
{
    /// <summary>
    /// Builds one journal entry for a purchase invoice inside a transaction. It writes supplier and
    /// inventory lines for the goods, per-item weight and labor lines, and settlement lines for
    /// each payment currency, then an optional prior-debt line. The entry is stored once, at the
    /// end. paidGold goes through FundAccounting.GrossPayment875 with its karat and purity before
    /// any allocation.
    /// </summary>
    public async Task RecordPurchaseInvoiceAsync(PurchaseInvoice purchaseInvoice, decimal paidIQD, decimal paidUSD, decimal paidGold, int paidGoldKarat = 21, decimal paidGoldPurity = 875m, CancellationToken ct = default)
    {
        // Every read and write below happens in the delegate given to ExecuteInTransactionAsync.
        // The account lookups pass the outer ct, not the delegate's token.
        await ExecuteInTransactionAsync(async (token) =>
        {
            decimal totalGrossGold = purchaseInvoice.Items.Sum(i => i.NetWeight);
            // A zero or negative net-weight total is replaced by 1, so it can divide the gold
            // pools further down and serve as the fallback allocation weight. For example, items
            // whose NetWeight values sum to 0 give 1.
            if (totalGrossGold <= 0) totalGrossGold = 1;

            // The reference joins the invoice number with the first six hex characters of a new
            // GUID, so posting the same invoice twice still gives distinct references.
            var journalEntry = new JournalEntry($"AP-{purchaseInvoice.PurchaseInvoiceNumber}-{Guid.NewGuid().ToString("N").Substring(0, 6)}", $"فاتورة مشتريات من المورد: {purchaseInvoice.SupplierName} - رقم: {purchaseInvoice.SupplierInvoiceNumber}", "Purchases");

            // Null when no supplier is linked. It is then the entity id on every supplier line,
            // and the prior-debt supplier lookup is skipped.
            Guid? supplierId = purchaseInvoice.SupplierId;

            // Include the supplier CODE in the line description when the supplier is linked —
            // this lets owner reports re-group the AP 5300 subledger by supplier (including
            // alloy-only "Supplier #1" invoices).
            string supplierLabel = supplierId.HasValue
                ? $"{purchaseInvoice.SupplierName} (كود: {purchaseInvoice.Supplier?.Code ?? "—"})"
                : purchaseInvoice.SupplierName;

            // Each ledger account is resolved by code once here and reused for every line of the
            // entry.
            var apAccountId = await GetAccountIdAsync("5300", ct); // حسابات المورد (دائنة)
            var cashAccountId = await GetAccountIdAsync("1100", ct);
            var grossAccountId = await GetAccountIdAsync("1310", ct);   // Gross bucket
            var warehouseAccountId = await GetAccountIdAsync("1300", ct); // 24K warehouse
            var phiAccountId = await GetAccountIdAsync("1340", ct);     // Phi wash alloy

            // Net 875-equivalent for phi-done invoices — computed from the post-phi rows so
            // NetWeight and Phi are never double-counted.
            decimal CalcProcessed875(bool usePayable)
            {
                // Sums the processed 875 gross of the items whose IsPayable matches the flag. When
                // that sum is not positive, it returns the invoice-level GrossWeight0K875 rounded
                // to three decimals, so both calls can return the same invoice figure.
                decimal total = 0m;
                foreach (var it in purchaseInvoice.Items.Where(i => i.IsPayable == usePayable))
                    total += PurchaseItemComposition.GetProcessedGrossFor875(it);
                return total > 0 ? total : GoldHelper.RoundGoldValue(purchaseInvoice.GrossWeight0K875, 3);
            }

            // Phi weight comes only from non-payable items with completed phi. These are exactly
            // the items the gross loop below leaves out, so each item lands in one pool.
            decimal phiWeightSentForInvoice = purchaseInvoice.Items
                .Where(i => !i.IsPayable && PurchaseItemComposition.HasCompletedPhi(i))
                .Sum(i => i.PhiWeight);

            decimal cashPaymentInvoice    = paidIQD;
            decimal usdPaymentInvoice     = paidUSD;
            decimal goldPaymentInvoice875 = FundAccounting.GrossPayment875(paidGold, paidGoldKarat, paidGoldPurity);
            // Cash IQD, USD at the invoice USDRate and the converted gold are added into one
            // figure. That figure decides whether anything was paid and caps the allocation. For
            // example, 0 IQD, 10 USD at rate 1500 and no gold give 15000.
            decimal totalPaidWeight875    = cashPaymentInvoice + (usdPaymentInvoice * purchaseInvoice.USDRate) + goldPaymentInvoice875;

            // The purchase lines are written only when something was paid or some non-payable item
            // still lacks completed phi. If nothing was paid and every non-payable item has
            // completed phi, control goes straight to the prior-debt step.
            if (totalPaidWeight875 > 0 || purchaseInvoice.Items.Any(i => !i.IsPayable && !PurchaseItemComposition.HasCompletedPhi(i)))
            {
                // Full 875 value for Gross bucket AT TIME OF PURCHASE.
                // As with the legacy "completed phi" branch, this intentionally gives the supplier credit
                // for the full computed 875-karat bucket before shrinkage, so it can be paid immediately.
                decimal grossWeightInvoice = 0m;
                // Pending items are all payable items plus the non-payable items without completed
                // phi, the complement of the phi pool summed above.
                foreach (var pending in purchaseInvoice.Items.Where(i => i.IsPayable || !PurchaseItemComposition.HasCompletedPhi(i)))
                {
                    grossWeightInvoice += PurchaseItemComposition.GetProcessedGrossFor875(pending);
                }

                decimal totalComputedWeightInvoice = grossWeightInvoice + phiWeightSentForInvoice;
                // Falls back to the positive net-weight total, so the per-item ratio in the loop
                // below cannot divide by zero.
                if (totalComputedWeightInvoice <= 0) totalComputedWeightInvoice = totalGrossGold;

                decimal txTotalGold24K   = totalPaidWeight875;
                // The payment used for allocation is capped at the computed weight. For example,
                // 120 paid against 100 computed allocates 100.
                decimal goldPaymentInv875 = Math.Min(txTotalGold24K, totalComputedWeightInvoice);

                decimal phiAllocationGrams = Math.Min(phiWeightSentForInvoice, goldPaymentInv875);
                // Phi is served first and gross takes what is left, each capped at its own weight.
                // For example, phi 30, gross 70 and 50 paid give phi 30 and gross 20.
                decimal grossAllocationGrams = Math.Min(grossWeightInvoice, goldPaymentInv875 - phiAllocationGrams);
                // Divides the capped payment by 0.72, rounds it with
                // TaxRoundingPolicy.RoundTaxGrams and floors it at zero. For example, 72 becomes
                // about 100 before rounding. The supplier is credited with this figure, and it is
                // also the amount on the warehouse lines.
                decimal assayAllocationGrams = Math.Max(
                    TaxRoundingPolicy.RoundTaxGrams(goldPaymentInv875 * (1m / 0.72m)),
                    0m);

                // The share of each pool the payment covers, or zero for an empty pool. With the
                // figures above, gross gets 20/70 and phi gets 30/30 = 1.
                decimal grossScaleFactor = grossWeightInvoice > 0 ? grossAllocationGrams / grossWeightInvoice : 0m;
                decimal phiScaleFactor = phiWeightSentForInvoice > 0 ? phiAllocationGrams / phiWeightSentForInvoice : 0m;

                string purchaseDebitDesc;
                // Picks one of three debit layouts. With no phi, the assay figure goes to the
                // warehouse. With phi but no pending gross, only the phi weight goes to the phi
                // account. Otherwise gross, phi and warehouse lines are all written.
                if (phiWeightSentForInvoice == 0m)
                {
                    // No phi in this invoice: full payment to warehouse
                    journalEntry.AddLine(
                        warehouseAccountId, assayAllocationGrams, 0,
                        0, 0, 0, 0, 0, 0, paidGoldKarat, paidGoldPurity,
                        $"شراء ذهب نقي 24k ({purchaseInvoice.PurchaseInvoiceNumber}) طالع فحص (36/27)",
                        purchaseInvoice.Id);
                    purchaseDebitDesc = "شراء ذهب نقي 24k (24k)";
                }
                else if (grossWeightInvoice <= 0)
                {
                    // Reservation already covers the entire supplier payment.
                    journalEntry.AddLine(
                        phiAccountId, phiWeightSentForInvoice, 0,
                        0, 0, 0, 0, 0, 0, 24, 827m,
                        $"استلام فاتورة مشتريات كاملة للفي المكتمل ({purchaseInvoice.PurchaseInvoiceNumber})",
                        purchaseInvoice.Id);
                    purchaseDebitDesc = "شراء بضاعة كاملة (غسل فاي)";
                }
                else
                {
                    // Mix of both (Gross excess covered by payment) — scale factors are mathematically exact
                    journalEntry.AddLine(
                        grossAccountId, grossWeightInvoice, 0,
                        0, 0, 0, 0, 0, 0, 21, 875,
                        $"شراء بضاعة غير مكتملة (جزء نقدي)",
                        purchaseInvoice.Id);
                    journalEntry.AddLine(
                        phiAccountId, phiWeightSentForInvoice, 0,
                        0, 0, 0, 0, 0, 0, 24, 827m,
                        $"عطاء في مكتمل ({purchaseInvoice.PurchaseInvoiceNumber}) طالع فحص (36/27)",
                        purchaseInvoice.Id);
                    journalEntry.AddLine(
                        warehouseAccountId, assayAllocationGrams, 0,
                        0, 0, 0, 0, 0, 0, paidGoldKarat, paidGoldPurity,
                        $"شراء ذهب نقي 24k ({purchaseInvoice.PurchaseInvoiceNumber}) طالع فحص (36/27)",
                        purchaseInvoice.Id);
                    purchaseDebitDesc = "شراء بضاعة (كسر + فاي 875)";
                }

                // Supplier CR: 875 equivalent payment value.
                journalEntry.AddLine(
                    apAccountId, 0, assayAllocationGrams,
                    0, 0, 0, 0, 0, 0, 24, 1000m,
                    $"{purchaseDebitDesc} - المورد: {supplierLabel}",
                    supplierId);
                
                // Each item's share of the capped payment is its computed weight over the invoice
                // total, using the same pending/phi split as the pools. For example, an item of 40
                // out of 100 with 50 allocated gets 20 before scaling.
                foreach (var item in purchaseInvoice.Items)
                {
                    decimal itemComputedWeight =
                        item.IsPayable || !PurchaseItemComposition.HasCompletedPhi(item)
                        ? PurchaseItemComposition.GetProcessedGrossFor875(item)
                        : item.PhiWeight;

                    decimal itemProceeds875 = itemComputedWeight * (goldPaymentInv875 / totalComputedWeightInvoice);
                    // Payable items are scaled by the gross coverage, completed-phi items keep
                    // their full share, and pending non-payable items are scaled by the phi
                    // coverage.
                    decimal allocatedProceeds875 = item.IsPayable
                        ? itemProceeds875 * grossScaleFactor
                        : (PurchaseItemComposition.HasCompletedPhi(item)
                            ? itemProceeds875
                            : itemProceeds875 * phiScaleFactor);
                    decimal proceedsNative = PurchaseItemComposition.Convert875ToPurity(allocatedProceeds875, item.Purity);
                    // An item whose proceeds, converted to its own purity, are zero or negative
                    // adds no lines.
                    if (proceedsNative <= 0) continue;

                    // Raw and workshop-fee weights follow their ratio to the item's NetWeight. For
                    // example, proceeds 20 with RawWeight 90 of NetWeight 100 give 18.
                    var itemRawWeight = proceedsNative * item.RawWeight / item.NetWeight;
                    var itemLaborWeight = proceedsNative * item.WorkshopFeesWeight / item.NetWeight;
                    // Labor USD is scaled by the allocated share over the entry's running
                    // TotalDebitGold875, which grows as lines are added, so the result depends on
                    // the lines already written. The 0.001 floor keeps the divisor positive.
                    var itemLaborUSD = item.LaborUSD * (allocatedProceeds875 / Math.Max(journalEntry.TotalDebitGold875, 0.001m));

                    journalEntry.AddLine(
                        apAccountId, 
                        itemRawWeight, 
                        0, 
                        0, 
                        0, 
                        0, 0, 0, 0, item.Karat, item.Purity,
                        $"وزن البضاعة - المورد: {supplierLabel}",
                        supplierId);

                    // Labor lines are written only when this share carries weight labor or USD
                    // labor.
                    if (itemLaborWeight > 0 || itemLaborUSD > 0)
                    {
                        if (item.IsWorkshopManufactured)
                        {
                            // Workshop-produced: the last production stage is done at the workshop,
                            // so its fee belongs to the workshop, not the supplier.
                            journalEntry.AddLine(
                                apAccountId,
                                itemLaborWeight, 0,
                                itemLaborUSD, 0,
                                0, 0, 0, 0, item.Karat, item.Purity,
                                $"أجور تصنيع الورشة (تسديد ذهب) - الورشة: {supplierLabel}",
                                supplierId);
                            // For workshop items the labor goes on the payable account and is
                            // mirrored on the opposite side of the warehouse account at 21/875,
                            // with no entity id passed.
                            journalEntry.AddLine(
                                warehouseAccountId,
                                0, itemLaborWeight,
                                0, itemLaborUSD,
                                0, 0, 0, 0, 21, 875,
                                "مصنعية الورشة لقطعة مشغولة محلياً (تسديد ذهب)");
                        }
                        else
                        {
                            // Normal: labor merges with shop inventory (5300 DEBIT)
                            journalEntry.AddLine(
                                apAccountId, 
                                itemLaborWeight, 
                                0, 
                                itemLaborUSD, 
                                0, 
                                0, 0, 0, 0, item.Karat, item.Purity,
                                $"أجور تصنيع (تسديد ذهب) - المورد: {supplierLabel}",
                                supplierId);
                        }
                    }
                }

                // The labor lives ONLY on the EffectiveLaborPaidIQD/USD settlement lines, so it is
                // recognized exactly once and the payable additions remain outstanding until paid.

                AddPurchaseLaborLines(journalEntry, purchaseInvoice, warehouseAccountId, apAccountId, cashAccountId);

                // Converts exactly N grams of 875 gold into the native-quality weight Supplier actually gave us
                decimal Native(decimal g875, decimal purity) => PurchaseItemComposition.Convert875ToPurity(g875, purity);

                // These local copies of the raw payments, unlike the gold figure, are not capped
                // by the invoice weight.
                decimal cashPayment   = cashPaymentInvoice;
                decimal usdPayment    = usdPaymentInvoice;

                // DR Cash: full cash payment (no deduction)
                if (cashPayment > 0)
                    journalEntry.AddLine(cashAccountId, cashPayment, 0, 0, 0,
                                         0, 0, 0, 0, 24, 1000m,
                                         $"دفع نقدي للمورد: {supplierLabel} (مصروف من الصندوق)",
                                         supplierId);

                // A USD payment writes three lines: the USD on the cash account, its IQD
                // equivalent at USDRate on the payable account, and the USD amount again on the
                // payable account in the USD column.
                if (usdPayment > 0)
                {
                    var usdIQD = usdPayment * purchaseInvoice.USDRate;
                    journalEntry.AddLine(cashAccountId, 0, 0, usdPayment, 0,
                                         0, 0, 0, 0, 24, 1000m, "استلام حوالة دولار للصندوق",
                                         supplierId);
                    journalEntry.AddLine(apAccountId, usdIQD, 0, 0, 0,
                                         0, 0, 0, 0, 24, 1000m,
                                         $"تسديد دولار للمورد: {supplierLabel}",
                                         supplierId);
                    // Separate USD currency position — routed into the
                    // USD subledger, never netted against IQD.
                    journalEntry.AddLine(apAccountId, 0, 0, usdPayment, 0,
                                         0, 0, 0, 0, 24, 1000m,
                                         $"تسديد دولار للمورد: {supplierLabel}",
                                         supplierId);
                }

                // Edge case: invoice-level payment covers precisely phi but not labor
                // (EffectiveLaborPaid <= 0).
                decimal expectedLaborIQD = purchaseInvoice.Items.Sum(i => i.LaborIQD * (i.IsManufacturedByUs ? 0.5m : 1.0m));
                decimal expectedLaborUSD = purchaseInvoice.Items.Sum(i => i.LaborUSD * (i.IsManufacturedByUs ? 0.5m : 1.0m));
                // The combined case needs four things: pending items, no labor already paid on the
                // invoice in either currency, some payment, and expected labor. Items flagged
                // IsManufacturedByUs count half, so LaborIQD 1000 on such an item counts 500.
                bool edgeCase = purchaseInvoice.Items.Any(i => i.IsPayable || !PurchaseItemComposition.HasCompletedPhi(i)) &&
                                purchaseInvoice.EffectiveLaborPaidIQD <= 0 &&
                                purchaseInvoice.EffectiveLaborPaidUSD <= 0 &&
                                (cashPayment > 0 || UsdToIqd(usdPayment)>0 || goldPaymentInv875 > 0) &&
                                (expectedLaborIQD > 0 || expectedLaborUSD > expectedLaborIQD );
                

                // ATOMIC SETTLEMENTS (always fire each update):
                // cash + separate USD + separate gold each cover ONLY their own labor.
                decimal allocatedGoldPurity = paidGoldPurity > 0 ? paidGoldPurity : 875m;

                // The processed 875 totals of payable and non-payable items, which split the gold
                // payment into two pools below. allocatedGoldPurity falls back to 875 when
                // paidGoldPurity is not positive.
                decimal calc875IqdPure = CalcProcessed875(usePayable: true);
                decimal calc875UsdPure = CalcProcessed875(usePayable: false);

                // Wraps ApplyLaborSettlements with the invoice's accounts and the paid gold's
                // karat and purity; every call here passes zero labor. A positive gold amount is
                // split 27/36 into the first tuple field and 9/36 into the third, so 36 gives 27
                // and 9. Otherwise the default tuple is passed.
                void InvokeSettlement(decimal iqdLabor, decimal usdLabor, decimal payCashIqd, decimal payUsdIqdEq, decimal payGold875)
                {
                    journalEntry.ApplyLaborSettlements(purchaseInvoice, apAccountId, cashAccountId, warehouseAccountId,
                        iqdLabor, usdLabor, payCashIqd, payUsdIqdEq,
                        inventoryKarat: paidGoldKarat, inventoryPurity: paidGoldPurity,
                        goldSettlement: payGold875 > 0
                            ? (good24kWeight: payGold875 * 27m / 36m,
                               wash18kWeight: 0m,
                               attributedWash24kWeight: payGold875 * 9m / 36m,
                               wash875Weight: 0m)
                            : default);
                }

                // In the combined case one settlement carries cash, USD in IQD and gold together.
                // Otherwise each currency gets its own call, so no payment is applied in another
                // currency's settlement.
                if (edgeCase)
                {
                    InvokeSettlement(0m, 0m, cashPayment, UsdToIqd(usdPayment), goldPaymentInv875);
                }
                else
                {
                    // Cash, USD and gold are each settled separately; the USD row's own labor
                    // is never cross-filled with cash.
                    InvokeSettlement(0, 0, cashPayment, 0, 0);
                    InvokeSettlement(0, 0, 0, UsdToIqd(usdPayment), 0);
                    InvokeSettlement(0, 0, 0, 0, goldPaymentInv875);
                }

                // Warehouse DR / gold balance — only for invoices WITHOUT phi-in-transit.
                // Single path: compute IQD + USD pools separately
                bool hasPhiInTransit = phiWeightSentForInvoice > 0;
                // Gold pool settlements are written only when no phi is in transit and gold was
                // paid. The gold is split by each group's processed weight over the net-weight
                // total, then converted to the paid purity. For example, 50 paid with payable
                // weight 80 of 100 gives 40 to the first pool.
                if (!hasPhiInTransit && goldPaymentInv875 > 0)
                {
                    // Calculate how much Supplier actually present/deliver in pure 875 quality
                    decimal iqdPure875Paid = (totalGrossGold > 0) ? (goldPaymentInv875 * calc875IqdPure / totalGrossGold) : 0;
                    decimal usdPure875Paid = (totalGrossGold > 0) ? (goldPaymentInv875 * calc875UsdPure / totalGrossGold) : 0;
                    
                    // Convert that pure 875 paid weight into the actual native karat they provided
                    decimal iqdNativePaid = Native(iqdPure875Paid, allocatedGoldPurity);
                    decimal usdNativePaid = Native(usdPure875Paid, allocatedGoldPurity);
                    
                    // AddPurchaseGoldSettlements runs once for each pool whose native amount is
                    // positive.
                    if (iqdNativePaid > 0)
                        AddPurchaseGoldSettlements(journalEntry, purchaseInvoice, apAccountId, warehouseAccountId, iqdNativePaid);

                    if (usdNativePaid > 0)
                        AddPurchaseGoldSettlements(journalEntry, purchaseInvoice, apAccountId, warehouseAccountId, usdNativePaid);
                }

                // ============================================================
                // THIRD PATH: UNCOVERED LABOR RESIDUAL SETTLEMENT
                // ============================================================
                decimal totalLabor875 = journalEntry.TotalDebitGold875;
                // The residual step reads the entry's running gold totals after all earlier lines.
                // The credit total, converted at paidGoldPurity, is the residual, and the debit
                // total is its base.
                decimal residualLaborNative = journalEntry.TotalCreditGold875;
                decimal residualLabor875 = Native(residualLaborNative, paidGoldPurity);

                // Residuals of 0.0001 or less are treated as rounding and skipped, here and for
                // each pool below.
                if (residualLabor875 > 0.0001m) 
                {
                    decimal ratio = totalLabor875 > 0 ? (residualLabor875 / totalLabor875) : 0m;

                    // The IQD pool is the gold debit on all payable lines. The USD pool uses only
                    // payable lines with a USD debit and no IQD debit. Both are scaled by ratio,
                    // and each pool above the threshold posts its own gold settlement.
                    decimal residualIqd875 = journalEntry.Lines
                        .Where(l => l.AccountId == apAccountId && l.DebitGold875 > 0)
                        .Sum(l => l.DebitGold875) * ratio;

                    decimal residualUsd875 = journalEntry.Lines
                        .Where(l => l.AccountId == apAccountId && l.DebitUSD > 0 && l.DebitIQD == 0)
                        .Sum(l => l.DebitGold875) * ratio;

                    if (residualIqd875 > 0.0001m)
                    {
                        decimal resIQDNativeHist = Native(residualIqd875, paidGoldPurity);
                        if (resIQDNativeHist > 0)
                            AddPurchaseGoldSettlements(journalEntry, purchaseInvoice, apAccountId, warehouseAccountId, resIQDNativeHist);
                    }

                    if (residualUsd875 > 0.0001m)
                    {
                        decimal resUSDNativeHist = Native(residualUsd875, paidGoldPurity);
                        if (resUSDNativeHist > 0)
                            AddPurchaseGoldSettlements(journalEntry, purchaseInvoice, apAccountId, warehouseAccountId, resUSDNativeHist);
                    }
                }

                // Supplier DEBIT: total paid amount (Cash + USD)
                if (cashPayment > 0)
                    journalEntry.AddLine(apAccountId, cashPayment, 0,
                                         0, 0, 0, 0, 0, 0, 24, 1000m,
                                         $"تسديد دفعة نقدية من الصندوق للمورد: {supplierLabel}",
                                         supplierId);

                // As with the cash line above, the USD payment is debited to the payable account,
                // here with the IQD equivalent at USDRate and the USD amount on one line.
                if (usdPayment > 0)
                {
                    var usdIQDPayment = usdPayment * purchaseInvoice.USDRate;
                    journalEntry.AddLine(apAccountId, usdIQDPayment, 0,
                                         usdPayment, 0, 0, 0, 0, 0, 24, 1000m,
                                         $"تسديد دفعة دولار من الصندوق للمورد: {supplierLabel}",
                                         supplierId);
                }

                // Re-assert every payable row's karat + purity.
                foreach (var row in journalEntry.Lines.Where(l => l.AccountId == apAccountId))
                {
                    // Every payable line written so far is set to 24 and 1000, overriding the item
                    // karat and purity passed when those lines were added.
                    row.Karat  = 24;
                    row.Purity = 1000m;
                }
            }

            // Put the prior-debt control row AFTER all the purchase-time settlements have netted AP,
            // so it opens at the remaining balance.
            if (purchaseInvoice.PriorDebt875 > 0)
            {
                // The prior-debt step runs whether or not purchase lines were written. The
                // supplier is loaded only when one is linked.
                var supplierForCombine = supplierId.HasValue
                    ? await _unitOfWork.Repository<Supplier>().GetByIdAsync(supplierId.Value)
                    : null;
                // Combine code "1" with a linked proprietor puts the prior debt on the
                // proprietor's ReceivableDue record, and a missing proprietor record changes no
                // balance. Otherwise the debt goes to the supplier's own combined balance, and
                // nothing changes when the supplier is null.
                if (supplierForCombine?.CombineCode == "1" && supplierForCombine.LinkedProprietorSupplierId.HasValue)
                {
                    var proprietor = await _unitOfWork.Repository<ReceivableDue>().GetByIdAsync(
                        supplierForCombine.LinkedProprietorSupplierId.Value);
                    if (proprietor != null)
                        proprietor.IncreaseBalance24K(purchaseInvoice.PriorDebt875, CustomerDueEntryMode.ManualReceivableControl);
                }
                else
                {
                    supplierForCombine?.AddCombinedBalance24K(purchaseInvoice.PriorDebt875, CustomerDueEntryMode.ManualReceivableControl);
                }

                // The prior debt goes in the last amount slot of a payable line, after all
                // settlements. The description names the linked proprietor whenever the combine
                // code is "1", even when the proprietor record was not found.
                journalEntry.AddLine(
                    apAccountId, 0, 0,
                    0, 0, 0, 0, 0, purchaseInvoice.PriorDebt875,
                    24, 1000m,
                    $"مديونية سابقة مرفوعة لهذه الفاتورة: {supplierLabel}" +
                        (supplierForCombine?.CombineCode == "1"
                            ? $" (مدمجة مع {supplierForCombine.LinkedProprietorSupplierName})"
                            : ""),
                    supplierId);
            }

            // The entry is added only here, once all lines are in place. No balance check is
            // called on it in this method.
            await _unitOfWork.Repository<JournalEntry>().AddAsync(journalEntry);
        }, ct, true);
    }

    /// <summary>
    /// For each payment allocation on a returned invoice, reverses the settlement that applied the
    /// payment. A new entry gets mirrored settlement lines, reversed bank lines and a cash
    /// balancing line. Counter bank transactions are then recorded, and the allocation is marked.
    /// </summary>
    public async Task RefundInvoiceAllocatedPaymentsAsync(Invoice invoice, string reason, CancellationToken ct = default)
    {
        await ExecuteInTransactionAsync(async (_) =>
        {
            // Takes allocations that are neither reversed nor already refund-reversed and have a
            // positive IQD amount, oldest first. USD-only allocations are not reversed here.
            var allocations = await _unitOfWork.Repository<InvoicePaymentAllocation>().Query()
                .Where(x => x.InvoiceId == invoice.Id && !x.IsReversed && !x.RefundReversed && x.AmountIQD > 0)
                .OrderBy(x => x.CreatedAt)
                .ToListAsync(ct);

            foreach (var allocation in allocations)
            {
                var sourceEntry = await _unitOfWork.Repository<JournalEntry>().GetByIdAsync(allocation.JournalEntryId);
                // An allocation whose source entry is missing is skipped without being marked, so
                // a later call picks it up again.
                if (sourceEntry == null) continue;

                // Ensures the source entry has a date before that date is copied onto the refund
                // entry and the counter bank transactions.
                sourceEntry.EnsureEntryDate();
                var reference = $"RF-{invoice.InvoiceNumber}-{allocation.PaymentReference}";
                // Keeps the reference's first 50 characters. For example, a 62-character reference
                // is cut to 50.
                if (reference.Length > 50) reference = reference[..50];
                var description = $"[استرداد تلقائي] يعكس استخدام دفعة {allocation.PaymentReference} كتسديد لفاتورة مرتجعة {invoice.InvoiceNumber}: {reason}";

                // Bank movements are matched through a ReferenceId that holds the allocation id as
                // text. Bank is included for its ledger account and name.
                var bankTransactions = await _unitOfWork.Repository<BankTransaction>().Query()
                    .Include(x => x.Bank)
                    .Where(x => x.ReferenceId == allocation.Id.ToString())
                    .ToListAsync(ct);

                var refundEntry = new JournalEntry(reference, description, "Invoices");
                // Mirrors only financial-settlement lines with a non-zero currency amount, and
                // only that customer's lines when the invoice has a customer. Each line is copied
                // with debit and credit swapped in both currencies.
                foreach (var line in sourceEntry.Lines.Where(x =>
                             x.TransactionType == DebtTransactionType.FinancialSettlement &&
                             (x.DebitIQD > 0 || x.CreditIQD > 0 || x.DebitUSD > 0 || x.CreditUSD > 0) &&
                             (!invoice.CustomerId.HasValue || x.EntityId == invoice.CustomerId)))
                {
                    refundEntry.AddLine(
                        line.AccountId,
                        debitIQD: line.CreditIQD,
                        creditIQD: line.DebitIQD,
                        debitUSD: line.CreditUSD,
                        creditUSD: line.DebitUSD,
                        description: $"عكس تسديد مستخدم من فاتورة مرتجعة - {allocation.PaymentReference}");
                }

                // The source's net cash on account 1100 settlement lines, debit minus credit, per
                // currency. It is the figure the cash correction below balances against.
                var cashNetIqd = sourceEntry.Lines
                    .Where(x => x.AccountCode == "1100" && x.TransactionType == DebtTransactionType.FinancialSettlement)
                    .Sum(x => x.DebitIQD - x.CreditIQD);
                var cashNetUsd = sourceEntry.Lines
                    .Where(x => x.AccountCode == "1100" && x.TransactionType == DebtTransactionType.FinancialSettlement)
                    .Sum(x => x.DebitUSD - x.CreditUSD);

                // Reverses each bank movement on its bank's ledger account: a positive amount
                // becomes a credit and a negative one a debit. For example, AmountIQD -5000 gives
                // a 5000 IQD debit. Banks without a ledger account and zero movements are skipped.
                foreach (var bankTransaction in bankTransactions)
                {
                    var bankAccountId = bankTransaction.Bank?.LedgerAccountId;
                    if (!bankAccountId.HasValue) continue;

                    var bankDebitIqd = Math.Max(bankTransaction.AmountIQD, 0m);
                    var bankCreditIqd = Math.Max(-bankTransaction.AmountIQD, 0m);
                    var bankDebitUsd = Math.Max(bankTransaction.AmountUSD, 0m);
                    var bankCreditUsd = Math.Max(-bankTransaction.AmountUSD, 0m);
                    if (bankDebitIqd <= 0 && bankCreditIqd <= 0 && bankDebitUsd <= 0 && bankCreditUsd <= 0) continue;

                    refundEntry.AddLine(
                        bankAccountId.Value,
                        debitIQD: bankCreditIqd,
                        creditIQD: bankDebitIqd,
                        debitUSD: bankCreditUsd,
                        creditUSD: bankDebitUsd,
                        description: $"عكس حركة {bankTransaction.Bank?.Name ?? "بنك"} المستخدمة في الفاتورة المرتجعة");
                }

                var cashBankLine = refundEntry.Lines.FirstOrDefault(x => x.AccountCode == "1100");
                // The net credit of the refund's lines outside accounts 1100 and 1101.
                var netCashNotCoveredByBank = refundEntry.Lines
                    .Where(x => x.AccountCode != "1100" && x.AccountCode != "1101")
                    .Sum(x => x.CreditIQD - x.DebitIQD);
                // Adds the source cash net to that net credit. For example, a source with cash
                // debit 10000 and customer credit 10000 mirrors to a customer debit of 10000. That
                // gives 10000 + (-10000) = 0, so no correction is made.
                var iqdDelta = cashNetIqd + netCashNotCoveredByBank;
                var usdDelta = cashNetUsd - refundEntry.Lines.Where(x => x.AccountCode != "1100" && x.AccountCode != "1101").Sum(x => x.CreditUSD - x.DebitUSD);

                // A delta beyond 0.0001 in either currency is split into debit and credit parts.
                // It becomes a new 1100 line, or it is folded into the first mirrored 1100 line by
                // adding the net delta to the debit side and subtracting it from the credit side.
                if (Math.Abs(iqdDelta) > 0.0001m || Math.Abs(usdDelta) > 0.0001m)
                {
                    var cashDebit = Math.Max(iqdDelta, 0m);
                    var cashCredit = Math.Max(-iqdDelta, 0m);
                    var cashUsdDebit = Math.Max(usdDelta, 0m);
                    var cashUsdCredit = Math.Max(-usdDelta, 0m);

                    if (cashBankLine == null)
                    {
                        refundEntry.AddLine(
                            await GetAccountIdAsync("1100", ct),
                            debitIQD: cashDebit,
                            creditIQD: cashCredit,
                            debitUSD: cashUsdDebit,
                            creditUSD: cashUsdCredit,
                            description: "عكس النقدية المستخدمة في الفاتورة المرتجعة");
                    }
                    else
                    {
                        cashBankLine.SetAmounts(
                            cashBankLine.DebitIQD + cashDebit - cashCredit,
                            cashBankLine.CreditIQD + cashCredit - cashDebit,
                            cashBankLine.DebitUSD + cashUsdDebit - cashUsdCredit,
                            cashBankLine.CreditUSD + cashUsdCredit - cashUsdDebit,
                            "عكس النقدية المستخدمة في الفاتورة المرتجعة والمغطاة بحركة بنك");
                    }
                }

                // If the refund entry has no lines, nothing is stored and the allocation stays
                // unmarked.
                if (!refundEntry.Lines.Any()) continue;
                refundEntry.ValidateBalance();
                // After ValidateBalance, the refund entry takes the source entry's date, not the
                // current one.
                refundEntry.SetEntryDate(sourceEntry.EntryDate);
                await _unitOfWork.Repository<JournalEntry>().AddAsync(refundEntry);

                foreach (var bankTransaction in bankTransactions)
                {
                    // For each matched bank movement, records a counter adjustment with negated
                    // IQD and USD amounts. It references the refund entry id and carries the
                    // source date.
                    var refundBankTransaction = new BankTransaction(
                        bankTransaction.BankId,
                        TransactionType.Adjustment,
                        description,
                        reference,
                        "Invoices",
                        refundEntry.Id.ToString(),
                        -bankTransaction.AmountIQD,
                        -bankTransaction.AmountUSD);
                    refundBankTransaction.SetEntryDate(sourceEntry.EntryDate);
                    await _unitOfWork.Repository<BankTransaction>().AddAsync(refundBankTransaction);

                    // The original movement is linked to a refund entry only the first time. One
                    // already marked keeps its earlier link, but it still gets a counter
                    // transaction here.
                    if (!bankTransaction.RefundReversalProcessed)
                    {
                        bankTransaction.MarkRefundReversalProcessed(refundEntry.Id);
                        _unitOfWork.Repository<BankTransaction>().Update(bankTransaction);
                    }
                }

                // Marking the allocation keeps the query above from selecting it on later calls.
                allocation.MarkRefundReversed();
                _unitOfWork.Repository<InvoicePaymentAllocation>().Update(allocation);
            }
        }, ct);
    }
}
