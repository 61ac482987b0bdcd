/*
 * Applies an administrator's edit to an existing gold item's weights, karat and descriptive
 * fields, and keeps the gold stock ledgers in step with the net-weight change. The request is
 * validated first, then a serializable transaction is opened and the item is loaded by barcode.
 * The net-weight difference is computed through fine gold when the karat changes. An increase is
 * drawn from purchase-invoice balances or from the scrap vault, and a decrease is given back to
 * that same source. Whether the barcode already has a scrap-vault withdrawal picks the source.
 * Item, supplier-labour note, any accounting entry and an audit row are committed together, and
 * any failure rolls back and rethrows.
 */
using System;
using MediatR;
using System.Linq;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Entities;
using System.Threading;
using System.Threading.Tasks;
using ZalvoFen.Domain.Common;
using System.Collections.Generic;
using ZalvoFen.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Accounting;

namespace ZalvoFen.Application.Features.Inventory;

/// <summary>
/// MediatR handler that only ever returns true; every failure surfaces as an exception instead of
/// false.
/// </summary>
public class UpdateGoldItemHandler : IRequestHandler<UpdateGoldItemCommand, bool>
{
    /// <summary>
    /// The unit of work owns the transaction, the repositories and the final save, so every ledger
    /// change below persists only through its SaveChangesAsync and commit.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;
    private readonly ICurrentUserService _currentUserService;
    private readonly ZalvoFen.Application.Common.Interfaces.IAuthorizationService _auth;
    /// <summary>
    /// Posts weight adjustments to accounting, used here only for items tied to the scrap vault.
    /// </summary>
    private readonly IAccountingEngine _accountingEngine;

    public UpdateGoldItemHandler(
        IUnitOfWork unitOfWork,
        ICurrentUserService currentUserService,
        ZalvoFen.Application.Common.Interfaces.IAuthorizationService auth,
        IAccountingEngine accountingEngine)
    {
        _unitOfWork = unitOfWork;
        _currentUserService = currentUserService;
        _auth = auth;
        _accountingEngine = accountingEngine;
    }

    public async Task<bool> Handle(UpdateGoldItemCommand request, CancellationToken ct)
    {
        // The role check runs first, before any validation or data access.
        _auth.RequireRole(UserRole.Admin);

        // These request checks run before the transaction opens, so a failure here throws with
        // nothing to roll back.
        if (request.NewNetWeight > request.NewGrossWeight)
        {
            throw new ArgumentException("الوزن الصافي لا يمكن أن يكون أكبر من الإجمالي.");
        }

        SupplierLaborNotes.ValidateRequest(request.NewSupplierLaborAmount, request.NewSupplierLaborCurrency);

        // Serializable isolation keeps the balance reads and the consume or restore writes below
        // consistent with other transactions touching the same stock rows.
        await _unitOfWork.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);

