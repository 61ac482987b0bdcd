/*
 * Records a point-of-sale gold sale as one Serializable database transaction and returns the new
 * invoice's Id. Handle first checks the cashier role and rejects negative or zero inputs. It then
 * retries HandleCore after deadlocks or concurrency conflicts. HandleCore reads configuration and
 * live prices, checks scrap and exchange-rate prices, updates each sold piece or tray (including
 * resizing through the scrap vault), builds the invoice, settles cash, scrap, currency and
 * allowance payments, and enforces the customer's credit limits. It then posts the journal entry,
 * saves and commits. The invoice number comes from a per-prefix, per-UTC-day sequence, and
 * IsTransientConcurrencyOrDeadlock decides which failures are retried.
 */
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Common;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Domain.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Sales;

/// <summary>
/// Handles ProcessSaleCommand and returns the Id of the stored invoice; its fields are injected
/// read-only references, and all per-sale values live in locals of HandleCore.
/// </summary>
public class ProcessSaleHandler : IRequestHandler<ProcessSaleCommand, Guid>
{
    /// <summary>
    /// Supplies the repositories and owns the transaction, so every read and write in HandleCore
    /// runs inside the Serializable transaction begun on it.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;
    /// <summary>
    /// Gives the live price per gram for a karat and the VAT rate used on the invoice header and on
    /// each line.
    /// </summary>
    private readonly IGoldPriceService _goldPriceService;
    /// <summary>
    /// Checked for the Cashier role before anything else and passed to the discount policy, which
    /// judges the requested discount against it.
    /// </summary>
    private readonly IAuthorizationService _auth;
    /// <summary>
    /// Posts resize weight adjustments, tray shrinkage and, at the end, either the composite or the
    /// plain sale journal entry.
    /// </summary>
    private readonly IAccountingEngine _accountingEngine;

    public ProcessSaleHandler(IUnitOfWork unitOfWork, IGoldPriceService goldPriceService, IAuthorizationService auth, IAccountingEngine accountingEngine)
    {
        _unitOfWork = unitOfWork;
        _goldPriceService = goldPriceService;
        _auth = auth;
        _accountingEngine = accountingEngine;
    }

    /// <summary>
    /// Runs the validation that needs no database once, then runs HandleCore up to three times.
    /// Anything thrown here happens before any transaction exists.
    /// </summary>
    public async Task<Guid> Handle(ProcessSaleCommand request, CancellationToken cancellationToken)
    {
        // Domain validation before starting transaction
        _auth.RequireRole(UserRole.Cashier);
        
        // Zero is accepted for each of these amounts; only negatives are rejected.
        if (request.AmountPaid < 0 || request.DiscountAmount < 0 || request.AllowanceAmount < 0)
        {
            throw new InvalidOperationException("لا يمكن أن تكون المبالغ الإجمالية أو المدفوعة أو المتبقية سالبة.");
        }

        // منع القيم السالبة في الأوزان والأجور — يُتحقق قبل الوصول لقاعدة البيانات
        foreach (var saleItem in request.Items)
        {
            // Every sold weight must be strictly positive. A labor override of zero is allowed,
            // and a null override means the configured or item labor is used later.
            if (saleItem.WeightSold <= 0 || (saleItem.AdjustedLaborCost.HasValue && saleItem.AdjustedLaborCost.Value < 0))
            {
                throw new InvalidOperationException("تحتوي بعض العناصر على أوزان سالبة أو صفرية، أو أجور صياغة سالبة، وهو أمر غير مسموح.");
            }
        }

        // منع القيم السالبة في مدفوعات الكسر (Scrap Payments)
        foreach (var sp in request.ScrapPayments ?? new List<ScrapPaymentRequest>())
        {
            // Zero weight or zero price passes here; zero-weight lines are skipped later by both
            // the price guard and the scrap accounting.
            if (sp.Weight < 0 || sp.PricePerGram < 0)
                throw new InvalidOperationException("مدفوعات الكسر تحتوي على قيم سالبة.");
        }

        // منع القيم السالبة في المدفوعات بالعملات (Currency Payments)
        foreach (var cp in request.CurrencyPayments ?? new List<CurrencyPaymentRequest>())
        {
            // The exchange rate must be strictly positive, while a zero amount passes and is
            // skipped in the later checks and totals.
            if (cp.Amount < 0 || cp.ExchangeRate <= 0)
                throw new InvalidOperationException("المدفوعات بالعملات تحتوي على قيم سالبة.");
        }

        // Retry loop for SQL Server Snapshot/Serializable Deadlocks (Error 3960 / 1205)
        const int maxRetries = 3;
        // The filter catches a transient failure only on the first two attempts, so a failure on
        // the third attempt propagates to the caller. Each attempt reruns HandleCore from the
        // start, and HandleCore has already rolled back its own transaction before rethrowing.
        for (int retry = 0; retry < maxRetries; retry++)
        {
            try
            {
                return await HandleCore(request, cancellationToken);
            }
            catch (Exception ex) when (retry < maxRetries - 1 && IsTransientConcurrencyOrDeadlock(ex))
            {
                continue;
            }
        }
        // Final run throws naturally
        return await HandleCore(request, cancellationToken);
    }

