/*
 * Handles MediatR requests for gold items: creating an item, listing with filters, lookup by
 * barcode, and reserving or releasing a piece. Creation checks weights and barcode before opening
 * a serializable transaction. Inside it, creation prices the item, adds it, takes the matching
 * pure gold from either unconverted supplier purchase lines or scrap vault balances, posts
 * accounting entries, then saves once and commits. Reserve, release and create each begin a
 * transaction on the shared unit of work and end it with commit, or with rollback followed by a
 * rethrow.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Application.Features.Inventory;

public partial class InventoryCommandCenterHandlers : 
    IRequestHandler<CreateGoldItemCommand, string>,
    IRequestHandler<GetInventoryDashboardMetricsQuery, InventoryDashboardMetricsDto>,
    IRequestHandler<GetFilteredInventoryQuery, List<GoldItem>>,
    IRequestHandler<GetItemByBarcodeQuery, GoldItem?>,
    IRequestHandler<ReserveItemCommand, bool>,
    IRequestHandler<ReleaseItemCommand, bool>
{
    /// <summary>
    /// Shared by the handlers for repositories, saving and transaction control, so begin, save and
    /// commit must all go through this same instance.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;
    /// <summary>
    /// Used only by item creation, to post entries for scrap and other non-supplier gold sources.
    /// </summary>
    private readonly IAccountingEngine _accountingEngine;
    private readonly IAuthorizationService _auth;

    public InventoryCommandCenterHandlers(
        IUnitOfWork unitOfWork, 
        IAccountingEngine accountingEngine,
        Common.Interfaces.IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _accountingEngine = accountingEngine;
        _auth = auth;
    }

    /// <summary>
    /// Returns the barcode the item was stored under, either the supplied one or a newly generated
    /// one.
    /// </summary>
    public async Task<string> Handle(CreateGoldItemCommand request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.Cashier);

        // Equal net and gross weights pass; only a net weight above gross is rejected.
        if (request.NetWeight > request.GrossWeight)
        {
            throw new ArgumentException("الوزن الصافي أكبر من الإجمالي.");
        }

        // Supplier labor input is validated before any database work, so bad input fails before a
        // transaction exists.
        SupplierLaborNotes.ValidateRequest(request.SupplierLaborAmount, request.SupplierLaborCurrency);

        // A null, empty or whitespace barcode gets a generated one; a supplied barcode must not
        // match any existing item.
        string finalBarcode = request.Barcode;
        if (string.IsNullOrWhiteSpace(finalBarcode))
        {
            finalBarcode = await Common.BarcodeHelper.GenerateUniqueBarcodeAsync(_unitOfWork, cancellationToken);
        }
        else
        {
            var isDuplicate = await _unitOfWork.Repository<GoldItem>().Query()
                .AnyAsync(x => x.Barcode == finalBarcode, cancellationToken);
            if (isDuplicate) throw new ArgumentException("Barcode already exists.");
        }

        // Pricing, the item insert, gold deductions and accounting share this transaction, so they
        // commit or roll back together.
        await _unitOfWork.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken);
        try
        {
            // Only the scrap tray literal maps to Scrap; any other tray type, including null, puts
            // the item in the showroom.
            var locationStatus = request.TrayType == "كسر" ? LocationStatus.Scrap : LocationStatus.InShowroom;
            
            decimal goldRate = request.PurchaseGoldRate;
            // A rate of zero or below falls back to stored prices: karat 18, 22 or 24 uses its own
            // manual price, and any other karat, such as 21, uses the general manual price.
            if (goldRate <= 0)
            {
                var config = await _unitOfWork.Repository<AppConfiguration>().Query().FirstOrDefaultAsync(cancellationToken);
                if (config != null)
                {
                    goldRate = request.Karat switch
                    {
                        22 => config.ManualGoldPrice22K,
                        18 => config.ManualGoldPrice18K,
                        24 => config.ManualGoldPrice24K,
                        _ => config.ManualGoldPrice
                    };
                }
                else
                {
                    // Fixed per-karat rates apply only when no configuration row exists.
                    goldRate = request.Karat switch { 24 => 125000m, 22 => 115000m, 18 => 94000m, _ => 110000m };
                }
            }

            // The cost comes from net weight only, e.g. 5 g at a rate of 1000 gives 5000; labor
            // and stone costs are passed separately.
            decimal purchasePrice = request.NetWeight * goldRate;

            var item = new GoldItem(
                finalBarcode,
                request.ProductName,
                request.ItemType,
                request.Karat,
                request.Purity,
                request.GrossWeight,
                request.NetWeight,
                request.LaborCost,
                request.StoneCost,
                request.ProfitMargin,
                request.SupplierName,
                purchasePrice,
                goldRate,
                request.IsBulkItem,
                request.PieceCount,
                locationStatus
            );

            // The new item's Id is passed to the labor note, and its Barcode tags scrap
            // deductions, so both steps below rely on this instance.
            await _unitOfWork.Repository<GoldItem>().AddAsync(item);

            // The property pattern skips the note when the amount is null, zero or negative.
            if (request.SupplierLaborAmount is > 0)
            {
                await SupplierLaborNotes.UpsertAsync(
                    _unitOfWork, item.Id,
                    request.SupplierLaborAmount,
                    request.SupplierLaborCurrency,
                    cancellationToken);
            }

            // Gold for a supplier-sourced item is drawn from purchase lines not yet marked
            // converted, in the order the query returns them.
            if (request.GoldSource == "مشتريات من مورد (جديد)")
            {
                var purchases = await _unitOfWork.Repository<PurchaseInvoiceItem>().Query()
                    .Where(i => !i.IsConverted)
                    .ToListAsync(cancellationToken);
                    
                // An empty pool throws inside the try, so the catch rolls back the item insert.
                if (!purchases.Any())
                    throw new InvalidOperationException("لا يوجد ذهب مشتريات متاح في المخزن. يرجى شراء ذهب خام أولاً من شاشة 'فاتورة شراء مشغولات' أو اختيار مصدر الكسر.");

                // Availability is compared in 24k-equivalent weight, so lines of different purity
                // can be pooled.
                decimal totalPureGoldPurchases = purchases.Sum(x => 
                    ZalvoFen.Domain.Common.GoldHelper.To24kEquivalent(x.RemainingWeight, x.Purity));
                
                decimal pureGoldToDeduct = ZalvoFen.Domain.Common.GoldHelper.To24kEquivalent(request.NetWeight, request.Purity);
                
                // A shortfall of up to 0.01 g pure is tolerated, e.g. needing 8.755 with 8.750
                // available still passes.
                if (totalPureGoldPurchases < pureGoldToDeduct - 0.01m)
                    throw new InvalidOperationException($"رصيد الذهب غير كافِ.\n" +
                        $"المطلوب: {request.NetWeight:N3} غر نقاء {request.Purity} (= {pureGoldToDeduct:N3} غر نقي الذهب الخالص 24).\n" +
                        $"المتاح: {totalPureGoldPurchases:N3} غر نقي 24ك (= {totalPureGoldPurchases * 1000 / (request.Purity > 0 ? request.Purity : 1000):N3} غر نقاء {request.Purity}).\n" +
                        $"تأكد: النقاء للعيار 21 = 875، 24 = 1000، 18 = 750.");

                // Greedy draw: each line gives what it can until the pure requirement reaches
                // zero.
                decimal remainingPureGoldToDeduct = pureGoldToDeduct;

                foreach (var purchase in purchases)
                {
                    if (remainingPureGoldToDeduct <= 0) break;
                    // Lines with nothing left are skipped without reducing the requirement.
                    decimal availablePure = ZalvoFen.Domain.Common.GoldHelper.To24kEquivalent(purchase.RemainingWeight, purchase.Purity);
                    if (availablePure <= 0) continue;

                    var pureGoldPortion = Math.Min(availablePure, remainingPureGoldToDeduct);
                    // Pure weight converts back to gross with this line's purity, e.g. 7 g pure at
                    // purity 875 gives 8 g gross.
                    var grossWeightToDeduct = pureGoldPortion * 1000 / purchase.Purity;
                    grossWeightToDeduct = ZalvoFen.Domain.Common.GoldHelper.RoundGoldValue(grossWeightToDeduct, 3);
                    // After rounding to three decimals, the gross amount is capped at what the
                    // line still holds.
                    grossWeightToDeduct = Math.Min(grossWeightToDeduct, purchase.RemainingWeight);
                    if (grossWeightToDeduct <= 0) continue;

                    purchase.ConsumeWeight(grossWeightToDeduct);
                    // The pure portion is subtracted rather than the rounded gross, so rounding
                    // does not build up across lines.
                    remainingPureGoldToDeduct -= pureGoldPortion;
                }
            }
            else if (request.GoldSource == "مشتريات من زبون (كسر)")
            {
                // Scrap balances are not stored; they are rebuilt by summing every vault
                // transaction for each karat and purity pair, and pools whose total is zero or
                // below are dropped.
                var transactions = await _unitOfWork.Repository<ScrapVaultTransaction>().Query()
                    .ToListAsync(cancellationToken);
                    
                var scrapPools = transactions
                    .GroupBy(x => new { x.Karat, x.Purity })
                    .Select(g => new { g.Key.Karat, g.Key.Purity, Weight = g.Sum(x => x.Weight) })
                    .Where(x => x.Weight > 0)
                    .ToList();

                // The piece's net weight at its purity is the pure amount that must come out of
                // the pools.
                decimal remainingPureGoldToDeduct = ZalvoFen.Domain.Common.GoldHelper.To24kEquivalent(request.NetWeight, request.Purity);
                
                decimal totalPureGoldInVault = scrapPools.Sum(x => 
                    ZalvoFen.Domain.Common.GoldHelper.To24kEquivalent(x.Weight, x.Purity));

                // The same 0.01 g pure tolerance as the supplier path applies here.
                if (totalPureGoldInVault < remainingPureGoldToDeduct - 0.01m)
                    throw new InvalidOperationException("رصيد الذهب الكسر في الخزنة غير كافِ لإضافة هذه القطعة بعد حساب فرق العيار. قم بشراء ذهب أولاً.");

                foreach (var pool in scrapPools)
                {
                    if (remainingPureGoldToDeduct <= 0) break;

                    decimal poolPureGold = ZalvoFen.Domain.Common.GoldHelper.To24kEquivalent(pool.Weight, pool.Purity);
                    decimal pureGoldToDeduct = Math.Min(poolPureGold, remainingPureGoldToDeduct);
                    
                    // Convert the required pure weight back to raw gross weight using the pool's purity rate
                    decimal rawWeightToDeduct = (pureGoldToDeduct * 1000) / pool.Purity;
                    // Rounded to three decimals, like the supplier path.
                    rawWeightToDeduct = ZalvoFen.Domain.Common.GoldHelper.RoundGoldValue(rawWeightToDeduct, 3);

                    if (rawWeightToDeduct <= 0) continue;

                    // Usage is recorded as a new negative transaction tagged with the item
                    // barcode, so the grouped sums above drop by this amount on the next read.
                    var scrapTx = new ScrapVaultTransaction(
                        pool.Karat, pool.Purity, -rawWeightToDeduct, 
                        "Scrap Usage (Converted)", item.Barcode);
                        
                    await _unitOfWork.Repository<ScrapVaultTransaction>().AddAsync(scrapTx);
                    // As with purchases, the remaining requirement falls by pure weight, not by
                    // the rounded gross.
                    remainingPureGoldToDeduct -= pureGoldToDeduct;
                }
            }

            // Nothing is posted when the rate resolves to zero, e.g. a zero stored manual price,
            // or when net weight is zero.
            if (goldRate > 0 && request.NetWeight > 0)
            {
                // Scrap-sourced items post a scrap-to-finished transfer, other non-supplier
                // sources post an inventory addition, and supplier-sourced items post nothing
                // here.
                if (request.GoldSource == "مشتريات من زبون (كسر)")
                {
                    await _accountingEngine.RecordScrapToFinishedTransferAsync(
                        item.Barcode,
                        item.NetWeight,
                        item.Karat,
                        item.Purity,
                        0,
                        cancellationToken);
                }
                else if (request.GoldSource != "مشتريات من مورد (جديد)")
                {
                    await _accountingEngine.RecordInventoryAdditionAsync(item, 0, cancellationToken, 0);
                }
            }

            // One save flushes the item, labor note, consumed purchase weights and scrap entries
            // before the commit.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            await _unitOfWork.CommitTransactionAsync(cancellationToken);

            return finalBarcode;
        }
        catch
        {
            // The rollback runs before the bare rethrow, which keeps the original exception and
            // stack.
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Filters combine with AND, and a null filter is skipped; results are untracked and newest
    /// first.
    /// </summary>
    public async Task<List<GoldItem>> Handle(GetFilteredInventoryQuery request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.Cashier);
        var query = _unitOfWork.Repository<GoldItem>().Query().AsNoTracking();

        if (request.Karat.HasValue)
        {
            query = query.Where(x => x.Karat == request.Karat.Value);
        }

        if (request.Status.HasValue)
        {
            query = query.Where(x => x.LocationStatus == request.Status.Value);
        }

        if (request.IncludeOnlyBulk)
        {
            query = query.Where(x => x.IsBulkItem);
        }

        var items = await query.OrderByDescending(x => x.CreatedAt).ToListAsync(cancellationToken);
        // Labor notes are attached using the same filtered query, so they match the returned rows.
        await SupplierLaborNotes.AttachAsync(_unitOfWork, query, items, cancellationToken);
        return items;
    }

    public async Task<GoldItem?> Handle(GetItemByBarcodeQuery request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.Cashier);
        // Tracked query; the first item with an equal barcode is returned, or null when there is
        // none.
        var itemQuery = _unitOfWork.Repository<GoldItem>().Query()
            .Where(x => x.Barcode == request.Barcode);

        var item = await itemQuery
            .FirstOrDefaultAsync(cancellationToken);

        if (item != null)
            await SupplierLaborNotes.AttachAsync(_unitOfWork, itemQuery, new[] { item }, cancellationToken);

        return item;
    }

    /// <summary>
    /// Only pieces in the vault, on display or in the scrap vault can be reserved. A missing
    /// piece throws rather than returning false.
    /// </summary>
    public async Task<bool> Handle(ReserveItemCommand request, CancellationToken cancellationToken)
    {
        // The status check and the reservation run in one serializable transaction.
        await _unitOfWork.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken);
        try
        {
            var item = await _unitOfWork.Repository<GoldItem>().GetByIdAsync(request.ItemId);
            if (item == null) throw new InvalidOperationException("Item not found");

            // Any other status, such as an item already Reserved, throws and the catch rolls back.
            if (item.LocationStatus != LocationStatus.InVault &&
                item.LocationStatus != LocationStatus.InShowroom && 
                item.LocationStatus != LocationStatus.Scrap)
            {
                throw new InvalidOperationException("Item is not available in vault.");
            }

            // Session, quantity and weight go to the entity, which applies the reservation.
            item.ReserveForSale(request.SessionId, request.Quantity, request.Weight);

            _unitOfWork.Repository<GoldItem>().Update(item);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            await _unitOfWork.CommitTransactionAsync(cancellationToken);
            return true;
        }
        catch
        {
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            throw;
        }
    }

    public async Task<bool> Handle(ReleaseItemCommand request, CancellationToken cancellationToken)
    {
        await _unitOfWork.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken);
        try
        {
            // A missing item ends the transaction itself and returns false instead of throwing.
            var item = await _unitOfWork.Repository<GoldItem>().GetByIdAsync(request.ItemId);
            if (item == null)
            {
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                return false;
            }

            // Only a reserved item changes, and only when forced or when the requesting session
            // holds the reservation.
            if (item.LocationStatus == LocationStatus.Reserved)
            {
                if (request.Force || item.ReservedBySessionId == request.SessionId)
                {
                    if (request.Force)
                    {
                        // The admin check runs inside the transaction, so if it throws, the catch
                        // rolls back.
                        _auth.RequireRole(UserRole.Admin);
                        item.ForceReleaseReservation();
                    }
                    else
                    {
                        item.ReleaseReservation(request.SessionId);
                    }
                    _unitOfWork.Repository<GoldItem>().Update(item);
                    await _unitOfWork.SaveChangesAsync(cancellationToken);
                    await _unitOfWork.CommitTransactionAsync(cancellationToken);
                    return true;
                }
            }

            // When nothing is released, e.g. the item is not reserved or another session holds it,
            // the empty transaction is committed and true is still returned.
            await _unitOfWork.CommitTransactionAsync(cancellationToken);
            return true;
        }
        catch
        {
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            throw;
        }
    }
}
