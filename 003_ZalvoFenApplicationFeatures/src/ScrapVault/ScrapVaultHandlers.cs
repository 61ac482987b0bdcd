/*
 * These are MediatR handlers for a scrap vault whose balance is a ledger of signed weight
 * transactions. Two Accountant-only queries read that ledger: one sums it into balances per karat
 * and purity, and the other lists every entry, newest first. A Cashier-only command turns scrap
 * into inventory, either by merging it into an existing bulk tray or by creating a new gold item.
 * It then either debits the vault ledger and posts an accounting entry, or consumes weight from a
 * given purchase-invoice item instead. All of the command's writes are saved and committed in one
 * serializable transaction, and any exception rolls them back and is rethrown.
 */
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Data;

namespace ZalvoFen.Application.Features.ScrapVault;

public class ScrapVaultHandlers :
    IRequestHandler<GetScrapVaultBalancesQuery, List<ScrapVaultBalanceDto>>,
    IRequestHandler<GetScrapVaultHistoryQuery, List<ScrapVaultTransactionDto>>,
    IRequestHandler<ConvertScrapToInventoryCommand, bool>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;
    private readonly ZalvoFen.Application.Features.Accounting.IAccountingEngine _accountingEngine;

    public ScrapVaultHandlers(IUnitOfWork unitOfWork, IAuthorizationService auth, ZalvoFen.Application.Features.Accounting.IAccountingEngine accountingEngine)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
        _accountingEngine = accountingEngine;
    }

    public async Task<List<ScrapVaultBalanceDto>> Handle(GetScrapVaultBalancesQuery request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.Accountant);
        // Every ledger row is loaded into memory, so the grouping and summing below run on the
        // client, not in the database.
        var allTransactions = await _unitOfWork.Repository<ScrapVaultTransaction>()
            .Query()
            .AsNoTracking()
            .ToListAsync(cancellationToken);

        // A balance is the sum of signed weights, so +10 g in and −4 g out gives 6 g. Only groups
        // that total exactly zero are dropped; negative totals are still returned.
        return allTransactions
            .GroupBy(x => new { x.Karat, x.Purity })
            .Select(g => new ScrapVaultBalanceDto(
                g.Key.Karat,
                g.Key.Purity,
                g.Sum(x => x.Weight)
            ))
            .Where(x => x.TotalWeight != 0)
            .OrderBy(x => x.Karat)
            .ToList();
    }

    public async Task<List<ScrapVaultTransactionDto>> Handle(GetScrapVaultHistoryQuery request, CancellationToken cancellationToken)
    {
        _auth.RequireRole(UserRole.Accountant);
        // The date ordering and the projection to DTOs run in the database, but nothing is
        // filtered or paged, so every ledger row is returned.
        return await _unitOfWork.Repository<ScrapVaultTransaction>()
            .Query()
            .AsNoTracking()
            .OrderByDescending(x => x.TransactionDate)
            .Select(x => new ScrapVaultTransactionDto(
                x.Id,
                x.Karat,
                x.Purity,
                x.Weight,
                x.TransactionType,
                x.Reference,
                x.TransactionDate
            ))
            .ToListAsync(cancellationToken);
    }

    public async Task<bool> Handle(ConvertScrapToInventoryCommand request, CancellationToken cancellationToken)
    {
        // The role check and the daily-closure guard both run before the transaction opens, so if
        // either throws, nothing is started and nothing needs a rollback.
        _auth.RequireRole(UserRole.Cashier);
        await ZalvoFen.Application.Common.DailyClosureGuard.EnsureTodayOpenAsync(_unitOfWork, cancellationToken);
        // Serializable isolation keeps the balance read and the later ledger debit isolated from
        // other concurrent transactions.
        await _unitOfWork.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);
        try
        {
            // 1. Verify available scrap balance
            if (request.SourcePurchaseItemId == null)
            {
                // The vault balance is checked only when no source purchase item is given, because
                // only that path debits the vault ledger below.
                var currentBalance = await _unitOfWork.Repository<ScrapVaultTransaction>()
                    .Query()
                    .Where(x => x.Karat == request.Karat && x.Purity == request.Purity)
                    .SumAsync(x => x.Weight, cancellationToken);

                // A request for the whole balance passes, leaving zero, which the balance query
                // then omits.
                if (request.Weight > currentBalance)
                {
                    throw new InvalidOperationException($"الوزن المطلوب تحويله ({request.Weight} غرام) يتجاوز الرصيد المتاح في خزنة الكسر لهذا العيار ({currentBalance} غرام).");
                }
            }

            // Generate barcode for tracking
            var barcode = await ZalvoFen.Application.Common.BarcodeHelper.GenerateUniqueBarcodeAsync(_unitOfWork, cancellationToken);

            // 2. Calculate labor cost based on LaborCost param if given, or 0
            decimal laborCostAmount = request.LaborCost > 0 ? Math.Round(request.LaborCost * request.Weight, 2) : 0;

            // 3. Add or Merge to Gold Tray
            if (request.TargetTrayId.HasValue)
            {
                // The barcode generated above is not applied to the tray. A missing item and a
                // non-bulk item raise the same ArgumentException.
                var targetTray = await _unitOfWork.Repository<ZalvoFen.Domain.Entities.GoldItem>().GetByIdAsync(request.TargetTrayId.Value);
                if (targetTray == null || !targetTray.IsBulkItem)
                {
                    throw new ArgumentException("الصينية المختارة غير موجودة أو ليست صينية.");
                }

                // Karat must match exactly, but purity may differ by up to 0.001: a 0.875 tray
                // accepts 0.8755 and rejects 0.877.
                if (targetTray.Karat != request.Karat || Math.Abs(targetTray.Purity - request.Purity) > 0.001m)
                {
                    throw new InvalidOperationException($"لا يمكن تحويل كسر عيار {request.Karat} ونقاوة {request.Purity:F3} إلى صينية بعيار {targetTray.Karat} ونقاوة {targetTray.Purity:F3}.");
                }

                // The labor added here is the per-gram LaborCost times the weight, rounded to 2
                // decimals, so 3.5 × 10.25 g gives 35.88. A LaborCost of zero or below adds 0.
                targetTray.AddBulkRestock(
                    piecesAdded: 1,
                    grossWeightAdded: request.Weight,
                    netWeightAdded: request.Weight,
                    laborCostAdded: laborCostAmount,
                    purchasePriceAdded: 0 // FIFO will handle valuation
                );
                _unitOfWork.Repository<ZalvoFen.Domain.Entities.GoldItem>().Update(targetTray);
            }
            else
            {
                // Unlike the tray path, the new item takes request.LaborCost as passed, not the
                // computed total. Gross and net weight are both the requested weight, the purchase
                // price is 0, and the item starts InVault under the generated barcode.
                var item = new ZalvoFen.Domain.Entities.GoldItem(
                    barcode: barcode,
                    productName: request.ProductName,
                    itemType: request.ItemType,
                    karat: request.Karat,
                    purity: request.Purity,
                    grossWeight: request.Weight,
                    netWeight: request.Weight,
                    laborCost: request.LaborCost,
                    stoneCost: 0,
                    profitMargin: 0,
                    supplierName: "عميل مستخدم",
                    purchasePrice: 0,
                    pieceCount: 1,
                    locationStatus: Domain.Enums.LocationStatus.InVault);

                await _unitOfWork.Repository<ZalvoFen.Domain.Entities.GoldItem>().AddAsync(item);
            }

            // 4. Update the source PurchaseInvoiceItem's scrap if sourceItemId is specified
            if (request.SourcePurchaseItemId.HasValue)
            {
                // Items are loaded eagerly so the matching item can be found and changed in
                // memory. If no invoice or item matches, no weight is consumed, and because this
                // branch skips the vault debit, the new inventory is saved with no offsetting
                // entry.
                var targetInvoice = await _unitOfWork.Repository<PurchaseInvoice>()
                    .Query()
                    .Include(x => x.Items)
                    .FirstOrDefaultAsync(x => x.Items.Any(i => i.Id == request.SourcePurchaseItemId.Value), cancellationToken);
                if (targetInvoice != null)
                {
                    var targetItem = targetInvoice.Items.FirstOrDefault(i => i.Id == request.SourcePurchaseItemId.Value);
                    if (targetItem != null)
                    {
                        // Both an item already marked converted and a request above its remaining
                        // weight are rejected, though the message quotes the item's total Weight.
                        if (targetItem.IsConverted || request.Weight > targetItem.RemainingWeight)
                        {
                            throw new InvalidOperationException($"الوزن المطلوب تحويله ({request.Weight} غرام) يتجاوز وزن القطعة المشتراة ({targetItem.Weight} غرام).");
                        }

                        targetItem.ConsumeWeight(request.Weight);
                        _unitOfWork.Repository<PurchaseInvoice>().Update(targetInvoice);

                        // When this consumption leaves the item converted, any gold item linked to
                        // it is deleted in the same transaction.
                        if (targetItem.IsConverted && targetItem.GoldItemId.HasValue)
                        {
                            var purchasedGoldItem = await _unitOfWork.Repository<GoldItem>().GetByIdAsync(targetItem.GoldItemId.Value);
                            if (purchasedGoldItem != null)
                            {
                                _unitOfWork.Repository<GoldItem>().Delete(purchasedGoldItem);
                            }
                        }
                    }
                }
            }
            else
            {
                // 5. Create transaction to debit vault using Karat and Purity directly
                var referenceLabel = request.TargetTrayId.HasValue ? "للصينية" : barcode;
                // The negative weight debits the vault ledger. The reference shows the fixed tray
                // label for a merge, or the new item's barcode.
                var trans = new ScrapVaultTransaction(
                    request.Karat,
                    request.Purity,
                    -request.Weight,
                    "تحويل للمخزن",
                    $"تحويل بضاعة مستعملة: {referenceLabel}"
                );
                // The accounting entry that follows receives the same reference label and the
                // rounded labor amount used for the tray.
                await _unitOfWork.Repository<ScrapVaultTransaction>().AddAsync(trans);

                // 5b. Record accounting entry for the conversion
                await _accountingEngine.RecordScrapToInventoryConversionAsync(
                    barcode: referenceLabel,
                    weight: request.Weight,
                    karat: request.Karat,
                    purity: request.Purity,
                    laborCost: laborCostAmount,
                    cancellationToken: cancellationToken
                );
            }

            // Changes are saved before the commit so that every insert, update and delete lands
            // inside the serializable transaction.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            await _unitOfWork.CommitTransactionAsync(cancellationToken);
            return true;
        }
        catch (Exception)
        {
            // Any failure, including the validation exceptions above, undoes the whole conversion,
            // and the bare throw keeps the original stack trace.
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            throw;
        }
    }
}
