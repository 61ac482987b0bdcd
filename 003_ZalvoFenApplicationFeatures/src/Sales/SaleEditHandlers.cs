/*
 * Loads a sale invoice for editing and applies an edited version of it, inside a serializable
 * transaction that is retried on concurrency errors. The read path returns the invoice header and
 * its lines, enriched with product data from the gold items. The update path checks roles, the
 * daily cash closure and invoice state, then removes dropped lines and returns their stock. It
 * resizes kept lines and adds new ones at the current gold price, re-applies scrap and currency
 * payments, checks the customer's credit limit, and reverses the previous journal entries before
 * posting new ones. All writes share one unit of work and are committed together or rolled back
 * together.
 */
using MediatR;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Common;
using ZalvoFen.Application.Common;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Accounting;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Sales;

/// <summary>
/// One MediatR handler type serves both requests. The query side is read-only; the command side
/// mutates the tracked invoice, its gold items, the scrap vault, audit logs and the journal through
/// the same unit of work.
/// </summary>
public class SaleEditHandlers : IRequestHandler<GetSaleForEditQuery, SaleEditDto>, IRequestHandler<UpdateSaleCommand, Guid>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IGoldPriceService _goldPriceService;
    private readonly IAuthorizationService _auth;
    /// <summary>
    /// Posts the journal side of every stock and sale change made here: weight adjustments,
    /// shrinkage, reversals and the final sales or composite-sale entry.
    /// </summary>
    private readonly IAccountingEngine _accountingEngine;

    public SaleEditHandlers(IUnitOfWork unitOfWork, IGoldPriceService goldPriceService, IAuthorizationService auth, IAccountingEngine accountingEngine)
    {
        _unitOfWork = unitOfWork;
        _goldPriceService = goldPriceService;
        _auth = auth;
        _accountingEngine = accountingEngine;
    }

    /// <summary>
    /// Returns null when the invoice id does not exist. Only an Admin may read an invoice for
    /// editing.
    /// </summary>
    public async Task<SaleEditDto?> Handle(GetSaleForEditQuery request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(Domain.Enums.UserRole.Admin);

        // No-tracking load, because this path only builds a DTO; the invoice and its sale items
        // come back in one query.
        var invoice = await _unitOfWork.Repository<Invoice>().Query()
            .AsNoTracking()
            .Include(x => x.SaleItems)
            .FirstOrDefaultAsync(x => x.Id == request.InvoiceId, cancellationToken);

        if (invoice == null) return null;

        var goldItemIds = invoice.SaleItems.Select(x => x.GoldItemId).ToList();
        // Fetches the needed fields of every referenced gold item in one query, keyed by id,
        // instead of one lookup per line.
        var goldItemsDict = await _unitOfWork.Repository<GoldItem>().Query()
            .AsNoTracking()
            .Where(x => goldItemIds.Contains(x.Id))
            .Select(x => new { x.Id, x.ProductName, x.ItemType, x.IsBulkItem })
            .ToDictionaryAsync(x => x.Id, x => x, cancellationToken);

        var items = invoice.SaleItems.Select(x => {
            // A line whose gold item no longer exists is treated as non-bulk and gets the fixed
            // fallback labels below.
            bool isBulk = goldItemsDict.TryGetValue(x.GoldItemId, out var g) && g.IsBulkItem;
            // Blank or missing product names and item types fall back to fixed Arabic labels, so
            // the DTO never carries an empty name.
            string productName = goldItemsDict.TryGetValue(x.GoldItemId, out var p) && !string.IsNullOrWhiteSpace(p.ProductName) ? p.ProductName : "غير محدد";
            string itemType = goldItemsDict.TryGetValue(x.GoldItemId, out var t) && !string.IsNullOrWhiteSpace(t.ItemType) ? t.ItemType : "مصاغ ذهبي";
            // Pieces stays 1 for every line, bulk or not.
            int pieces = 1;
            if (isBulk && goldItemsDict.TryGetValue(x.GoldItemId, out var gb) && gb.IsBulkItem)
            {
                pieces = 1; // رقم تخميني
            }

            return new SaleEditItemDto(x.Id, x.GoldItemId, x.Barcode, productName, itemType, x.Karat, x.Purity, x.Weight, x.GoldValue, x.LaborCost, x.StoneCost, x.ProfitMargin, x.TotalAmount, isBulk, pieces, x.VatRate, x.VATAmount, x.IsReturned);
        }).ToList();

        return new SaleEditDto(
            invoice.Id,
            invoice.InvoiceNumber,
            invoice.InvoiceDate,
            invoice.CustomerName,
            invoice.CustomerPhone,
            invoice.CustomerId,
            invoice.PaymentMethod,
            invoice.AmountPaid,
            invoice.InvoiceCurrency,
            invoice.DiscountAmount,
            invoice.GrandTotal,
            invoice.TotalVAT,
            items);
    }

    /// <summary>
    /// Runs HandleCore up to three times inside the loop. On the first two attempts, a failure that
    /// IsConcurrencyException recognises is swallowed and the whole edit is rerun from the start;
    /// any other exception, or one on the last attempt, propagates. Each attempt reloads the
    /// invoice, because HandleCore detaches everything after a commit and rolls back on failure.
    /// </summary>
    public async Task<Guid> Handle(UpdateSaleCommand request, CancellationToken cancellationToken)
    {
        const int maxRetries = 3;

        for (var retry = 0; retry < maxRetries; retry++)
        {
            try
            {
                return await HandleCore(request, cancellationToken);
            }
            catch (Exception ex) when (retry < maxRetries - 1 && IsConcurrencyException(ex))
            {
                continue;
            }
        }

        return await HandleCore(request, cancellationToken);
    }

    /// <summary>
    /// Recognises EF Core optimistic-concurrency failures directly. For a DbUpdateException it
    /// walks the whole inner-exception chain, matching the provider exception by type name and
    /// checking its message text for the two error codes, so no compile-time reference to the SQL
    /// client type is needed.
    /// </summary>
    private static bool IsConcurrencyException(Exception ex)
    {
        // کد 3960: Snapshot isolation — داده تغییر کرده است
        // کد 1205: Deadlock
        if (ex is Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException) return true;
        if (ex is Microsoft.EntityFrameworkCore.DbUpdateException dbEx)
        {
            for (var inner = dbEx.InnerException; inner != null; inner = inner.InnerException)
            {
                // Microsoft.Data.SqlClient.SqlException has a .Number property
                if (inner.GetType().Name == "SqlException")
                {
                    var msg = inner.Message;
                    if (msg.Contains("3960") || msg.Contains("1205")) return true;
                }
            }
        }
        return false;
    }

    private async Task<Guid> HandleCore(UpdateSaleCommand request, CancellationToken cancellationToken)
    {
        // The role and input checks run before the transaction opens, so a rejected request never
        // takes database locks.
        _auth.RequireRole(Domain.Enums.UserRole.Admin);

        // Zero is allowed for all three amounts; only negative values are rejected.
        if (request.AmountPaid < 0 || request.DiscountAmount < 0 || request.AllowanceAmount < 0)
            throw new InvalidOperationException("لا يمكن أن تكون المبالغ سالبة.");

        // تداخل مع اقفال الصندوق: منع تعديل فاتورة البيع في يوم مغلق
        if (await DailyClosureGuard.IsTodayClosedAsync(_unitOfWork, cancellationToken))
            throw new InvalidOperationException("لا يمكن تعديل المبيعات لأن الصندوق مغلق لهذا اليوم.");

        // Serializable isolation blocks concurrent edits of the same invoice and stock rows; the
        // deadlocks this can cause are exactly what the retry loop in Handle catches.
        await _unitOfWork.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken);
        try
        {
            // Tracked load with sale items, because the invoice, its lines and their totals are
            // changed in place and saved at the end.
            var invoice = await _unitOfWork.Repository<Invoice>().Query()
                .Include(x => x.SaleItems)
                .FirstOrDefaultAsync(x => x.Id == request.InvoiceId, cancellationToken);

            if (invoice == null) throw new InvalidOperationException("الفاتورة غير موجودة.");

            // Snapshot of line ids before any change; near the end it tells which InvoiceItems
            // were created by this edit and must be added to the repository explicitly.
            var originalSaleItemIds = invoice.SaleItems.Select(x => x.Id).ToHashSet();

            // چک حفاظتی: فاتورهایی که در گزارش Z صندوق ثبت شده‌اند قابل ویرایش نیستند
            if (invoice.IsIncludedInZReport)
                throw new InvalidOperationException("لا يمكن تعديل فاتورة تم ضمها إلى تقرير الصندوق (Z Report) لهذا اليوم.");

            // چک حفاظتی: فاتورهای حاوی آیتم برگشتی قابل ویرایش نیستند
            if (invoice.IsReturned || invoice.SaleItems.Any(x => x.IsReturned))
                throw new InvalidOperationException("لا يمكن تعديل فاتورة تحتوي عناصر مرتجعة. استخدم شاشة المرتجعات.");

            // چک حفاظتی: اگر روی فاتورة فروش، پرداخت بعدی ثبت شده (تخصیص مقابل بدهی)، ويرایش ممنوع است
            bool hasAdditionalPayments = await _unitOfWork.Repository<InvoicePaymentAllocation>().Query()
                .AnyAsync(a => a.InvoiceId == invoice.Id, cancellationToken);
            // Any payment allocation against this invoice, recorded after the sale, blocks the
            // edit, because changing the totals would leave those allocations inconsistent.
            if (hasAdditionalPayments)
                throw new InvalidOperationException("لا يمكن تعديل فاتورة سُددت عليها دفعات لاحقة من شاشة ديون الزبائن. ألغِ تلك الدفعات أولاً.");

            // Gold items are matched by GoldItemId, not by sale-line id: a request item whose id
            // was already on the invoice counts as a kept line, and any other id counts as a new
            // sale.
            var oldItemIds = invoice.SaleItems.Select(x => x.GoldItemId).Distinct().ToList();
            var requestItemIds = request.Items.Select(x => x.ItemId).Distinct().ToList();

            // Union of old and requested gold item ids, so that one query covers items being
            // returned, kept and newly sold.
            var allIds = oldItemIds.Concat(requestItemIds).Distinct().ToList();

            // واکشی یکجای آیتم‌ها (به جای GetByIdAsync در حلقه) تا جلوگیری از N+1 رفت و برگشت به دیتابیس
            var goldItemsDict = await _unitOfWork.Repository<GoldItem>().Query()
                .Where(x => allIds.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, cancellationToken);

            var requestIdsSet = new HashSet<Guid>(requestItemIds);
            // Iterates over a copy because RemoveItem changes invoice.SaleItems during the loop.
            foreach (var saleItem in invoice.SaleItems.ToList())
            {
                if (!requestIdsSet.Contains(saleItem.GoldItemId))
                {
                    invoice.RemoveItem(saleItem);
                    if (goldItemsDict.TryGetValue(saleItem.GoldItemId, out var item))
                    {
                        // A bulk item gets back the removed weight, with a piece count estimated
                        // from its average piece weight. Example: NetWeight 20 g over 10 pieces
                        // gives 2 g per piece; a removed line of 6.4 g restocks round(3.2) = 3
                        // pieces. The count is never below 1, and stays 1 when the item has no
                        // pieces or no weight recorded.
                        if (item.IsBulkItem)
                        {
                            int piecesToRestock = 1;
                            if (item.PieceCount > 0 && item.NetWeight > 0)
                            {
                                decimal avgPieceGram = item.NetWeight / item.PieceCount;
                                if (avgPieceGram > 0)
                                    piecesToRestock = Math.Max(1, (int)Math.Round(saleItem.Weight / avgPieceGram));
                            }
                            // A bulk item already marked Sold cannot take stock back, and
                            // the whole edit is aborted.
                            if (item.LocationStatus != Domain.Enums.LocationStatus.Sold)
                            {
                                // بازگشت وزن به خزانه از طریق متد Domain.
                                // اگر کالا بعداً از طریق فاکتور دیگر کلاً فروخته شده باشد، ممنوع می‌شود.
                                item.AddBulkRestock(piecesToRestock, saleItem.Weight, saleItem.Weight, 0, 0, true);
                            }
                            else
                            {
                                // Throwing here rolls back the whole transaction, including lines
                                // already removed earlier in this loop.
                                throw new InvalidOperationException($"لا يمكن إرجاع الصنف {saleItem.Barcode} إلى المخزن لأنه تم بيعه بالكامل.");
                            }
                        }
                        else
                        {
                            // A unique piece simply goes back to the vault status; its weights are
                            // left as they were.
                            item.UpdateStatus(Domain.Enums.LocationStatus.InVault);
                        }
                    }
                }
            }

            // Built from the ids before removal, but only requested ids reach the check below, so
            // it only ever matches lines that were kept.
            var originalGoldItemIds = new HashSet<Guid>(oldItemIds);

            // Built after the removal loop, so it holds only kept lines; when one gold item has
            // several lines, the first non-returned line is chosen.
            var originalSaleItemsDict = invoice.SaleItems
                .GroupBy(x => x.GoldItemId)
                .ToDictionary(g => g.Key, g => g.FirstOrDefault(x => !x.IsReturned) ?? g.First());

            // One VAT rate is read once and applied to every new line of this edit.
            var vatRate = _goldPriceService.VatRate;

            foreach (var reqItem in request.Items)
            {
                // Kept lines are not re-priced. Only a requested cut or addition recalculates
                // them, through ApplyResizeToKeptItemAsync; without a resize the line keeps its
                // original price.
                if (originalGoldItemIds.Contains(reqItem.ItemId))
                {
                    if ((reqItem.ResizeCutWeight > 0m || reqItem.ResizeAddWeight > 0m) && goldItemsDict.TryGetValue(reqItem.ItemId, out var bucketItem) && originalSaleItemsDict.TryGetValue(reqItem.ItemId, out var saleItem) && saleItem != null)
                    {
                        await ApplyResizeToKeptItemAsync(bucketItem, saleItem, reqItem, invoice.InvoiceNumber, cancellationToken);
                    }
                    // آیتم همان آیتم قبلی است و نیازی به افزودن مجدد به فاکتور نیست
                    continue;
                }

                if (!goldItemsDict.TryGetValue(reqItem.ItemId, out var item))
                    throw new InvalidOperationException($"الصنف {reqItem.ItemId} غير موجود.");

                // A Sold status means another sale took the piece after the form was loaded; the
                // edit fails instead of selling it twice.
                if (item.LocationStatus == Domain.Enums.LocationStatus.Sold)
                    throw new InvalidOperationException($"هذه القطعة ({item.Barcode}) تم بيعها من جهاز آخر!");

                // New items must be InVault or InShowroom.
                if (item.LocationStatus != Domain.Enums.LocationStatus.InVault &&
                    item.LocationStatus != Domain.Enums.LocationStatus.InShowroom)
                    throw new InvalidOperationException($"الصنف {item.Barcode} في حالة غير صالحة للبيع: {item.LocationStatus}");

                // New lines are always priced at the live per-gram price for the item's karat, not
                // at the invoice's original price.
                decimal realTimeGoldPrice = await _goldPriceService.GetCurrentPricePerGramAsync(item.Karat);

                if (reqItem.IsBulkItem)
                {
                    // Weight charged to the customer after resizing. Example: 10 g sold, 0.5 g
                    // cut, 0 g added gives 9.5 g.
                    var resizedWeight = reqItem.WeightSold - reqItem.ResizeCutWeight + reqItem.ResizeAddWeight;
                    if (reqItem.ResizeCutWeight > 0)
                    {
                        // Cut gold enters the scrap vault as a positive weight, and the item's
                        // inventory value is reduced by the same weight.
                        await _unitOfWork.Repository<ScrapVaultTransaction>().AddAsync(new ScrapVaultTransaction(item.Karat, item.Purity, reqItem.ResizeCutWeight, "قص ذهب للقياس", item.Barcode));
                        await _accountingEngine.RecordInventoryWeightAdjustmentAsync(item, -reqItem.ResizeCutWeight, item.Karat, item.Purity, true, $"فاتورة: {invoice.InvoiceNumber}", cancellationToken);
                    }
                    if (reqItem.ResizeAddWeight > 0)
                    {
                        // Available scrap is the signed sum of every vault transaction of the same
                        // karat and purity: receipts are positive, withdrawals negative.
                        var availableScrap = await _unitOfWork.Repository<ScrapVaultTransaction>().Query()
                            .Where(x => x.Karat == item.Karat && x.Purity == item.Purity)
                            .SumAsync(x => x.Weight, cancellationToken);
                        if (reqItem.ResizeAddWeight > availableScrap)
                        {
                            throw new InvalidOperationException($"لا يوجد ذهب كسر كافي في الخزنة لتكبير القطعة! المتوفر: {availableScrap:N3} غرام من عيار {item.Karat}K.");
                        }
                        await _unitOfWork.Repository<ScrapVaultTransaction>().AddAsync(new ScrapVaultTransaction(item.Karat, item.Purity, -reqItem.ResizeAddWeight, "اضافة ذهب للقياس", item.Barcode));
                        await _accountingEngine.RecordInventoryWeightAdjustmentAsync(item, reqItem.ResizeAddWeight, item.Karat, item.Purity, true, $"فاتورة: {invoice.InvoiceNumber}", cancellationToken);
                    }

                    // A labour cost per gram sent with the request overrides the item's stored
                    // labour cost.
                    var laborCostPerGram = reqItem.AdjustedLaborCost ?? item.LaborCost;

                    decimal finalGoldValue = resizedWeight * realTimeGoldPrice;
                    // Labour is charged on the resized weight, plus any flat resize labour from
                    // the request.
                    decimal finalLaborCost = (laborCostPerGram * resizedWeight) + reqItem.ResizeLaborCost;
                    decimal stoneCost = item.StoneCost;

                    var finalSubTotal = GoldHelper.RoundMonetaryValue(
                        finalGoldValue + finalLaborCost + stoneCost + item.ProfitMargin, 2);

                    // Converts net weight sold to gross weight using the item's gross-to-net
                    // ratio. Example: gross 12 g, net 10 g, 5 g sold gives 6 g gross; without a
                    // gross weight the net weight is used.
                    decimal grossWeightSold = item.GrossWeight > 0 ? reqItem.WeightSold * (item.GrossWeight / item.NetWeight) : reqItem.WeightSold;
                    // The stock is reduced by the original WeightSold, not the resized weight,
                    // because resizing was already booked through the scrap entries above. Any
                    // positive leftover weight the domain method returns is booked as shrinkage.
                    var shrinkage = item.DeductBulkSale(reqItem.PiecesSold, grossWeightSold, reqItem.WeightSold).leftoverWeight;
                    if (shrinkage > 0)
                        await _accountingEngine.RecordInventoryShrinkageAsync(item, shrinkage, cancellationToken, null);

                    invoice.AddBulkItem(item, reqItem.PiecesSold, resizedWeight, finalGoldValue, finalLaborCost, stoneCost, finalSubTotal, vatRate);
                }
                else
                {
                    if (reqItem.ResizeCutWeight > 0)
                    {
                        // A cut on a unique piece changes the item itself. Its purchase price is
                        // scaled by the new weight ratio; example: price 1000 at 10 g with a 1 g
                        // cut gives 1000 × 9/10 = 900. With no weight or no price, null is passed
                        // for the cost.
                        decimal resizedWeight = item.NetWeight - reqItem.ResizeCutWeight;
                        decimal? resizedCost = item.NetWeight > 0 && item.PurchasePrice > 0
                            ? GoldHelper.RoundMonetaryValue(item.PurchasePrice * (resizedWeight / item.NetWeight), 2)
                            : null;
                        item.UpdateDetails(item.GrossWeight - reqItem.ResizeCutWeight, resizedWeight, null, null, null, null, null, resizedCost);
                        await _unitOfWork.Repository<ScrapVaultTransaction>().AddAsync(new ScrapVaultTransaction(item.Karat, item.Purity, reqItem.ResizeCutWeight, "قص قياس مباع", item.Barcode));
                        await _accountingEngine.RecordInventoryWeightAdjustmentAsync(item, -reqItem.ResizeCutWeight, item.Karat, item.Purity, true, $"فاتورة: {invoice.InvoiceNumber}", cancellationToken);
                    }
                    if (reqItem.ResizeAddWeight > 0)
                    {
                        var availableScrap = await _unitOfWork.Repository<ScrapVaultTransaction>().Query()
                            .Where(x => x.Karat == item.Karat && x.Purity == item.Purity)
                            .SumAsync(x => x.Weight, cancellationToken);
                        if (reqItem.ResizeAddWeight > availableScrap)
                        {
                            throw new InvalidOperationException($"لا يوجد ذهب كسر كافي في الخزنة لتكبير القطعة! المتوفر: {availableScrap:N3} غرام من عيار {item.Karat}K.");
                        }
                        // The addition is scaled the same way: 10 g plus 2 g at price 1000 gives
                        // 1200.
                        decimal additionWeight = item.NetWeight + reqItem.ResizeAddWeight;
                        decimal? additionCost = item.NetWeight > 0 && item.PurchasePrice > 0
                            ? GoldHelper.RoundMonetaryValue(item.PurchasePrice * (additionWeight / item.NetWeight), 2)
                            : null;
                        item.UpdateDetails(item.GrossWeight + reqItem.ResizeAddWeight, additionWeight, null, null, null, null, null, additionCost);
                        await _unitOfWork.Repository<ScrapVaultTransaction>().AddAsync(new ScrapVaultTransaction(item.Karat, item.Purity, -reqItem.ResizeAddWeight, "اضافة ذهب للقياس", item.Barcode));
                        await _accountingEngine.RecordInventoryWeightAdjustmentAsync(item, reqItem.ResizeAddWeight, item.Karat, item.Purity, true, $"فاتورة: {invoice.InvoiceNumber}", cancellationToken);
                    }

                    // AddItem prices the line from the item's current, possibly resized, weights
                    // and the live gold price.
                    invoice.AddItem(item, realTimeGoldPrice, vatRate, reqItem.AdjustedLaborCost);
                }
            }

            // Totals must be rebuilt from the final set of lines before the discount check, which
            // reads them.
            invoice.RebuildTotalsFromItems();

            if (request.DiscountAmount > 0)
            {
                // The discount limit is measured against the pre-VAT subtotal of gold, labour and
                // stones.
                var subTotal = invoice.TotalGoldValue + invoice.TotalLabor + invoice.TotalStones;
                SaleDiscountPolicy.EnsureAllowed(_auth, request.DiscountAmount, subTotal);
                invoice.ApplyDiscount(request.DiscountAmount);
            }

            // These accumulate across all scrap payments. Karat and purity end up holding the
            // values of the last payment processed; the initial purity value is kept only when
            // there are none.
            decimal scrapValue = 0m, totalScrapWeight = 0m; int? scrapKarat = null; decimal scrapPurity = 875m;
            var scrapLines = new List<ScrapLedgerLine>();
            // Scrap that the previous version put into trays is taken back out first, as
            // cancelling the invoice would, so each edit adds it to a tray only once.
            var oldTrayScrapLogs = await _unitOfWork.Repository<AuditLog>().Query()
                .Where(x => x.TableName == InvoiceStockMovementLog.TableName && x.ActionType == invoice.InvoiceNumber)
                .ToListAsync(cancellationToken);
            // Only scrap-into-tray movements are undone and soft-deleted; log entries of other
            // kinds are skipped and left untouched.
            foreach (var log in oldTrayScrapLogs)
            {
                var movement = InvoiceStockMovementLog.Parse(log);
                if (movement?.Kind != InvoiceStockMovementLog.ScrapIntoTrayKind) continue;
                var tray = await _unitOfWork.Repository<GoldItem>().GetByIdAsync(movement.ItemId);
                if (tray != null) CancelSalesInvoiceHandler.RestoreTray(tray, movement);
                log.SoftDelete();
                _unitOfWork.Repository<AuditLog>().Update(log);
            }
            // Each scrap payment with positive weight goes either into the chosen bulk tray or,
            // when no tray is named, into the general scrap vault.
            if (request.ScrapPayments != null)
            {
                foreach (var sp in request.ScrapPayments)
                {
                    if (sp.Weight <= 0) continue;
                    // A missing or zero purity is derived from the karat.
                    decimal purity = sp.Purity > 0 ? sp.Purity : GoldHelper.GetPurity(sp.Karat);
                    Guid? targetAccountId = null;
                    if (sp.TargetBulkItemId.HasValue)
                    {
                        var target = await _unitOfWork.Repository<GoldItem>().GetByIdAsync(sp.TargetBulkItemId.Value);
                        // A target that is missing or not a bulk item receives no weight, and its
                        // line carries no target account.
                        if (target is { IsBulkItem: true })
                        {
                            // Karat must match exactly and purity within 0.001; example: 875
                            // against 875.0005 passes, 875 against 875.01 throws.
                            if (target.Karat != sp.Karat || Math.Abs(target.Purity - purity) > 0.001m)
                                throw new InvalidOperationException($"لا يمكن توجيه كسر عيار {sp.Karat} ونقاوة {purity:F3} إلى صينية بعيار {target.Karat} ونقاوة {target.Purity:F3}. يجب توجيهه إلى خزنة الكسر العامة.");
                            // The before-snapshot and the audit log written below let a later edit
                            // or cancellation restore the tray exactly through RestoreTray.
                            var beforeTarget = InvoiceStockMovementLog.Snapshot(target);
                            target.UpdateDetails(grossWeight: target.GrossWeight + sp.Weight, netWeight: target.NetWeight + sp.Weight, karat: target.Karat, purity: target.Purity, laborCost: target.LaborCost, stoneCost: target.StoneCost, profitMargin: target.ProfitMargin, purchasePrice: target.PurchasePrice, pieceCount: target.PieceCount + sp.PiecesCount);
                            _unitOfWork.Repository<GoldItem>().Update(target);
                            await _unitOfWork.Repository<AuditLog>().AddAsync(InvoiceStockMovementLog.ToAuditLog(invoice.InvoiceNumber,
                                InvoiceStockMovementLog.Capture(InvoiceStockMovementLog.ScrapIntoTrayKind, target, beforeTarget, new List<Guid>())));
                            // Scrap placed in a tray is booked to the gold inventory account;
                            // vault scrap leaves this null.
                            targetAccountId = (await _unitOfWork.Repository<ChartOfAccount>().Query().AsNoTracking().FirstOrDefaultAsync(a => a.AccountCode == AccountCodes.GoldInventory, cancellationToken))?.Id;
                        }
                    }
                    else
                    {
                        await _unitOfWork.Repository<ScrapVaultTransaction>().AddAsync(new ScrapVaultTransaction(sp.Karat, purity, sp.Weight, "استلام كسر مبيعات", $"فاتورة: {invoice.InvoiceNumber}"));
                    }
                    scrapValue += (sp.Weight * sp.PricePerGram);
                    totalScrapWeight += sp.Weight;
                    scrapKarat = sp.Karat;
                    scrapPurity = purity;
                    scrapLines.Add(new ScrapLedgerLine(sp.Karat, purity, sp.Weight, targetAccountId));
                }
            }

            decimal actualCurrencyCashIqd = 0m;
            decimal totalUsdPaid = 0m;
            decimal totalEurPaid = 0m;
            decimal usdInIqd = 0m;
            decimal eurInIqd = 0m;
            
            if (request.CurrencyPayments != null)
            {
                foreach (var cp in request.CurrencyPayments)
                {
                    if (cp.Amount <= 0) continue;

                    // Every foreign payment is converted to the invoice base amount at its own
                    // rate, but only EUR and USD are also totalled separately for the composite
                    // journal entry.
                    actualCurrencyCashIqd += cp.Amount * cp.ExchangeRate;

                    if (cp.CurrencyCode == "EUR")
                    {
                        totalEurPaid += cp.Amount;
                        eurInIqd += cp.Amount * cp.ExchangeRate;
                    }
                    else if (cp.CurrencyCode == "USD")
                    {
                        totalUsdPaid += cp.Amount;
                        usdInIqd += cp.Amount * cp.ExchangeRate;
                    }
                }
            }

            decimal totalToAdd = request.AmountPaid + request.AllowanceAmount;
            // Cash, allowance, scrap value and converted currency together make up the amount
            // paid, capped at the grand total. Example: grand total 1,000,000, with 600,000 cash,
            // 200,000 scrap and 100 USD at 1450 (145,000), gives 945,000 paid and 55,000
            // remaining.
            decimal actualCash = totalToAdd + scrapValue + actualCurrencyCashIqd;
            if (actualCash > invoice.GrandTotal) actualCash = invoice.GrandTotal;

            decimal remainingAmount = Math.Max(0, invoice.GrandTotal - actualCash);

            // Both the English and the Arabic label for the cash method are accepted; either one
            // requires a remaining amount of zero.
            if (request.PaymentMethod == "Cash" || request.PaymentMethod == "نقدي")
            {
                if (remainingAmount > 0)
                    throw new InvalidOperationException($"المبيعات النقدية يجب أن تُدفع بالكامل. المبلغ المتبقي: {remainingAmount:N0}. استخدم طريقة دفع آجل للتقسيط.");
            }

            // Stores the capped amount, so the invoice never shows more paid than its grand total.
            invoice.SetPaymentDetails(request.PaymentMethod, actualCash, request.InvoiceCurrency);

            // --- Debt Limit Validation (fail-fast before writing) ---
            var customerNameTrimmed = (request.CustomerName ?? "").Trim();
            CustomerLedger? ledger = null;
            if (!string.IsNullOrWhiteSpace(customerNameTrimmed))
            {
                // A customer is matched by trimmed name, and also by phone only when the request
                // gives one.
                ledger = await _unitOfWork.Repository<CustomerLedger>().Query().FirstOrDefaultAsync(l => l.CustomerName == customerNameTrimmed && (string.IsNullOrWhiteSpace(request.CustomerPhone) || l.PhoneNumber == (request.CustomerPhone ?? "").Trim()), cancellationToken);
            }
            // The limit is checked only when the customer has at least one limit set and part of
            // the invoice is left unpaid.
            if (ledger != null && (ledger.CreditLimit > 0 || ledger.CreditLimitUSD > 0 || ledger.CreditLimitGold > 0) && remainingAmount > 0)
            {
                decimal currentIqdBalance = 0, currentUsdBalance = 0, currentGoldBalance = 0;
                var arAccount = await _unitOfWork.Repository<ChartOfAccount>().Query().AsNoTracking().FirstOrDefaultAsync(a => a.AccountCode == AccountCodes.AccountsReceivable, cancellationToken);
                if (arAccount != null)
                {
                    // The receivable balance excludes journal lines of this invoice and of its
                    // reversal, so the version being replaced is not counted against the limit.
                    // Gold is converted to 24K equivalent through purity per thousand.
                    var existingBalance = await _unitOfWork.Repository<JournalEntryLine>().Query().AsNoTracking()
                        .Where(x => x.AccountId == arAccount.Id && x.EntityId == ledger.Id && x.JournalEntry.ReferenceNumber != invoice.InvoiceNumber && x.JournalEntry.ReferenceNumber != "Reversal of " + invoice.InvoiceNumber)
                        .GroupBy(x => x.EntityId)
                        .Select(g => new { 
                            IQD = g.Sum(x => x.DebitIQD - x.CreditIQD),
                            USD = g.Sum(x => x.DebitUSD - x.CreditUSD),
                            Gold24K = g.Sum(x => (x.DebitGold * x.Purity) / 1000m - (x.CreditGold * x.Purity) / 1000m)
                        })
                        .FirstOrDefaultAsync(cancellationToken);
                    // A credit balance (negative) is clamped to zero, so it never offsets the new
                    // debt.
                    currentIqdBalance = existingBalance != null ? Math.Max(0, existingBalance.IQD) : 0;
                    currentUsdBalance = existingBalance != null ? Math.Max(0, existingBalance.USD) : 0;
                    currentGoldBalance = existingBalance != null ? Math.Max(0, existingBalance.Gold24K) : 0;
                }

                // دریافت نرخ تبدیل دلار
                var sysConfig = await _unitOfWork.Repository<AppConfiguration>().Query().FirstOrDefaultAsync(cancellationToken);
                // The configured rate is used when present and positive; otherwise a fixed
                // fallback rate applies.
                decimal usdRate = sysConfig != null && sysConfig.UsdToIqdRate > 0 ? sysConfig.UsdToIqdRate : 1500m;

                // The unpaid amount counts against the IQD limit or the USD limit, depending on
                // the invoice currency.
                decimal newIqdAmount = request.InvoiceCurrency == "IQD" ? remainingAmount : 0;
                decimal newUsdAmount = request.InvoiceCurrency == "USD" ? (remainingAmount / usdRate) : 0; // نرخ فعلی ارز

                bool iqdExceeded = ledger.CreditLimit > 0 && (currentIqdBalance + newIqdAmount) > ledger.CreditLimit;
                bool usdExceeded = ledger.CreditLimitUSD > 0 && (currentUsdBalance + newUsdAmount) > ledger.CreditLimitUSD;
                bool goldExceeded = ledger.CreditLimitGold > 0 && (currentGoldBalance > ledger.CreditLimitGold);

                // An exceeded limit blocks the edit only when the hard limit is enabled; otherwise
                // this block does nothing further.
                if ((iqdExceeded || usdExceeded || goldExceeded) && ledger.HardLimitEnabled)
                {
                    throw new InvalidOperationException($"⚠️ لا يمكن إتمام العملية. لقد تجاوز الزبون سقف الدين المسموح به (الحد الصارم مفعل).");
                }
            }
            // --- End Debt Limit Validation ---

            // ابتدا قیود حسابداری قبلی این فاتورة معکوس می‌شوند
            var oldInvoiceEntries = await _unitOfWork.Repository<JournalEntry>().Query().Where(x => x.ReferenceNumber == invoice.InvoiceNumber && (x.Source == "Sales" || x.Source == "CompositeSale")).Select(x => x.Id).ToListAsync(cancellationToken);
            // Every earlier Sales or CompositeSale entry for this invoice number is reversed
            // before the new entry is posted, so the ledger keeps the history and the net effect
            // is only the new version.
            foreach (var eid in oldInvoiceEntries) await _accountingEngine.ReverseJournalEntryAsync(eid, "تعديل فاتورة المبيعات " + invoice.InvoiceNumber, cancellationToken);

            // Scrap receipts from earlier saves of this invoice carry this reference and type;
            // they are soft-deleted because the scrap payments above were recorded again.
            var oldScrapTx = await _unitOfWork.Repository<ScrapVaultTransaction>().Query().Where(x => x.Reference == $"فاتورة: {invoice.InvoiceNumber}" && x.TransactionType == "استلام كسر مبيعات").ToListAsync(cancellationToken);
            foreach (var tx in oldScrapTx) { tx.SoftDelete(); _unitOfWork.Repository<ScrapVaultTransaction>().Update(tx); }

            // ── ثبت حسابداری با رعایت پرداخت‌ها و تبدیل ارز ──
            if ((request.ScrapPayments != null && request.ScrapPayments.Count > 0) || (request.CurrencyPayments != null && request.CurrencyPayments.Count > 0) || request.AllowanceAmount > 0)
                await _accountingEngine.RecordCompositeSaleAsync(invoice, request.AmountPaid, totalScrapWeight, scrapKarat ?? 21, scrapPurity, scrapValue, totalUsdPaid, usdInIqd, totalEurPaid, eurInIqd, request.AllowanceAmount, cancellationToken, scrapLines);
            else
                await _accountingEngine.RecordSalesInvoiceAsync(invoice, cancellationToken);

            // Lines created in this edit are not in the original id set and are added to the
            // repository explicitly so they are inserted on save.
            foreach (var item in invoice.SaleItems.Where(x => !originalSaleItemIds.Contains(x.Id)))
            {
                await _unitOfWork.Repository<InvoiceItem>().AddAsync(item);
            }

            // Save comes before commit, so every change written above is part of the same
            // serializable transaction.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            await _unitOfWork.CommitTransactionAsync(cancellationToken);
            // Detaching after commit stops tracked entities from this edit leaking into later work
            // on the same unit of work.
            _unitOfWork.DetachAll();
            return invoice.Id;
        }
        catch
        {
            // A failed rollback is ignored so that the original exception, which the retry filter
            // inspects, is the one rethrown.
            try { await _unitOfWork.RollbackTransactionAsync(cancellationToken); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Resizes a line that stays on the invoice. It books the scrap and inventory movements, then
    /// re-prices the line at the current gold price and VAT rate and writes the result into the
    /// existing sale item through ApplyResize.
    /// </summary>
    private async Task ApplyResizeToKeptItemAsync(GoldItem item, InvoiceItem saleItem, SaleItemRequest reqItem, string invoiceNumber, CancellationToken cancellationToken)
    {
        if (reqItem.ResizeCutWeight > 0)
        {
            await _unitOfWork.Repository<ScrapVaultTransaction>().AddAsync(new ScrapVaultTransaction(item.Karat, item.Purity, reqItem.ResizeCutWeight, "قص قياس مباع", item.Barcode));
            await _accountingEngine.RecordInventoryWeightAdjustmentAsync(item, -reqItem.ResizeCutWeight, item.Karat, item.Purity, true, $"فاتورة: {invoiceNumber}", cancellationToken);
        }
        if (reqItem.ResizeAddWeight > 0)
        {
            var availableScrap = await _unitOfWork.Repository<ScrapVaultTransaction>().Query()
                .Where(x => x.Karat == item.Karat && x.Purity == item.Purity)
                .SumAsync(x => x.Weight, cancellationToken);
            // Uses the same signed sum of vault weights for the item's karat and purity as the
            // new-line path.
            if (reqItem.ResizeAddWeight > availableScrap)
                throw new InvalidOperationException($"لا يوجد ذهب كسر كافي في الخزنة لتكبير القطعة! المتوفر: {availableScrap:N3} غرام من عيار {item.Karat}K.");
            await _unitOfWork.Repository<ScrapVaultTransaction>().AddAsync(new ScrapVaultTransaction(item.Karat, item.Purity, -reqItem.ResizeAddWeight, "اضافة ذهب للقياس", item.Barcode));
            await _accountingEngine.RecordInventoryWeightAdjustmentAsync(item, reqItem.ResizeAddWeight, item.Karat, item.Purity, true, $"فاتورة: {invoiceNumber}", cancellationToken);
        }

        if (reqItem.IsBulkItem)
        {
            // For bulk stock only the sold line changes; the gold item's own weights are not
            // updated here.
            var resizedWeight = reqItem.WeightSold - reqItem.ResizeCutWeight + reqItem.ResizeAddWeight;
            var laborCostPerGram = reqItem.AdjustedLaborCost ?? item.LaborCost;
            var currentGoldPrice = await _goldPriceService.GetCurrentPricePerGramAsync(item.Karat);
            var finalGoldValue = resizedWeight * currentGoldPrice;
            var finalLaborCost = (laborCostPerGram * resizedWeight) + reqItem.ResizeLaborCost;
            var finalSubTotal = GoldHelper.RoundMonetaryValue(finalGoldValue + finalLaborCost + item.StoneCost + item.ProfitMargin, 2);
            var finalVat = finalSubTotal * _goldPriceService.VatRate;
            // Both a rounded total and the unrounded subtotal plus VAT are passed to ApplyResize.
            saleItem.ApplyResize(resizedWeight, finalGoldValue, finalLaborCost, finalVat, GoldHelper.RoundMonetaryValue(finalSubTotal + finalVat, 2), finalSubTotal + finalVat);
        }
        else
        {
            decimal adjLaborCost = reqItem.AdjustedLaborCost ?? item.LaborCost;
            if (reqItem.ResizeCutWeight > 0)
            {
                // For a unique piece the gold item itself is reweighed and its cost scaled, as for
                // new lines, before the line is priced from its new NetWeight.
                decimal resizedWeight = item.NetWeight - reqItem.ResizeCutWeight;
                decimal? resizedCost = item.NetWeight > 0 && item.PurchasePrice > 0
                    ? GoldHelper.RoundMonetaryValue(item.PurchasePrice * (resizedWeight / item.NetWeight), 2)
                    : null;
                item.UpdateDetails(item.GrossWeight - reqItem.ResizeCutWeight, resizedWeight, null, null, null, null, null, resizedCost);
            }
            if (reqItem.ResizeAddWeight > 0)
            {
                decimal additionWeight = item.NetWeight + reqItem.ResizeAddWeight;
                decimal? additionCost = item.NetWeight > 0 && item.PurchasePrice > 0
                    ? GoldHelper.RoundMonetaryValue(item.PurchasePrice * (additionWeight / item.NetWeight), 2)
                    : null;
                item.UpdateDetails(item.GrossWeight + reqItem.ResizeAddWeight, additionWeight, null, null, null, null, null, additionCost);
            }
            var currentGoldPrice = await _goldPriceService.GetCurrentPricePerGramAsync(item.Karat);
            // Price is based on the item's updated NetWeight, while stone cost and profit margin
            // are taken from the existing sale line, not from the gold item.
            decimal goldValue = item.NetWeight * currentGoldPrice;
            decimal laborTotal = adjLaborCost * item.NetWeight;
            decimal subTotal = goldValue + laborTotal + saleItem.StoneCost + saleItem.ProfitMargin;
            decimal vat = subTotal * _goldPriceService.VatRate;
            saleItem.ApplyResize(item.NetWeight, goldValue, laborTotal, vat, GoldHelper.RoundMonetaryValue(subTotal + vat, 2), subTotal + vat);
        }
    }
}
