/*
 * Deletes a gold inventory item found by barcode, for admins only, inside one serializable
 * transaction, and returns the item's gold to where it came from. Scrap that was withdrawn to make
 * the item is added back to the scrap vault. The rest of its pure-gold equivalent is restored to
 * partly consumed purchase layers, newest first. Accounting entries record the scrap portion and
 * any leftover weight, an audit row is written, and everything is saved and committed together, or
 * rolled back on any exception.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Common;
using System.Data;

namespace ZalvoFen.Application.Features.Inventory;

public class DeleteGoldItemHandler : IRequestHandler<DeleteGoldItemCommand, bool>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly ICurrentUserService _currentUserService;
    private readonly IAccountingEngine _accountingEngine;
    private readonly IAuthorizationService _auth;

    public DeleteGoldItemHandler(IUnitOfWork unitOfWork, ICurrentUserService currentUserService, IAccountingEngine accountingEngine, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _currentUserService = currentUserService;
        _accountingEngine = accountingEngine;
        _auth = auth;
    }

    public async Task<bool> Handle(DeleteGoldItemCommand request, CancellationToken ct)
    {
        // Runs before the transaction opens, so anything it throws leaves no transaction to roll
        // back.
        _auth.RequireRole(Domain.Enums.UserRole.Admin);

        // Serializable isolation keeps the scrap rows and purchase layers read below stable until
        // the commit, while their balances are recomputed and rewritten.
        await _unitOfWork.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            var item = await _unitOfWork.Repository<GoldItem>().Query()
                .FirstOrDefaultAsync(x => x.Barcode == request.Barcode, ct);

            if (item == null)
                throw new Exception("القطعة غير موجودة.");

            // Only reserved or sold items are rejected here; any other status goes on to deletion.
            if (item.LocationStatus is ZalvoFen.Domain.Enums.LocationStatus.Reserved
                or ZalvoFen.Domain.Enums.LocationStatus.Sold)
            {
                var reason = item.LocationStatus switch
                {
                    ZalvoFen.Domain.Enums.LocationStatus.Sold => "لا يمكن حذف قطعة مباعة.",
                    ZalvoFen.Domain.Enums.LocationStatus.Reserved => "القطعة محجوزة في سلة البيع. أخرجها من السلة أولاً ثم احذفها.",
                    _ => $"لا يمكن حذف القطعة لأن حالتها {item.LocationStatus}. الحذف للقطع الموجودة في الخزنة أو المعرض فقط."
                };
                throw new InvalidOperationException(reason);
            }

            // Starts as the whole net weight and is zeroed or recomputed below; a positive value
            // at the end triggers the deletion entry.
            var inventoryWeightLeftForVault = item.NetWeight;
            var scrapReductionToRestore = 0m;
            var conversionReference = $"تحويل بضاعة مستعملة: {item.Barcode}";

            // Picks up both the conversion-tagged rows and rows tagged with the bare barcode,
            // because restore rows written below may use either reference.
            var conversionRows = await _unitOfWork.Repository<ScrapVaultTransaction>().Query()
                .Where(x => x.Reference == conversionReference || x.Reference == item.Barcode)
                .Select(x => new { x.Karat, x.Purity, x.Weight, x.Reference })
                .ToListAsync(ct);

            // Decides which reference the restore rows will carry, so that later lookups for this
            // item find them together with the original withdrawals.
            var conversionExists = conversionRows.Any(x => x.Reference == conversionReference && x.Weight < 0m);

            if (conversionRows.Any(x => x.Weight < 0m))
            {
                // Negating the net sum of all matched rows gives the scrap still withdrawn, since
                // earlier restore rows (positive weights) offset the withdrawals.
                var usedScrapPure24k = -conversionRows
                    .Sum(x => GoldHelper.To24kEquivalent(x.Weight, x.Purity));

                // Net withdrawn weight per karat and purity, keeping only groups still owed back,
                // largest first.
                var scrapReceiptsToRemove = conversionRows
                    .GroupBy(x => new { x.Karat, x.Purity })
                    .Select(g => new { g.Key.Karat, g.Key.Purity, Net = -g.Sum(x => x.Weight) })
                    .Where(g => g.Net > 0)
                    .OrderByDescending(g => g.Net)
                    .ToList();

                var remainingScrapReceiptToRemove = usedScrapPure24k;
                foreach (var rec in scrapReceiptsToRemove)
                {
                    // Tolerance for rounding residue left by three-decimal weights.
                    if (remainingScrapReceiptToRemove <= 0.0005m)
                        break;

                    // A purity of zero falls back to 1000 so the division below cannot fail.
                    var purity = rec.Purity > 0 ? rec.Purity : 1000m;
                    // Example: 7.5 pure remaining at purity 750 gives 7.5 * 1000 / 750 = 10.000 g,
                    // capped at that group's net withdrawal.
                    var weightToRemove = Math.Min(rec.Net, GoldHelper.RoundGoldValue((remainingScrapReceiptToRemove * 1000m) / purity, 3));
                    if (weightToRemove <= 0) continue;

                    await _unitOfWork.Repository<ScrapVaultTransaction>()
                        .AddAsync(new ScrapVaultTransaction(
                            rec.Karat,
                            rec.Purity,
                            weightToRemove,
                            "Scrap Usage Restored (Deleted Item)",
                            conversionExists ? conversionReference : item.Barcode));

                    remainingScrapReceiptToRemove -= GoldHelper.To24kEquivalent(weightToRemove, purity);
                }

                if (usedScrapPure24k > 0)
                {
                    // Converts the restored pure amount into grams at the item's own purity, so it
                    // can be subtracted from the item's weight below.
                    var usedScrapWeight = GoldHelper.RoundGoldValue(
                        (usedScrapPure24k * 1000m) / (item.Purity > 0 ? item.Purity : 1000m),
                        3);
                    scrapReductionToRestore = usedScrapWeight;
                }

                inventoryWeightLeftForVault = 0m;
            }

            // Pure gold in the item that did not come from scrap; only this part goes back to
            // purchase layers.
            var weightToReverse = GoldHelper.To24kEquivalent(item.NetWeight, item.Purity) - GoldHelper.To24kEquivalent(scrapReductionToRestore, item.Purity);
            if (weightToReverse > 0.001m)
            {
                // Only layers with consumed weight can take gold back; newest layers are refilled
                // first.
                var purchaseLayers = await _unitOfWork.Repository<PurchaseInvoiceItem>().Query()
                    .Where(x => x.RemainingWeight < x.Weight)
                    .OrderByDescending(x => x.CreatedAt)
                    .ToListAsync(ct);

                var remainingPureToRestore = weightToReverse;
                foreach (var layer in purchaseLayers)
                {
                    if (remainingPureToRestore <= 0.0001m)
                        break;

                    var consumedOnLayer = layer.Weight - layer.RemainingWeight;
                    if (consumedOnLayer <= 0)
                        continue;

                    var layerPurity = layer.Purity > 0 ? layer.Purity : 1000m;
                    // Pure amount converted to grams at the layer's purity, then capped at what
                    // that layer actually consumed.
                    var layerWeightToRestore = GoldHelper.RoundGoldValue((remainingPureToRestore * 1000m) / layerPurity, 3);
                    layerWeightToRestore = Math.Min(layerWeightToRestore, consumedOnLayer);

                    if (layerWeightToRestore > 0)
                    {
                        layer.RestoreWeight(layerWeightToRestore);
                        remainingPureToRestore -= GoldHelper.To24kEquivalent(layerWeightToRestore, layerPurity);
                    }
                }

                // Whatever the layers could not absorb is expressed again in grams at the item's
                // purity.
                inventoryWeightLeftForVault = remainingPureToRestore > 0.0005m
                    ? GoldHelper.RoundGoldValue((remainingPureToRestore * 1000m) / (item.Purity > 0 ? item.Purity : 1000m), 3)
                    : 0m;
            }

            if (scrapReductionToRestore > 0)
            {
                // Passed as a negative weight adjustment covering only the scrap-derived portion.
                await _accountingEngine.RecordInventoryWeightAdjustmentAsync(item, -(scrapReductionToRestore), item.Karat, item.Purity, true, $"حذف القطعة وإرجاع ذهبها للخزنة: {request.Reason}", ct);
            }

            _unitOfWork.Repository<GoldItem>().Delete(item);

            if (inventoryWeightLeftForVault > 0)
            {
                // Receives the item object even though it is already marked for deletion; nothing
                // is written until SaveChangesAsync.
                await _accountingEngine.RecordInventoryDeletionAsync(item, ct);
            }

            var audit = new AuditLog
            {
                UserId = string.IsNullOrEmpty(_currentUserService.UserName) ? (_currentUserService.UserId ?? "System") : _currentUserService.UserName,
                TableName = "GoldItem",
                ActionType = "Inventory Delete",
                OldValues = $"Barcode: {item.Barcode}, ProductName: {item.ProductName}, Karat: {item.Karat}",
                NewValues = $"Reason: {request.Reason}"
            };
            await _unitOfWork.Repository<AuditLog>().AddAsync(audit);

            // The result reports whether any rows were saved, but the commit happens either way.
            var count = await _unitOfWork.SaveChangesAsync(ct);
            var success = count > 0;

            await _unitOfWork.CommitTransactionAsync(ct);
            return success;
        }
        catch (Exception)
        {
            // Also reached by the not-found and status exceptions above, so a failed deletion
            // leaves no partial scrap, layer or accounting writes.
            await _unitOfWork.RollbackTransactionAsync(ct);
            throw;
        }
    }
}
