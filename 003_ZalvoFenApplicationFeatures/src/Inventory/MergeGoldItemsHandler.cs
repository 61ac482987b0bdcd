/*
 * Merges two or more gold stock items of identical karat and purity into one new bulk item within
 * a single serializable transaction. After the checks pass, weights and piece counts are summed,
 * labour cost is averaged by net weight, and the new item is added. Each source then gets an audit
 * row, and the accounting engine records its removal and returns the labour value it releases (IQD
 * and USD). Any negative scrap balance is moved from the source barcode to the merged barcode, and
 * the source is archived or deleted. The summed labour is finally booked as the merged item's
 * addition before saving and committing; any exception rolls everything back and is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Application.Common;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Features.Accounting;

namespace ZalvoFen.Application.Features.Inventory
{
    /// <summary>
    /// Merges two or more stock items into one; when KeepOriginals is true the sources are kept as
    /// Archived rows instead of being removed.
    /// </summary>
    public record MergeGoldItemsCommand(List<Guid> SourceItemIds, string NewProductName, string NewItemType, string NewBarcode, bool KeepOriginals = false) : IRequest<bool>;

    public class MergeGoldItemsHandler : IRequestHandler<MergeGoldItemsCommand, bool>
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly ICurrentUserService _currentUserService;
        private readonly IAccountingEngine _accountingEngine;
        private readonly IAuthorizationService _auth;

        public MergeGoldItemsHandler(
            IUnitOfWork unitOfWork, 
            ICurrentUserService currentUserService,
            IAccountingEngine accountingEngine,
            IAuthorizationService auth)
        {
            _unitOfWork = unitOfWork;
            _currentUserService = currentUserService;
            _accountingEngine = accountingEngine;
            _auth = auth;
        }

        /// <summary>
        /// Returns true only after the commit succeeds; every rejection or failure surfaces as an
        /// exception rather than a false result.
        /// </summary>
        public async Task<bool> Handle(MergeGoldItemsCommand request, CancellationToken ct)
        {
            _auth.RequireRole(UserRole.Cashier); // الدمج متاح للجميع

            // This check runs before the transaction opens, so rejecting here needs no rollback.
            if (request.SourceItemIds.Count < 2) throw new ArgumentException("يجب اختيار صنفين على الأقل للدمج.");

            // Every write below, including ledger and scrap entries, commits or rolls back
            // together. The items are read inside it, so two merges of the same items cannot both
            // pass the checks.
            await _unitOfWork.BeginTransactionAsync(IsolationLevel.Serializable, ct);
            try
            {
                var items = await _unitOfWork.Repository<GoldItem>()
                    .Query()
                    .Where(x => request.SourceItemIds.Contains(x.Id))
                    .ToListAsync(ct);

                // Duplicate ids also fail here: for ids [A, A, B] the query returns two rows, and
                // 3 != 2 throws, which the catch turns into a rollback.
                if (items.Count != request.SourceItemIds.Count) throw new Exception("بعض الأصناف المحددة غير موجودة.");

                // نظام الأمان (1): تطابق العيار والنقاوة
                if (items.Select(x => x.Karat).Distinct().Count() > 1 || items.Select(x => x.Purity).Distinct().Count() > 1)
                    throw new ArgumentException("لا يمكن دمج أصناف تختلف في العيار أو النقاوة.");

                // نظام الأمان (2): فحص الحالة
                if (items.Any(x => x.LocationStatus != LocationStatus.InVault && x.LocationStatus != LocationStatus.InShowroom))
                    throw new ArgumentException("لا يمكن دمج أصناف إلا إذا كانت حالتها داخل الخزنة أو المعرض (غير مفقودة، غير محجوزة، وليست كسراً).");

                // 1. حساب القيم الإجمالية
                decimal totalNetWeight = items.Sum(x => x.NetWeight);
                decimal totalGrossWeight = items.Sum(x => x.GrossWeight);
                // Bulk items add their PieceCount and single items add 1; a bulk item holding 5
                // pieces plus one single item gives 6.
                int totalPieceCount = items.Sum(x => x.IsBulkItem ? x.PieceCount : 1);
                // Karat and purity are equal across all items after the check above, so taking
                // them from the first is safe for those fields; the supplier name also comes from
                // whichever item is listed first.
                var firstItem = items.First();

                // توليد باركود فريد إن لم يكن مخصصاً
                string mergedBarcode = string.IsNullOrWhiteSpace(request.NewBarcode) 
                    ? await BarcodeHelper.GenerateUniqueBarcodeAsync(_unitOfWork, ct) 
                    : request.NewBarcode;

                // حساب المصنعية المرجحة بالوزن (مجموع الوزن الصافي × المصنعية / مجموع الوزن الصافي)
                decimal weightedLaborCost = totalNetWeight > 0 ? items.Sum(x => x.NetWeight * x.LaborCost) / totalNetWeight : 0;

                // 2. إنشاء الصنف الجديد
                var mergedItem = new GoldItem(
                    barcode: mergedBarcode,
                    productName: request.NewProductName, 
                    itemType: request.NewItemType,
                    karat: firstItem.Karat, 
                    purity: firstItem.Purity,
                    netWeight: totalNetWeight,
                    grossWeight: totalGrossWeight,
                    laborCost: weightedLaborCost,
                    stoneCost: items.Sum(x => x.StoneCost),
                    profitMargin: 0,
                    supplierName: firstItem.SupplierName, 
                    purchasePrice: 0, 
                    purchaseGoldRate: 0, 
                    isBulkItem: true, 
                    pieceCount: totalPieceCount, 
                    locationStatus: LocationStatus.InVault
                );

                // The new item starts with zero purchase price, gold rate and margin, is flagged
                // bulk and placed in the vault. Its labour is weighted by net weight: 10 g at 5
                // plus 30 g at 1 gives (50 + 30) / 40 = 2.
                await _unitOfWork.Repository<GoldItem>().AddAsync(mergedItem);

                // 3. حساب القيمة المالية الإجمالية دفترياً
                decimal totalMergedLaborIQD = 0;
                // These totals start at zero and collect the labour values the engine returns for
                // each source in the loop.
                decimal totalMergedLaborUSD = 0;

                // 4. معالجة الأصناف المصدر
                foreach (var item in items)
                {
                    // Captured before the source is archived or deleted, so the audit row
                    // describes the item as it was.
                    var oldValues = $"Barcode: {item.Barcode}, Name: {item.ProductName}, Weight: {item.NetWeight}, Pieces: {item.PieceCount}";
                    
                    // The user recorded is the user name, else the user id, else "System".
                    var auditLog = new AuditLog
                    {
                        UserId = string.IsNullOrEmpty(_currentUserService.UserName) ? _currentUserService.UserId ?? "System" : _currentUserService.UserName,
                        TableName = "GoldItem",
                        ActionType = "Inventory Merge",
                        OldValues = oldValues,
                        NewValues = $"Merged into: {request.NewProductName} ({mergedBarcode})"
                    };
                    await _unitOfWork.Repository<AuditLog>().AddAsync(auditLog);

                    // The labour cost (IQD and USD) released here is summed across all sources.
                    // It then becomes the opening value of the merged piece.
                    var (removedLaborIQD, removedLaborUSD) = await _accountingEngine.RecordInventoryDeletionAsync(item, ct);
                    
                    // نقل حركات الكسر المرتبطة بالصنف إلى الباركود الجديد (للحفاظ على دقة دفاتر الكسر)
                    string conversionRef = "تحويل بضاعة مستعملة: " + item.Barcode;
                    // Scrap history for a source is matched either by its bare barcode or by the
                    // conversion reference built from it; only karat, purity and weight are read.
                    var scrapTxs = await _unitOfWork.Repository<ScrapVaultTransaction>()
                        .Query()
                        .Where(x => x.Reference == item.Barcode || x.Reference == conversionRef)
                        .Select(x => new { x.Karat, x.Purity, x.Weight })
                        .ToListAsync(ct);
                    
                    // Transfer entries are written only if at least one of these movements is
                    // negative; otherwise the source's scrap history is left as it is.
                    if (scrapTxs.Any(x => x.Weight < 0)) 
                    {
                        var grouped = scrapTxs.GroupBy(x => new { x.Karat, x.Purity });
                        foreach (var g in grouped)
                        {
                            // The group sum is negated so it can cancel the balance. Movements of
                            // -8 and +3 sum to -5, giving totalWeight 5.
                            decimal totalWeight = -g.Sum(x => x.Weight);
                            // A group that already nets to zero has nothing to move and gets no
                            // entries.
                            if (totalWeight != 0)
                            {
                                // Posting +totalWeight under the source barcode brings that
                                // barcode's net for this karat and purity to zero.
                                await _unitOfWork.Repository<ScrapVaultTransaction>().AddAsync(new ScrapVaultTransaction(
                                    karat: g.Key.Karat, 
                                    purity: g.Key.Purity, 
                                    weight: totalWeight, 
                                    transactionType: "نقل كسر إلى قطعة مدمجة", 
                                    reference: item.Barcode
                                ));

                                // The opposite amount under the merged barcode carries the
                                // original balance (-5 in the example), so the pair nets to zero
                                // and the vault's overall total is unchanged.
                                await _unitOfWork.Repository<ScrapVaultTransaction>().AddAsync(new ScrapVaultTransaction(
                                    karat: g.Key.Karat, 
                                    purity: g.Key.Purity, 
                                    weight: -totalWeight, 
                                    transactionType: "نقل كسر إلى قطعة مدمجة", 
                                    reference: mergedBarcode
                                ));
                            }
                        }
                    }

                    // Summed per source so the merged item's opening value equals everything
                    // released by the deletions above.
                    totalMergedLaborIQD += removedLaborIQD;
                    totalMergedLaborUSD += removedLaborUSD;
                    
                    // Keeping originals marks them Archived instead of removing them. This keeps
                    // them out of the vault and shop-floor states that a later merge accepts.
                    if (request.KeepOriginals)
                    {
                        item.UpdateStatus(LocationStatus.Archived);
                        _unitOfWork.Repository<GoldItem>().Update(item);
                    }
                    else
                    {
                        // Without KeepOriginals the source row is removed once changes are saved.
                        _unitOfWork.Repository<GoldItem>().Delete(item);
                    }
                }

                // 5. إضافة قيمة الدمج إلى الصنف الجديد وتسجيل دفتر الدمج
                await _accountingEngine.RecordInventoryAdditionAsync(mergedItem, totalMergedLaborIQD, ct, totalMergedLaborUSD);

                // Changes must be saved before the commit so that every added, updated and deleted
                // row belongs to this transaction.
                await _unitOfWork.SaveChangesAsync(ct);
                await _unitOfWork.CommitTransactionAsync(ct);

                return true;
            }
            catch (Exception)
            {
                await _unitOfWork.RollbackTransactionAsync(ct);
                // Rethrowing after the rollback keeps the original exception for the caller.
                throw;
            }
        }
    }
}