        try
        {
            GoldItem? item =
                await _unitOfWork.Repository<GoldItem>().Query()
                    .FirstOrDefaultAsync(x => x.Barcode == request.Barcode, ct);

            if (item == null)
            {
                // Thrown inside the try, so the still-empty transaction is rolled back before the
                // exception propagates.
                throw new Exception("الصنف غير موجود.");
            }

            item.EnsureEditableForInventoryAdjustment();

            // Captured before any change, because UpdateDetails later mutates the same entity that
            // the new-values string reads.
            string oldValuesStr = $"Karat: {item.Karat}, Purity: {item.Purity}, Gross: {item.GrossWeight}, Net: {item.NetWeight}, Labor: {item.LaborCost}, Cost: {item.PurchasePrice}, PieceCount: {item.PieceCount}";

            decimal targetPurity = item.Purity;
            // targetPurity starts as the current purity and is looked up only when the karat
            // changes; an unknown karat aborts the edit.
            if (request.NewKarat != item.Karat && !GoldHelper.TryGetPurity(request.NewKarat, out targetPurity))
            {
                throw new ArgumentException($"عيار غير معروف ({request.NewKarat}).");
            }

            // Kept because the item is overwritten later, while the decrease path and the
            // accounting call still need the pre-edit karat and purity.
            int oldKarat = item.Karat;
            decimal oldPurity = item.Purity;

            // Calculate net weight change
            decimal netWeightDiff = request.NewNetWeight - item.NetWeight;
            // On a karat change the difference is taken in fine gold and expressed at the purity
            // that balances it: the new purity for an increase, the old purity for a decrease.
            if (request.NewKarat != oldKarat)
            {
                decimal fineDiff24 = GoldHelper.To24kEquivalent(request.NewNetWeight, targetPurity) - GoldHelper.To24kEquivalent(item.NetWeight, oldPurity);
                decimal basisPurity = fineDiff24 > 0 ? targetPurity : oldPurity;
                // Example: a fine-gold difference of -1.5 takes the old purity as basis; with an
                // old purity of 750 it becomes -1.5 * 1000 / 750 = -2.000 grams of net weight.
                netWeightDiff = GoldHelper.RoundGoldValue(fineDiff24 * 1000m / (basisPurity > 0 ? basisPurity : 1000m), 3);
            }

            // Check whether this barcode already has a scrap-vault withdrawal (a negative scrap row)
            bool drewFromScrapVault = await _unitOfWork.Repository<ScrapVaultTransaction>().Query()
                .AnyAsync(x => x.Reference == item.Barcode && x.Weight < 0, ct);

            // A positive difference takes gold from stock, a negative one gives it back, and zero
            // touches no ledger.
            if (netWeightDiff > 0)
            {
                // Increasing weight. Consume from purchases if not already consumed.
                decimal diff24 = GoldHelper.To24kEquivalent(netWeightDiff, targetPurity);
                // Items never drawn from the scrap vault are balanced against purchase-invoice
                // remainders.
                if (!drewFromScrapVault)
                {
                    // Validate purchased gold has sufficient balance before consuming
                    List<PurchaseInvoiceItem> availableItems = await _unitOfWork.Repository<PurchaseInvoiceItem>().Query()
                        .Where(i => !i.IsConverted && i.RemainingWeight > 0)
                        .ToListAsync(ct);

                    if (!availableItems.Any())
                    {
                        throw new InvalidOperationException("لا يوجد رصيد ذهب مشتريات متاح في المخزن لتغطية الزيادة في الوزن. يرجى شراء ذهب أولاً.");
                    }

                    // Balances are compared in fine gold because purchase rows carry mixed
                    // purities; the 0.01 allowance lets a near-exact balance pass despite
                    // rounding.
                    decimal totalAvailable24 = availableItems.Sum(x => GoldHelper.To24kEquivalent(x.RemainingWeight, x.Purity));
                    if (totalAvailable24 < diff24 - 0.01m)
                    {
                        // Converts the available fine gold back to the target purity only for the
                        // error message.
                        decimal targetWeightEquiv = totalAvailable24 * 1000m / (targetPurity > 0 ? targetPurity : 1000m);
                        throw new InvalidOperationException(
                            $"رصيد الذهب غير كافٍ لتغطية الزيادة في الوزن.\n" +
                            $"الزيادة المطلوبة: {netWeightDiff:N3} غرام عيار {request.NewKarat} (= {diff24:N3} غرام عيار 24).\n" +
                            $"المتاح في المشتريات: {targetWeightEquiv:N3} غرام عيار {request.NewKarat} (= {totalAvailable24:N3} غرام عيار 24).");
                    }

                    decimal remainingToConsume24 = diff24;
                    // Rows are consumed in the order the query returns them, each up to its own
                    // fine-gold balance.
                    foreach (PurchaseInvoiceItem? p in availableItems)
                    {
                        if (remainingToConsume24 <= 0)
                        {
                            break;
                        }

                        decimal avail24 = GoldHelper.To24kEquivalent(p.RemainingWeight, p.Purity);
                        if (avail24 <= 0)
                        {
                            continue;
                        }

                        decimal takeWeight24 = Math.Min(avail24, remainingToConsume24);
                        // Example: 3.0 fine still needed and a row at purity 750 holding 2.25 fine
                        // gives take 2.25 and takeNet 2.25 * 1000 / 750 = 3.000 grams, leaving
                        // 0.75 fine for the next row.
                        decimal takeNet = takeWeight24 * 1000m / (p.Purity > 0 ? p.Purity : 1000m);

                        takeNet = GoldHelper.RoundGoldValue(takeNet, 3);

                        // CRITICAL: Cap at what the item actually has (rounding can push take above remaining)
                        if (takeNet > p.RemainingWeight)
                        {
                            takeNet = p.RemainingWeight;
                        }
                        if (takeNet <= 0)
                        {
                            continue;
                        }

                        p.ConsumeWeight(takeNet);
                        // Subtracts the fine gold of the rounded and capped amount actually taken,
                        // so any shortfall carries over to the next row.
                        remainingToConsume24 -= GoldHelper.To24kEquivalent(takeNet, p.Purity);
                    }
                }
                else
                {
                    // Increasing weight. Consume from scrap vault.
                    var scrapEntries = (await _unitOfWork.Repository<ScrapVaultTransaction>().Query().ToListAsync(ct))
                        .GroupBy(x => new { x.Karat, x.Purity })
                        .Select(g => new { g.Key.Karat, g.Key.Purity, Weight = g.Sum(x => x.Weight) })
                        .Where(x => x.Weight > 0)
                        .ToList();

                    // scrapEntries comes from the whole vault loaded into memory and grouped by
                    // karat and purity into net balances, keeping only groups above zero.
                    decimal totalScrapAvailable24 = scrapEntries.Sum(x => GoldHelper.To24kEquivalent(x.Weight, x.Purity));
                    if (totalScrapAvailable24 < diff24 - 0.01m)
                    {
                        decimal targetScrapEquiv = totalScrapAvailable24 * 1000m / (targetPurity > 0 ? targetPurity : 1000m);
                        throw new InvalidOperationException(
                            $"رصيد الذهب الكسر في الخزنة غير كافٍ لتغطية الزيادة في الوزن.\n" +
                            $"الزيادة المطلوبة: {netWeightDiff:N3} غرام عيار {request.NewKarat} (= {diff24:N3} غرام عيار 24).\n" +
                            $"المتاح كسر: {targetScrapEquiv:N3} غرام عيار {request.NewKarat} (= {totalScrapAvailable24:N3} غرام عيار 24).");
                    }

                    decimal remainingToConsume24 = diff24;
                    // Scrap groups are not changed in place. Each take becomes a new negative
                    // vault row tagged with the barcode, which also keeps drewFromScrapVault true
                    // on later edits.
                    foreach (var scrap in scrapEntries)
                    {
                        if (remainingToConsume24 <= 0)
                        {
                            break;
                        }

                        decimal avail24 = GoldHelper.To24kEquivalent(scrap.Weight, scrap.Purity);
                        decimal takeWeight24 = Math.Min(avail24, remainingToConsume24);
                        decimal takeNet = takeWeight24 * 1000m / (scrap.Purity > 0 ? scrap.Purity : 1000m);

                        takeNet = GoldHelper.RoundGoldValue(takeNet, 3);
                        if (takeNet <= 0)
                        {
                            continue;
                        }

                        var scrapTx = new ScrapVaultTransaction(scrap.Karat, scrap.Purity, -takeNet, "استهلاك كسر (تعديل صنف بالزيادة)", item.Barcode);
                        await _unitOfWork.Repository<ScrapVaultTransaction>().AddAsync(scrapTx);

                        remainingToConsume24 -= GoldHelper.To24kEquivalent(takeNet, scrap.Purity);
                    }
                }
            }
            else if (netWeightDiff < 0)
            {
                // Decreasing weight. Restore to purchases or scrap to keep ledger 100% in sync.
                decimal diff = Math.Abs(netWeightDiff);
                // The removed weight is valued at the old purity, since that is the gold being
                // given back.
                decimal diff24 = GoldHelper.To24kEquivalent(diff, oldPurity);

                // Restore targets any partially consumed invoice rows, newest first, refilling
                // each by at most what was consumed from it.
                if (!drewFromScrapVault)
                {
                    // Restore weight to purchase items (newest first)
                    List<PurchaseInvoiceItem>? items = await _unitOfWork.Repository<PurchaseInvoiceItem>().Query()
                        .Where(x => x.RemainingWeight < x.Weight)
                        .OrderByDescending(x => x.CreatedAt)
                        .ToListAsync(ct);

                    decimal remainingToRestore24 = diff24;
                    foreach (PurchaseInvoiceItem? p in items)
                    {
                        if (remainingToRestore24 <= 0)
                        {
                            break;
                        }

                        decimal consumed = p.Weight - p.RemainingWeight;
                        if (consumed <= 0)
                        {
                            continue;
                        }

                        // Calculate how much to restore from this item, converted into ITEM'S weight
                        decimal avail24 = GoldHelper.To24kEquivalent(consumed, p.Purity);
                        decimal restore24 = Math.Min(avail24, remainingToRestore24);

                        // Example: 1.5 fine left to restore and a row at purity 750 with 4 g
                        // consumed gives avail 3.0, restore 1.5 and 1.5 * 1000 / 750 = 2.000 g,
                        // well under the 4 g cap.
                        decimal restoreWeight = restore24 * 1000m / (p.Purity > 0 ? p.Purity : 1000m);
                        restoreWeight = GoldHelper.RoundGoldValue(restoreWeight, 3);
                        restoreWeight = Math.Min(restoreWeight, consumed);

                        if (restoreWeight > 0)
                        {
                            p.RestoreWeight(restoreWeight);
                            // If every consumed row is refilled before the fine amount runs out,
                            // the loop simply ends and the remainder is not restored anywhere
                            // else.
                            remainingToRestore24 -= GoldHelper.To24kEquivalent(restoreWeight, p.Purity);
                        }
                    }
                }
                else
                {
                    // Credit Scrap Vault directly. Vault purity uses OLD purity.
                    var scrapTx = new ScrapVaultTransaction(oldKarat, oldPurity, diff, "استرجاع كسر (تعديل صنف بالإنقاص)", item.Barcode);
                    // The scrap path credits the full removed net weight as a single positive row
                    // at the old karat and purity.
                    await _unitOfWork.Repository<ScrapVaultTransaction>().AddAsync(scrapTx);
                }
            }

            // Purity, profit margin and purchase price are passed as null; the purity logged and
            // sent to accounting is whatever the item holds after this call.
            item.UpdateDetails(
                grossWeight: request.NewGrossWeight,
                netWeight: request.NewNetWeight,
                karat: request.NewKarat,
                purity: null,
                laborCost: request.NewLaborCost,
                stoneCost: request.NewStoneCost,
                profitMargin: null,
                purchasePrice: null,
                productName: request.NewProductName,
                itemType: request.NewItemType,
                supplierName: request.NewSupplierName,
                pieceCount: request.NewPieceCount);

            // Persist the supplier-labour side note in the same transaction.
            await SupplierLaborNotes.UpsertAsync(
                _unitOfWork, item.Id,
                request.NewSupplierLaborAmount, request.NewSupplierLaborCurrency, ct);

            // Items that drew from the scrap vault get their weight change posted to accounting
            if (drewFromScrapVault && netWeightDiff != 0)
            {
                // A decrease is valued at the pre-edit karat and purity and an increase at the
                // item's values after UpdateDetails; the signed difference is passed through
                // unchanged.
                bool isDecrease = netWeightDiff < 0;
                await _accountingEngine.RecordInventoryWeightAdjustmentAsync(
                    item,
                    netWeightDiff,
                    isDecrease ? oldKarat : item.Karat,
                    isDecrease ? oldPurity : item.Purity,
                    counterpartIsScrapVault: true,
                    reason: request.Reason,
                    ct);
            }

            var log = new AuditLog
            {
                UserId = string.IsNullOrEmpty(_currentUserService.UserName) ? (_currentUserService.UserId ?? "System") : _currentUserService.UserName,
                TableName = "GoldItem",
                ActionType = "Inventory Edit",
                OldValues = oldValuesStr,
                NewValues = $"Karat: {item.Karat}, Purity: {item.Purity}, Gross: {item.GrossWeight}, Net: {item.NetWeight}, Labor: {item.LaborCost}, Cost: {item.PurchasePrice}, PieceCount: {item.PieceCount} | Reason: {request.Reason}"
            };
            await _unitOfWork.Repository<AuditLog>().AddAsync(log);

            // The save must come before the commit so that the pending inserts and updates are
            // written inside the transaction.
            await _unitOfWork.SaveChangesAsync(ct);
            await _unitOfWork.CommitTransactionAsync(ct);

            return true;
        }
        catch (Exception)
        {
            // Any failure after the transaction opened, including the validation throws above, is
            // rolled back and rethrown unchanged to the caller.
            await _unitOfWork.RollbackTransactionAsync(ct);
            throw;
        }
    }
}