    /// <summary>
    /// Does the whole sale inside one Serializable transaction in this order: checks, stock
    /// changes, invoice build, payment settlement, credit check, accounting, save and commit. The
    /// day-closure check runs before the transaction begins. Any exception after that point rolls
    /// back and is rethrown unchanged.
    /// </summary>
    private async Task<Guid> HandleCore(ProcessSaleCommand request, CancellationToken cancellationToken)
    {
        // منع البيع بعد إقفال اليوم: لا حركات تجارية على يوم أُقفل.
        if (await DailyClosureGuard.IsTodayClosedAsync(_unitOfWork, cancellationToken))
            throw new InvalidOperationException("لا يمكن تنفيذ المبيعات لأن الصندوق مغلق لهذا اليوم.");

        // Start Serializable Transaction to prevent Phantom Reads, Race Conditions and TOCTOU
        await _unitOfWork.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken);

        try
        {
            // 1.1 Generate Invoice Number
            string invoiceNumber;
            // A blank or whitespace number is replaced by the next number from the daily sequence.
            // A supplied number is used as given and is only checked for duplicates below.
            if (string.IsNullOrWhiteSpace(request.InvoiceNumber))
            {
                invoiceNumber = await GenerateSequentialInvoiceNumber("INV", cancellationToken);
            }
            else
            {
                invoiceNumber = request.InvoiceNumber!;
            }

            // قفل منطقي على رقم الفاتورة (Serializable يمنع التكرار حتى أثناء الكتابة المتزامنة).
            var invoiceNoExists = await _unitOfWork.Repository<Invoice>().Query().AnyAsync(i => i.InvoiceNumber == invoiceNumber, cancellationToken);
            // The duplicate check also covers generated numbers, so a sequence value that is
            // already stored ends the sale too.
            if (invoiceNoExists)
            {
                throw new InvalidOperationException($"رقم الفاتورة {invoiceNumber} مستخدم مسبقاً. لا يمكن تكرار رقم الفاتورة.");
            }

            // 1.2 Fetch Ledger
            var customerNameTrimmed = (request.CustomerName ?? "").Trim();
            CustomerLedger? ledger = null;
            // With no customer name there is no ledger, and the credit-limit check further down is
            // skipped.
            if (!string.IsNullOrWhiteSpace(customerNameTrimmed))
            {
                var queryResult = await _unitOfWork.Repository<CustomerLedger>().Query().Where(l => l.CustomerName == customerNameTrimmed).ToListAsync(cancellationToken);
                // Names are matched exactly after trimming. When several ledgers share the name
                // and a phone is given, the one whose phone equals the trimmed phone wins,
                // otherwise the first row. With no phone, the first row is taken, or null if there
                // are no rows.
                if (queryResult.Count > 1 && !string.IsNullOrWhiteSpace(request.CustomerPhone))
                {
                    ledger = queryResult.FirstOrDefault(l => l.PhoneNumber == request.CustomerPhone.Trim()) ?? queryResult.First();
                }
                else
                {
                    ledger = queryResult.FirstOrDefault();
                }
            }

            // The invoice stores the untrimmed name and phone from the request; only the ledger
            // lookup uses trimmed values.
            var invoice = new Invoice(invoiceNumber, request.CustomerName, request.CustomerPhone, ledger?.Id);
            
            // Load Store Details and Labor Rule
            var config = await _unitOfWork.Repository<AppConfiguration>().Query().FirstOrDefaultAsync(cancellationToken);
            // Caching rules or loading them once here
            var rules = config?.EnablePricingRules == true 
                        ? await _unitOfWork.Repository<PricingRule>().Query().ToListAsync(cancellationToken) 
                        : new List<PricingRule>();

            // Without a configuration row, no store details or VAT rate are set on the header, and
            // pricing rules and fixed labor are treated as absent.
            if (config != null)
            {
                invoice.SetCompanyDetails(
                    config.StoreName, 
                    config.StoreAddress, 
                    config.ContactPhone, 
                    config.TaxRegistrationNumber,
                    _goldPriceService.VatRate, 
                    config.InvoiceNote);
            }

            // Prepare and Validate Scrap Payments (Pricing Guard)
            var scraps = request.ScrapPayments ?? new List<ScrapPaymentRequest>();
            foreach (var s in scraps)
            {
                if (s.Weight <= 0) continue;
                var marketPricePerGram = await _goldPriceService.GetCurrentPricePerGramAsync(s.Karat);
                // For example, a market price of 100,000 per gram allows a scrap buying price of
                // up to 120,000 per gram. A higher price aborts the sale before any stock is
                // touched.
                var maxScrapPrice = marketPricePerGram * 1.20m; // 20% markup allowance
                if (s.PricePerGram > maxScrapPrice)
                {
                    throw new InvalidOperationException($"سعر شراء الكسر ({s.PricePerGram:N2}) يتجاوز الحد الأقصى المسموح ({maxScrapPrice:N2}).");
                }
            }

            // Validate Currency Payments (FX Rate Tolerance)
            foreach (var cp in request.CurrencyPayments ?? new List<CurrencyPaymentRequest>())
            {
                if (cp.Amount <= 0) continue;
                // EUR is checked against the configured euro rate, or 1600 when there is no
                // configuration. Every other code, USD included, is checked against the dollar
                // rate, or 1500. With a reference of 1500 the accepted range is 1200 to 1800
                // inclusive.
                decimal referenceRate = cp.CurrencyCode == "EUR" ? (config?.EurToIqdRate ?? 1600m) : (config?.UsdToIqdRate ?? 1500m);
                decimal minRate = referenceRate * 0.80m;
                decimal maxRate = referenceRate * 1.20m;
                if (cp.ExchangeRate < minRate || cp.ExchangeRate > maxRate)
                {
                    throw new InvalidOperationException($"سعر الصرف ({cp.ExchangeRate:N0}) خارج النطاق المقبول ({minRate:N0} - {maxRate:N0}). السعر بالنظام: {referenceRate:N0}.");
                }
            }

            // Gather IDs of items being sold
            var itemIds = request.Items.Select(x => x.ItemId).ToList();
            
            // Fetch all items involved in the sale
            var itemsDict = await _unitOfWork.Repository<GoldItem>().Query()
                .Where(x => itemIds.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, cancellationToken);


            // --- Stage 2: Stock Locking & Updates ---
            // Load current live market prices for each gold item
            foreach (var saleItem in request.Items)
            {
                // An id that is missing from the batch-loaded dictionary ends the sale. The
                // dictionary entry supplies the pricing data, and the by-id load below supplies
                // the status and reservation checks.
                if (!itemsDict.TryGetValue(saleItem.ItemId, out var item))
                    throw new Exception($"Item {saleItem.ItemId} not found.");

                var itemRef = await _unitOfWork.Repository<GoldItem>().GetByIdAsync(saleItem.ItemId);
                if (itemRef == null)
                    throw new InvalidOperationException($"الصنف {saleItem.ItemId} غير موجود.");
                
                // A piece already sold, for example from another terminal, is rejected by name;
                // any status other than the two in-stock ones (vault, showroom) is rejected below.
                if (itemRef.LocationStatus == LocationStatus.Sold)
                    throw new InvalidOperationException($"هذه القطعة ({itemRef.Barcode}) تم بيعها للتو من جهاز آخر!");

                // A piece held in this sale's own cart (ReserveItemCommand under the same session)
                // has its hold lifted and is sold from the showroom.
                if (request.SessionId is Guid sessionId && itemRef.IsReservedBy(sessionId))
                {
                    // Releasing the hold and then setting the showroom status lets a piece
                    // reserved by this same session pass the in-stock check below. A hold by
                    // another session is left alone, and the piece's current status decides.
                    itemRef.ForceReleaseReservation();
                    itemRef.UpdateStatus(LocationStatus.InShowroom);
                }

                if (itemRef.LocationStatus is not (LocationStatus.InVault or LocationStatus.InShowroom))
                    throw new InvalidOperationException($"الصنف {itemRef.Barcode} في حالة غير صالحة للبيع: {itemRef.LocationStatus}");

                // Taken before any resize or deduction, then paired with the after-sale state in
                // the audit entry written at the end of this iteration.
                var beforeSale = InvoiceStockMovementLog.Snapshot(item);
                // Collects the ids of the scrap vault rows this line creates, so the movement log
                // can link them.
                var causedScrapLogIds = new List<Guid>();

                // For example, 10 g sold with a 1 g cut and 0.5 g added gives 9.5 g. This is the
                // weight priced below for bulk lines and the weight passed to the labor policy.
                var netWeightToSell = saleItem.WeightSold - saleItem.ResizeCutWeight + saleItem.ResizeAddWeight;
                var configuredLaborPerGram = SmartLaborPricingPolicy.ResolveConfiguredLaborPerGram(
                                            saleItem.WeightSold,
                                            netWeightToSell,
                                            saleItem.IsBulkItem ? saleItem.PiecesSold : 1,
                                            item.Karat,
                                            item.ItemType,
                                            config?.FixedLaborPerGram,
                                            config?.EnablePricingRules == true,
                                            rules);
                // Labor per gram comes from the cashier's override first, then the configured
                // policy value, then the item's own labor cost. The override cannot be negative
                // after Handle's checks, so the clamp below applies to the other two sources.
                decimal laborPerGram = saleItem.AdjustedLaborCost 
                                       ?? configuredLaborPerGram
                                       ?? item.LaborCost;
                if (laborPerGram < 0) laborPerGram = 0;

                var marketPricePerGram = await _goldPriceService.GetCurrentPricePerGramAsync(item.Karat);
                
                // Pricing Calculation
                decimal itemGoldValue;
                decimal itemLaborTotal;
                decimal itemStoneTotal;
                decimal itemProfit;

                // Bulk items are sold partially from a tray, so their weight, pieces and totals
                // are computed here. Single pieces are handed to Invoice.AddItem with the market
                // price and labor rate.
                if (saleItem.IsBulkItem)
                {
                    // Cut (Removed weight) and Add (Added weight)
                    if (saleItem.ResizeCutWeight > 0)
                    {
                        // Cut gold enters the scrap vault as a positive row and is booked as a
                        // negative inventory weight adjustment. Added gold further down leaves the
                        // vault as a negative row.
                        var scrapEntry = new ScrapVaultTransaction(item.Karat, item.Purity, saleItem.ResizeCutWeight, "قص ذهب للقياس", item.Barcode);
                        await _unitOfWork.Repository<ScrapVaultTransaction>().AddAsync(scrapEntry);
                        causedScrapLogIds.Add(scrapEntry.Id);
                        await _accountingEngine.RecordInventoryWeightAdjustmentAsync(item, -saleItem.ResizeCutWeight, item.Karat, item.Purity, true, "فاتورة: " + invoiceNumber, cancellationToken);
                    }
                    if (saleItem.ResizeAddWeight > 0)
                    {
                        // Available scrap is the sum of every vault row with the same karat and
                        // purity, so intake and withdrawals net out. A request larger than that
                        // sum aborts the sale.
                        var availableScrap = await _unitOfWork.Repository<ScrapVaultTransaction>().Query()
                            .Where(x => x.Karat == item.Karat && x.Purity == item.Purity)
                            .SumAsync(x => x.Weight, cancellationToken);
                        if (saleItem.ResizeAddWeight > availableScrap)
                            throw new InvalidOperationException($"لا يوجد ذهب كسر كافي في الخزنة لتكبير القطعة! المتوفر: {availableScrap:N3} غرام من عيار {item.Karat}K.");
                        var scrapEntry = new ScrapVaultTransaction(item.Karat, item.Purity, -saleItem.ResizeAddWeight, "اضافة ذهب للقياس", item.Barcode);
                        await _unitOfWork.Repository<ScrapVaultTransaction>().AddAsync(scrapEntry);
                        causedScrapLogIds.Add(scrapEntry.Id);
                        await _accountingEngine.RecordInventoryWeightAdjustmentAsync(item, saleItem.ResizeAddWeight, item.Karat, item.Purity, true, "فاتورة: " + invoiceNumber, cancellationToken);
                    }

                    // Gold and labor use the net weight after resizing, while stone cost and
                    // profit margin are taken whole from the item. The line total is rounded to
                    // two decimals.
                    itemGoldValue = netWeightToSell * marketPricePerGram;
                    itemLaborTotal = (laborPerGram * netWeightToSell) + saleItem.ResizeLaborCost;
                    itemStoneTotal = item.StoneCost;
                    itemProfit = item.ProfitMargin; 
                    decimal itemTotal = GoldHelper.RoundMonetaryValue(itemGoldValue + itemLaborTotal + itemStoneTotal + itemProfit, 2);

                    // Gross weight removed is scaled by the tray's gross-to-net ratio. For
                    // example, 10 g sold from a tray of 12 g gross and 10 g net removes 12 g
                    // gross. With no gross weight on the item, the sold figure is used as is.
                    var grossSoldWeight = item.GrossWeight > 0 
                                            ? saleItem.WeightSold * (item.GrossWeight / item.NetWeight) 
                                            : saleItem.WeightSold;

                    // The tray deduction reports a leftover weight. A positive leftover is booked
                    // as shrinkage, keyed by the invoice number as the code's own comment says.
                    var actualShrinkage = item.DeductBulkSale(saleItem.PiecesSold, grossSoldWeight, saleItem.WeightSold).leftoverWeight;
                    if (actualShrinkage > 0)
                    {
                        // Pass invoiceNumber as entityId to guarantee idempotency
                        await _accountingEngine.RecordInventoryShrinkageAsync(item, actualShrinkage, cancellationToken, invoiceNumber);
                    }

                    invoice.AddBulkItem(item, saleItem.PiecesSold, netWeightToSell, itemGoldValue, itemLaborTotal, itemStoneTotal, itemTotal, _goldPriceService.VatRate);
                }
                else
                {
                    // For a single piece, the resize changes the item record itself: gross and net
                    // weights both move by the cut, and the purchase price is scaled by the new
                    // net over the old net.
                    if (saleItem.ResizeCutWeight > 0)
                    {
                        var newNetWeight = item.NetWeight - saleItem.ResizeCutWeight;
                        // For example, a purchase price of 1,000 on 10 g net with a 1 g cut
                        // becomes 900. A zero net weight or zero purchase price passes null for
                        // the price instead.
                        decimal? newPurchasePrice = (item.NetWeight > 0 && item.PurchasePrice > 0)
                            ? GoldHelper.RoundMonetaryValue((item.PurchasePrice * (newNetWeight / item.NetWeight)), 2)
                            : null;
                        item.UpdateDetails(item.GrossWeight - saleItem.ResizeCutWeight, newNetWeight, null, null, null, null, null, newPurchasePrice, null, null, null, null);

                        var scrapEntry = new ScrapVaultTransaction(item.Karat, item.Purity, saleItem.ResizeCutWeight, "قص قياس مباع", item.Barcode);
                        await _unitOfWork.Repository<ScrapVaultTransaction>().AddAsync(scrapEntry);
                        causedScrapLogIds.Add(scrapEntry.Id);
                        await _accountingEngine.RecordInventoryWeightAdjustmentAsync(item, -saleItem.ResizeCutWeight, item.Karat, item.Purity, true, "فاتورة: " + invoiceNumber, cancellationToken);
                    }
                    if (saleItem.ResizeAddWeight > 0)
                    {
                        var availableScrap = await _unitOfWork.Repository<ScrapVaultTransaction>().Query()
                            .Where(x => x.Karat == item.Karat && x.Purity == item.Purity)
                            .SumAsync(x => x.Weight, cancellationToken);
                        if (saleItem.ResizeAddWeight > availableScrap)
                            throw new InvalidOperationException($"لا يوجد ذهب كسر كافي في الخزنة لتكبير القطعة! المتوفر: {availableScrap:N3} غرام من عيار {item.Karat}K.");
                        // Adding weight mirrors the cut case, e.g. 10 g net with 0.5 g added
                        // scales a purchase price of 1,000 to 1,050, but only after the vault is
                        // shown to hold enough scrap.
                        var newNetWeight = item.NetWeight + saleItem.ResizeAddWeight;
                        decimal? newPurchasePrice = (item.NetWeight > 0 && item.PurchasePrice > 0)
                            ? GoldHelper.RoundMonetaryValue((item.PurchasePrice * (newNetWeight / item.NetWeight)), 2)
                            : null;
                        item.UpdateDetails(item.GrossWeight + saleItem.ResizeAddWeight, newNetWeight, null, null, null, null, null, newPurchasePrice, null, null, null, null);

                        var scrapEntry = new ScrapVaultTransaction(item.Karat, item.Purity, -saleItem.ResizeAddWeight, "اضافة ذهب للقياس", item.Barcode);
                        await _unitOfWork.Repository<ScrapVaultTransaction>().AddAsync(scrapEntry);
                        causedScrapLogIds.Add(scrapEntry.Id);
                        await _accountingEngine.RecordInventoryWeightAdjustmentAsync(item, saleItem.ResizeAddWeight, item.Karat, item.Purity, true, "فاتورة: " + invoiceNumber, cancellationToken);
                    }

                    // Called after any resize, so the line is priced from the updated weights.
                    invoice.AddItem(item, marketPricePerGram, _goldPriceService.VatRate, laborPerGram);
                }

                // One audit log per sold line, keyed by the invoice number and linking the scrap
                // rows this line caused.
                var movement = InvoiceStockMovementLog.Capture(InvoiceStockMovementLog.SaleKind, item, beforeSale, causedScrapLogIds);
                await _unitOfWork.Repository<AuditLog>().AddAsync(InvoiceStockMovementLog.ToAuditLog(invoiceNumber, movement));
            }

            // Apply header-level discount with policy limits
            if (request.DiscountAmount > 0)
            {
                // The discount limit is judged against the sum of the gold, labor, stone and
                // profit-margin totals of all lines, before the discount is applied.
                var subtotalBeforeDiscount = invoice.TotalGoldValue + invoice.TotalLabor + invoice.TotalStones + invoice.TotalProfitMargin;
                SaleDiscountPolicy.EnsureAllowed(_auth, request.DiscountAmount, subtotalBeforeDiscount);
                invoice.ApplyDiscount(request.DiscountAmount);
            }

            // Calculate rounding difference
            invoice.CalculateRoundingDifference();

            // Apply header-level allowance (e.g. for Currency or Scrap trade-ins) with cap
            if (request.AllowanceAmount > 0)
            {
                // The allowance may not exceed half of the grand total read after the discount and
                // rounding step, e.g. at most 500,000 on a grand total of 1,000,000.
                var maxAllowed = invoice.GrandTotal * 0.5m;
                if (request.AllowanceAmount > maxAllowed)
                {
                    throw new InvalidOperationException($"السماحية ({request.AllowanceAmount:N2}) تتجاوز الحد الأقصى المسموح ({maxAllowed:N2}).");
                }
                // Allowance is tracked in composite payment logic and as scrap/currency additions.
                // We don't apply it as negative discount here to avoid double-counting with RecordSalesInvoiceAsync.
            }

            // Process adjusted scrap accounting
            decimal totalScrapWeight = 0m;
            decimal totalScrapValue = 0m;
            int? lastScrapKarat = null;
            // Defaults used when no scrap line is counted. Each counted line overwrites them, so
            // only the last line's karat and purity reach the composite entry, while weight and
            // value are totals over all lines.
            decimal lastScrapPurity = 875m;

            // One ledger line per counted scrap payment, carrying its own karat, purity, weight
            // and, for tray scrap, the target account.
            var scrapLedgerLines = new List<ScrapLedgerLine>();

            if (request.ScrapPayments != null)
            {
                foreach (var sp in request.ScrapPayments)
                {
                    if (sp.Weight <= 0) continue;

                    // A purity of zero or less falls back to the standard purity for the karat.
                    decimal spPurity = sp.Purity > 0 ? sp.Purity : GoldHelper.GetPurity(sp.Karat);

                    Guid? targetAccountId = null;
                    // When a tray is named, the scrap is folded into that bulk item instead of the
                    // vault. If the id is set but no bulk item is found, neither the tray nor the
                    // vault changes, and the line is still counted with no target account.
                    if (sp.TargetBulkItemId.HasValue)
                    {
                        var targetItem = await _unitOfWork.Repository<GoldItem>().GetByIdAsync(sp.TargetBulkItemId.Value);
                        if (targetItem != null && targetItem.IsBulkItem)
                        {
                            // الحماية المحاسبية: التأكد من تطابق العيار والنقاوة
                            if (targetItem.Karat != sp.Karat || Math.Abs(targetItem.Purity - spPurity) > 0.001m)
                            {
                                throw new InvalidOperationException(
                                    $"لا يمكن توجيه كسر عيار {sp.Karat} ونقاوة {spPurity:F3} " +
                                    $"إلى صينية بعيار {targetItem.Karat} ونقاوة {targetItem.Purity:F3}. " +
                                    $"يجب توجيهه إلى خزنة الكسر العامة.");
                            }

                            // The tray is snapshotted before its weights grow, so the
                            // scrap-into-tray audit entry shows both states.
                            var beforeTargetAdj = InvoiceStockMovementLog.Snapshot(targetItem);
                            // Gross and net weights both grow by the scrap weight and the piece
                            // count by the scrap pieces. Karat, purity and prices are passed back
                            // unchanged.
                            targetItem.UpdateDetails(
                                targetItem.GrossWeight + sp.Weight,
                                targetItem.NetWeight + sp.Weight,
                                targetItem.Karat,
                                targetItem.Purity,
                                targetItem.LaborCost,
                                targetItem.StoneCost,
                                targetItem.ProfitMargin,
                                targetItem.PurchasePrice,
                                null,
                                null,
                                null,
                                targetItem.PieceCount + sp.PiecesCount);

                            _unitOfWork.Repository<GoldItem>().Update(targetItem);
                            var bulkScrapMovement = InvoiceStockMovementLog.Capture(InvoiceStockMovementLog.ScrapIntoTrayKind, targetItem, beforeTargetAdj, new List<Guid>());
                            await _unitOfWork.Repository<AuditLog>().AddAsync(InvoiceStockMovementLog.ToAuditLog(invoiceNumber, bulkScrapMovement));

                            // Tray scrap is pointed at the gold inventory account, which is read
                            // without tracking, for the composite entry.
                            var bulkGoldAccount = await _unitOfWork.Repository<ChartOfAccount>().Query().AsNoTracking()
                                .FirstOrDefaultAsync(a => a.AccountCode == AccountCodes.GoldInventory, cancellationToken); // INV_BULK_GOLD
                            targetAccountId = bulkGoldAccount?.Id;
                        }
                    }
                    else
                    {
                        // Add to Global Scrap Vault (ScrapVaultTransactions)
                        var scrapEntry = new ScrapVaultTransaction(sp.Karat, spPurity, sp.Weight, "استلام كسر مبيعات", "فاتورة: " + invoiceNumber);
                        await _unitOfWork.Repository<ScrapVaultTransaction>().AddAsync(scrapEntry);
                    }

                    // Scrap is valued at the cashier's price per gram, already capped at 120% of
                    // market above.
                    totalScrapValue += (sp.Weight * sp.PricePerGram);
                    totalScrapWeight += sp.Weight;
                    lastScrapKarat = sp.Karat;
                    lastScrapPurity = spPurity;

                    scrapLedgerLines.Add(new ScrapLedgerLine(
                        Karat: sp.Karat,
                        Purity: spPurity,
                        Weight: sp.Weight,
                        TargetAccountId: targetAccountId));
                }
            }

            // Currency Payments Adjust
            decimal totalForeignCurrencyValue = 0m;
            // EUR and USD are totalled both in their own units and in converted value. Any other
            // currency code counts only toward the overall converted total.
            decimal usdTotal = 0m;
            decimal eurTotal = 0m;
            decimal eurTotalIqd = 0m;
            decimal usdTotalIqd = 0m;

            if (request.CurrencyPayments != null)
            {
                foreach (var cp in request.CurrencyPayments)
                {
                    if (cp.Amount <= 0) continue;
                    totalForeignCurrencyValue += (cp.Amount * cp.ExchangeRate);
                    if (cp.CurrencyCode == "EUR")
                    {
                        eurTotal += cp.Amount;
                        eurTotalIqd += (cp.Amount * cp.ExchangeRate);
                    }
                    else if (cp.CurrencyCode == "USD")
                    {
                        usdTotal += cp.Amount;
                        usdTotalIqd += (cp.Amount * cp.ExchangeRate);
                    }
                }
            }

            // AmountPaid is the cash part of the payment; it is reduced below when the combined
            // payments exceed the grand total.
            decimal netAmountPaid = request.AmountPaid;

            // Validate: Cash sales must be fully paid
            var totalCoveredPayment = netAmountPaid + request.AllowanceAmount;

            // Calculate Composite Value
            var totalValue = totalCoveredPayment + totalScrapValue + totalForeignCurrencyValue;
            
            // Calculate raw remaining (credit required)
            var remainingReceivable = Math.Max(0m, invoice.GrandTotal - totalValue);
            
            // For Cash payments (نقدي), require full payment to avoid unintended debt creation
            if (request.PaymentMethod == "Cash" || request.PaymentMethod == "نقدي")
            {
                // Cash sales, under either label, allow no shortfall. Other payment methods leave
                // the shortfall as a receivable, which the credit check examines.
                if (remainingReceivable > 0)
                {
                    throw new InvalidOperationException($"المبيعات النقدية يجب أن تُدفع بالكامل. المبلغ المتبقي: {remainingReceivable:N0}. استخدم طريقة دفع آجل للتقسيط.");
                }
            }

            // Whatever value we have over Invoice total is effectively a refund/change (Scrap Payments map to inventory, no cash refund here since it's recorded as inventory)
            var totalRefundToCustomerCash = Math.Max(0m, totalValue - invoice.GrandTotal);
            
            // Apply adjusted AmountPaid
            var adjustedAmountPaid = Math.Min(netAmountPaid, totalRefundToCustomerCash);
            // Overpayment is returned only out of the cash paid, up to all of it. Example: grand
            // total 900, cash 500 and scrap 600 combine to 1,100, which is 200 over, so cash drops
            // to 300 and the covered amount to 900. If scrap alone exceeds the total, cash goes to
            // zero and the excess stays in the covered amount.
            netAmountPaid -= adjustedAmountPaid;
            totalValue -= adjustedAmountPaid;

            decimal amountCovered = totalValue;
            
            // The covered amount stored here is what the credit check compares against the grand
            // total to find the deferred debt.
            invoice.SetPaymentDetails(request.PaymentMethod, amountCovered, request.InvoiceCurrency);
            
            // Accounting entry is moved to end
            
            // --- إنفاذ سقف الائتمان ---
            if (ledger != null && (ledger.CreditLimit > 0 || ledger.CreditLimitUSD > 0 || ledger.CreditLimitGold > 0))
            {
                var arAccount = await _unitOfWork.Repository<ChartOfAccount>().Query().AsNoTracking()
                    .FirstOrDefaultAsync(a => a.AccountCode == AccountCodes.AccountsReceivable, cancellationToken);

                decimal currentIqdDebt = 0m;
                decimal currentUsdDebt = 0m;
                decimal currentGoldDebt = 0m;
                if (arAccount != null)
                {
                    // The current balance is debit minus credit over every journal line on the
                    // receivables account for this ledger. Gold is normalised to 24K by purity
                    // over 1000, e.g. 10 g at 875 counts as 8.75 g. With no receivables account or
                    // no lines, all three debts stay zero.
                    var balance = await _unitOfWork.Repository<JournalEntryLine>().Query().AsNoTracking()
                        .Where(x => x.AccountId == arAccount.Id && x.EntityId == ledger.Id)
                        .GroupBy(x => x.EntityId)
                        .Select(g => new {
                            IQD = g.Sum(x => x.DebitIQD - x.CreditIQD),
                            USD = g.Sum(x => x.DebitUSD - x.CreditUSD),
                            Gold24K = g.Sum(x => x.DebitGold * x.Purity / 1000m - x.CreditGold * x.Purity / 1000m)
                        }).FirstOrDefaultAsync(cancellationToken);
                    if (balance != null)
                    {
                        currentIqdDebt = balance.IQD;
                        currentUsdDebt = balance.USD;
                        currentGoldDebt = balance.Gold24K;
                    }
                }
                // المبالغ الآجلة في هذه الفاتورة تقع ضمن العملة التي اختارها المستخدم للفاتورة
                var deferredDebtIqd = Math.Max(0m, invoice.GrandTotal - amountCovered);
                // Only the invoice currency decides where the new debt lands. IQD adds the
                // deferred amount as is, USD divides it by the dollar rate (150,000 at 1500 gives
                // 100), and any other currency adds nothing. This sale never adds gold debt.
                var newInvoiceIqdDebt = request.InvoiceCurrency == "IQD" ? deferredDebtIqd : 0m;
                // A missing or non-positive configured dollar rate falls back to 1500.
                var usdRate = (config?.UsdToIqdRate is decimal r && r > 0) ? config.UsdToIqdRate : 1500m;
                var newInvoiceUsdDebt = request.InvoiceCurrency == "USD" ? (deferredDebtIqd / usdRate) : 0m;
                var newInvoiceGoldDebt = 0m;
                
                var prospectiveIqd = currentIqdDebt + newInvoiceIqdDebt;
                var prospectiveUsd = currentUsdDebt + newInvoiceUsdDebt;
                var prospectiveGold = currentGoldDebt + newInvoiceGoldDebt;

                // A limit of zero means that unit has no limit, so it can never be breached.
                bool breachIqd = ledger.CreditLimit > 0 && prospectiveIqd > ledger.CreditLimit;
                bool breachUsd = ledger.CreditLimitUSD > 0 && prospectiveUsd > ledger.CreditLimitUSD;
                bool breachGold = ledger.CreditLimitGold > 0 && prospectiveGold > ledger.CreditLimitGold;
                
                if (breachIqd || breachUsd || breachGold)
                {
                    var alert = $"⚠️ تحذير: سقف المديونية!\n";
                    if (breachIqd) alert += $"• دينار: {prospectiveIqd:N0} / {ledger.CreditLimit:N0} د.ع (تجاوز)\n";
                    if (breachUsd) alert += $"• دولار: {prospectiveUsd:N2} / {ledger.CreditLimitUSD:N2} $\n";
                    if (breachGold) alert += $"• ذهب: {prospectiveGold:N2} / {ledger.CreditLimitGold:N2} غرام\n";
                    
                    // Only a hard limit stops the sale, with the list of breached units in the
                    // message. Otherwise the sale goes on past the breach.
                    if (ledger.HardLimitEnabled)
                    {
                        alert += $"\n❌ العملية ممنوعة (الحد الصارم مفعل).";
                        throw new InvalidOperationException(alert);
                    }
                    else
                    {
                        alert += $"\n⚠️ تم تجاوز الحد مع استمرار العملية (وضع السماح).";
                    }
                }
            }

            // Stage 3: DB Write
            
            // Insert Invoice into DB
            await _unitOfWork.Repository<Invoice>().AddAsync(invoice);

            // Stage 4: Atomic Accounting entry (Debit Gold, Debit Scrap, Debit AR, Credit Revenue, Credit VAT)
            if ((request.ScrapPayments != null && request.ScrapPayments.Count > 0) ||
                (request.CurrencyPayments != null && request.CurrencyPayments.Count > 0) ||
                request.AllowanceAmount > 0)
            {
                // The composite path is taken when either payment list has any row, even one
                // skipped as zero, or when an allowance is given. It receives the reduced cash,
                // the scrap and currency totals, the per-line scrap details, and karat 21 when no
                // scrap line was counted.
                await _accountingEngine.RecordCompositeSaleAsync(
                    invoice, 
                    netAmountPaid, 
                    totalScrapWeight, 
                    lastScrapKarat ?? 21, 
                    lastScrapPurity,
                    totalScrapValue, 
                    usdTotal, 
                    usdTotalIqd, 
                    eurTotal, 
                    eurTotalIqd, 
                    request.AllowanceAmount, 
                    cancellationToken, 
                    scrapLedgerLines);
            }
            else
            {
                // Used for sales settled only by cash or left on credit; the engine posts the
                // invoice from its own totals.
                await _accountingEngine.RecordSalesInvoiceAsync(invoice, cancellationToken);
            }

            // Save all accounting tracker lines
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            // The save before commit writes the invoice, stock, scrap, audit, sequence and
            // accounting changes together. A failure in either step is rolled back by the catch
            // below.
            await _unitOfWork.CommitTransactionAsync(cancellationToken);

            return invoice.Id;
        }
        catch (Exception)
        {
            // Rolls back and rethrows the original exception, so Handle's retry filter sees the
            // real failure type.
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            throw;
        }
    }
    /// <summary>
    /// Reads the sequence row for the prefix and the current UTC date, creates it when absent, and
    /// returns its next number. It runs inside HandleCore's Serializable transaction, and a new row
    /// or an advanced counter is only written by the handler's final save.
    /// </summary>
    private async Task<string> GenerateSequentialInvoiceNumber(string prefix, CancellationToken ct)
    {
        string dateKey = DateTime.UtcNow.ToString("yyyyMMdd");
        var sequence = await _unitOfWork.Repository<InvoiceSequence>()
            .Query()
            .FirstOrDefaultAsync(x => x.Prefix == prefix && x.DateKey == dateKey, ct);

        if (sequence == null)
        {
            // Create if doesn't exist. Note: SaveChangesAsync is called at the end of handler
            sequence = new InvoiceSequence(prefix, dateKey);
            await _unitOfWork.Repository<InvoiceSequence>().AddAsync(sequence);
        }

        return sequence.GetNextNumber();
    }

    /// <summary>
    /// Only two cases count as retryable: any optimistic concurrency failure, and a
    /// DbUpdateException whose inner chain holds a matching SQL Server error. Every other exception
    /// returns false and reaches the caller.
    /// </summary>
    internal static bool IsTransientConcurrencyOrDeadlock(Exception ex)
    {
        if (ex is DbUpdateConcurrencyException)
            return true;

        if (ex is DbUpdateException dbEx)
        {
            var innerEx = dbEx.InnerException;
            while (innerEx != null)
            {
                // The SQL exception is matched by type name and the error number by a substring of
                // its message, so no SQL client type is referenced here; the whole inner chain is
                // walked, not just the first level.
                if (innerEx.GetType().Name == "SqlException")
                {
                    var msg = innerEx.Message;
                    if (msg.Contains("3960") || msg.Contains("1205"))
                        return true;
                }
                innerEx = innerEx.InnerException;
            }
        }
        return false;
    }
}
