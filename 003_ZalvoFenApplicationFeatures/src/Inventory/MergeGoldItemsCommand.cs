/*
 * Merges several gold items of the same karat and purity into one new bulk item, for managers
 * only. Inside one serializable transaction the handler loads the selected items, checks them, and
 * builds the merged item from their summed weights and pieces, a weight-averaged labor cost and
 * summed stone cost. For each source item it writes an audit entry, posts an inventory deletion to
 * the accounting engine, and either marks the item Deleted or removes it. The labor amounts
 * returned by those deletions are summed into one inventory addition entry for the merged item.
 * The handler then saves and commits, and any exception rolls everything back and is rethrown.
 */
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using MediatR;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Common;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Application.Features.Inventory
{
    public class MergeGoldItemsHandler : IRequestHandler<MergeGoldItemsCommand, bool>
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly ICurrentUserService _currentUserService;
        /// <summary>
        /// Posts the ledger entries: a deletion for each source item and an addition for the merged
        /// item.
        /// </summary>
        private readonly Features.Accounting.IAccountingEngine _accountingEngine;
        private readonly IAuthorizationService _auth;

        public MergeGoldItemsHandler(IUnitOfWork unitOfWork, ICurrentUserService currentUserService, Features.Accounting.IAccountingEngine accountingEngine, IAuthorizationService auth)
        {
            _unitOfWork = unitOfWork;
            _currentUserService = currentUserService;
            _accountingEngine = accountingEngine;
            _auth = auth;
        }

        public async Task<bool> Handle(MergeGoldItemsCommand request, CancellationToken ct)
        {
            _auth.RequireRole(UserRole.Manager);
            // At least two ids are needed, but duplicates are not rejected here; they fail the
            // count check below instead.
            if (request.SourceItemIds.Count < 2)
                throw new ArgumentException("يجب اختيار صنفين على الأقل للدمج.");

            // The serializable transaction covers the reads and checks, barcode generation and
            // every write below, so two merges of the same items cannot both pass the checks.
            await _unitOfWork.BeginTransactionAsync(IsolationLevel.Serializable, ct);
            try
            {
                var items = await _unitOfWork.Repository<GoldItem>().Query()
                    .Where(x => request.SourceItemIds.Contains(x.Id))
                    .ToListAsync(ct);

                // The Contains query returns each matching row once, so a missing id or a repeated
                // id (for example [5, 5, 7] loads two rows for three ids) makes the counts differ
                // and aborts the merge.
                if (items.Count != request.SourceItemIds.Count)
                    throw new Exception("بعض الأصناف المحددة غير موجودة.");

                // Validate compatible Karats/Purity
                if (items.Select(x => x.Karat).Distinct().Count() > 1 ||
                    items.Select(x => x.Purity).Distinct().Count() > 1)
                    throw new ArgumentException("لا يمكن دمج أصناف تختلف في العيار أو النقاوة.");

                // Only items held in the safe or the showcase may be merged; any other location
                // status rejects the whole request.
                if (items.Any(x => x.LocationStatus != LocationStatus.InSafe && x.LocationStatus != LocationStatus.InShowcase))
                    throw new ArgumentException("لا يمكن دمج أصناف إلا إذا كانت حالتها داخل الخزنة أو المعرض (غير مفقودة، غير محجوزة، وليست كسراً).");

                decimal totalWeight = items.Sum(x => x.NetWeight);
                decimal totalGrossWeight = items.Sum(x => x.GrossWeight);
                // A bulk item adds its own piece count and any other item adds one; a bulk item of
                // 5 pieces plus a single piece gives 6.
                int totalPieces = items.Sum(x => x.IsBulkItem ? x.PieceCount : 1);
                
                // Karat and purity were checked to match, so any item can supply them; the
                // supplier name is also taken from this first item.
                var refItem = items.First();

                // A blank or whitespace barcode from the request is replaced by a generated one.
                string barcode = string.IsNullOrWhiteSpace(request.NewBarcode) 
                    ? await BarcodeHelper.GenerateUniqueBarcodeAsync(_unitOfWork, ct)
                    : request.NewBarcode;

                // Calculate weighted average labor cost
                decimal weightedLaborCost = totalWeight > 0 
                    ? items.Sum(x => x.NetWeight * x.LaborCost) / totalWeight 
                    : 0;

                var mergedItem = new GoldItem(
                    barcode, request.NewProductName, request.NewItemType,
                    refItem.Karat, refItem.Purity, totalGrossWeight, totalWeight,
                    weightedLaborCost,
                    items.Sum(x => x.StoneCost),
                    0, refItem.SupplierName, 0, 0, true, totalPieces);

                await _unitOfWork.Repository<GoldItem>().AddAsync(mergedItem);

                decimal carriedLaborIQD = 0;
                decimal carriedLaborUSD = 0;

                foreach (var item in items)
                {
                    var details = $"Barcode: {item.Barcode}, Name: {item.ProductName}, Weight: {item.NetWeight}, Pieces: {item.PieceCount}";
                    var log = new AuditLog
                    {
                        UserId = string.IsNullOrEmpty(_currentUserService.UserName) ? _currentUserService.UserId ?? "System" : _currentUserService.UserName,
                        TableName = "GoldItem",
                        ActionType = "Inventory Merge",
                        OldValues = details,
                        NewValues = $"Merged into: {request.NewProductName} ({barcode})"
                    };
                    await _unitOfWork.Repository<AuditLog>().AddAsync(log);

                    // The engine returns the IQD and USD labor it booked for the removed item; the
                    // running totals carry that labor over to the merged item's addition entry.
                    var (recordedLaborIQD, recordedLaborUSD) = await _accountingEngine.RecordInventoryDeletionAsync(item, ct);
                    carriedLaborIQD += recordedLaborIQD;
                    carriedLaborUSD += recordedLaborUSD;

                    // With KeepOriginals the rows stay in the table but get the Deleted status;
                    // otherwise they are removed outright.
                    if (request.KeepOriginals)
                    {
                        item.UpdateStatus(LocationStatus.Deleted);
                        _unitOfWork.Repository<GoldItem>().Update(item);
                    }
                    else
                    {
                        _unitOfWork.Repository<GoldItem>().Delete(item);
                    }
                }

                // New Inventory Addition Ledger Entry
                await _accountingEngine.RecordInventoryAdditionAsync(
                    mergedItem, 
                    carriedLaborIQD, 
                    ct, 
                    carriedLaborUSD
                );

                // The merged item, audit logs and source changes are saved together before the
                // commit, so they persist as one unit.
                await _unitOfWork.SaveChangesAsync(ct);
                await _unitOfWork.CommitTransactionAsync(ct);
                return true;
            }
            catch
            {
                await _unitOfWork.RollbackTransactionAsync(ct);
                throw;
            }
        }
    }
}
