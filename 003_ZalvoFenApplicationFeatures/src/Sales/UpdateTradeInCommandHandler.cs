/*
 * Edits a saved trade-in receipt by undoing everything the old receipt did and then recording a
 * fresh receipt under the same number and date. The handler checks permissions and input first,
 * then opens a serializable transaction. Inside it, the handler reverses the old journals,
 * soft-deletes the old scrap vault entries, puts stock back and soft-deletes the old receipt. It
 * then rebuilds scrap and sale lines from the request and posts new journals. Any failure after
 * the transaction opens rolls back all of these steps together.
 */
using ZalvoFen.Application.Common;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvoFen.Application.Features.Sales;

/// <summary>
/// Answers with the receipt number, which is the same before and after the edit.
/// </summary>
public class UpdateTradeInCommandHandler : IRequestHandler<UpdateTradeInCommand, string>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAccountingEngine _accountingEngine;
    private readonly IAuthorizationService _auth;

    public UpdateTradeInCommandHandler(IUnitOfWork unitOfWork, IAccountingEngine accountingEngine, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _accountingEngine = accountingEngine;
        _auth = auth;
    }

    public async Task<string> Handle(UpdateTradeInCommand request, CancellationToken cancellationToken)
    {
        // Runs before any validation or data access, so only admins reach the checks below.
        _auth.RequireRole(UserRole.Admin); 

        // Scrap sent into a tray must add at least one piece. Scrap without a target tray may
        // carry any count.
        if (request.ScrapItems.Any(x => x.TargetBulkItemId.HasValue && x.PiecesCount <= 0))
            throw new InvalidOperationException("عدد قطع الكسر المضافة إلى الصينية يجب أن يكون موجباً.");
        if (request.NewItems.Any(x => x.IsBulkItem && x.PiecesSold <= 0))
            throw new InvalidOperationException("عدد القطع المباعة من الصينية يجب أن يكون موجباً.");

        // These checks run before the transaction opens, so their failures need no rollback.
        if (await DailyClosureGuard.IsTodayClosedAsync(_unitOfWork, cancellationToken))
            throw new InvalidOperationException("لا يمكن التعديل لأن يومية اليوم قد تم إغلاقها.");

        try
        {
            // Serializable isolation keeps the stock rows read below from changing under
            // concurrent sales until commit.
            await _unitOfWork.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken); // ✅ Transaction Safety

            // 1. جلب الفاتورة القديمة مع أصنافها
            var oldReceipt = await _unitOfWork.Repository<TradeInReceipt>().Query()
                .Include(x => x.Items)
                .FirstOrDefaultAsync(x => x.Id == request.OldReceiptId, cancellationToken);

            // Receipts already counted in a Z report are locked, even when today is still open.
            if (oldReceipt == null) throw new InvalidOperationException("الفاتورة القديمة غير موجودة.");
            if (oldReceipt.IsIncludedInZReport) throw new InvalidOperationException("لا يمكن تعديل هذه الفاتورة لأنها مرحلة ضمن يومية مغلقة.");

            // Distinct ids let the count comparison on the next query be exact when several lines
            // share one gold item.
            var oldGoldIds = oldReceipt.Items.Where(x => x.GoldItemId != null).Select(x => x.GoldItemId!.Value).Distinct().ToList();
            
            // IgnoreQueryFilters brings back soft-deleted items too, so archived stock shows up as
            // IsDeleted and is not silently dropped from the count.
            var oldGoldItemStates = await _unitOfWork.Repository<GoldItem>()
                .Query()
                .IgnoreQueryFilters()
                .Where(x => oldGoldIds.Contains(x.Id))
                .Select(x => new { x.Id, x.IsBulkItem, x.IsDeleted })
                .ToListAsync(cancellationToken);

            // A count below the id count means some linked item no longer exists at all.
            if (oldGoldItemStates.Count != oldGoldIds.Count || oldGoldItemStates.Any(x => x.IsDeleted))
                throw new InvalidOperationException("لا يمكن تعديل المقايضة لأن مادة مخزون مرتبطة بها مفقودة أو مؤرشفة؛ أُوقف التعديل لحماية المخزون.");

            var oldBulkGoldIds = oldGoldItemStates.Where(x => x.IsBulkItem).Select(x => x.Id).ToHashSet();
            // The tray rollback below reads PiecesCount with a null-forgiving Value, so tray lines
            // without a positive stored count are rejected here first.
            if (oldReceipt.Items.Any(x => x.GoldItemId != null && oldBulkGoldIds.Contains(x.GoldItemId.Value) && (x.PiecesCount == null || x.PiecesCount <= 0)))
                throw new InvalidOperationException("لا يمكن تعديل مقايضة قديمة لصينية لأن عدد القطع الأصلي غير محفوظ؛ أُوقف التعديل لحماية المخزون.");

            // Kept because the old receipt is soft-deleted and the new one must reuse both values.
            var receiptNumber = oldReceipt.ReceiptNumber;
            var transactionDate = oldReceipt.TransactionDate;

            // 2. التراجع عن القيود المحاسبية القديمة
            var oldJournals = await _unitOfWork.Repository<JournalEntry>().Query()
                .Include(j => j.Lines)
                .Where(x => x.ReferenceNumber == $"TRD-{receiptNumber}")
                .ToListAsync(cancellationToken);

            // Old journals are found only by the reference text TRD plus the receipt number. Each
            // match is reversed with a reason naming the receipt, not deleted.
            foreach (var j in oldJournals)
            {
                await _accountingEngine.ReverseJournalEntryAsync(j.Id, $"تعديل فاتورة المقايضة {receiptNumber}", cancellationToken);
            }

            // 3. Clear the scrap vault transactions recorded for this trade-in
            var oldScrapTransactions = await _unitOfWork.Repository<ScrapVaultTransaction>().Query()
                .Where(x => x.Reference == $"مقايضة: {receiptNumber}")
                .ToListAsync(cancellationToken);

            // Matches on the same reference text that step 5 writes for loose scrap, so a later
            // edit finds the entries recreated here.
            foreach (var scrapTransaction in oldScrapTransactions)
            {
                scrapTransaction.SoftDelete();
                _unitOfWork.Repository<ScrapVaultTransaction>().Update(scrapTransaction);
            }

            // 4. التراجع عن مخزون الذهب (Rollback Stock)
            foreach (var oldItem in oldReceipt.Items.Where(x => !x.IsIncoming)) // Rollback the inventory that was deducted for new items
            {
                 // Outgoing lines are stock that was sold. Tray lines get their pieces and weight
                 // restocked, and single pieces go back to InVault so they can be sold again
                 // below.
                 if (oldItem.GoldItemId != null)
                 {
                     var goldItem = await _unitOfWork.Repository<GoldItem>().GetByIdAsync(oldItem.GoldItemId.Value);
                     if (goldItem != null)
                     {
                         if (goldItem.IsBulkItem)
                         {
                             goldItem.AddBulkRestock(oldItem.PiecesCount!.Value, oldItem.Weight, oldItem.Weight, 0, 0, true); // Return bulk
                             _unitOfWork.Repository<GoldItem>().Update(goldItem);
                         }
                         else
                         {
                             goldItem.UpdateStatus(LocationStatus.InVault); 
                             _unitOfWork.Repository<GoldItem>().Update(goldItem);
                         }
                     }
                 }
            }

            // Incoming lines with a tray id had scrap added to that tray, so their pieces and
            // weight are taken back out. Loose scrap has no gold id and was undone in step 3.
            foreach (var oldItem in oldReceipt.Items.Where(x => x.IsIncoming)) // Rollback the stock that was brought IN (payment items given by customer)
            {
                if (oldItem.GoldItemId != null)
                {
                    var goldItem = await _unitOfWork.Repository<GoldItem>().GetByIdAsync(oldItem.GoldItemId.Value);
                    if (goldItem != null && goldItem.IsBulkItem)
                    {
                        goldItem.DeductBulkSale(oldItem.PiecesCount!.Value, oldItem.Weight, oldItem.Weight);
                        _unitOfWork.Repository<GoldItem>().Update(goldItem);
                    }
                }
            }

            // Items are soft-deleted with the receipt so neither shows up once the new receipt
            // exists.
            oldReceipt.SoftDelete();
            foreach (var oldItem in oldReceipt.Items) oldItem.SoftDelete();
            _unitOfWork.Repository<TradeInReceipt>().Update(oldReceipt);


            // 5. جلب الفاتورة الجديدة المعدلة (Prepare New Receipt)
            decimal totalScrapValue = request.ScrapItems.Sum(x => Math.Round(x.Weight * x.ScrapPrice, 0, MidpointRounding.AwayFromZero));
            // Labor is summed separately and does not enter the settlement cap below.
            decimal totalGoldSoldValue = request.NewItems.Sum(x => x.RetailPrice);
            decimal totalGoldSoldLabor = request.NewItems.Sum(x => x.LaborCost);
            
            // Scrap values are rounded per line before summing. With weight 2.5 and price 301, the
            // line gives 752.5, which rounds away from zero to 753. Against sales of 5000 the cap
            // is 4247, so 4247.01 passes and 4247.02 fails.
            decimal maxAllowedSettlement = totalGoldSoldValue - totalScrapValue;
            if (request.NetSettlementAmount > maxAllowedSettlement + 0.01m)
                throw new InvalidOperationException("قيمة التسوية المدخلة غير صحيحة.");

            // The old creator is kept when present, so the edit does not reassign who made the
            // receipt.
            var receipt = new TradeInReceipt(
                receiptNumber,
                request.CustomerName,
                totalScrapValue,
                totalGoldSoldValue,
                totalGoldSoldLabor,
                request.NetSettlementAmount,
                request.PaymentMethod,
                request.AmountPaid,
                request.CustomerId,
                oldReceipt.CreatedBy ?? request.CashierUsername
            );
            
            // Sets the date by reflection so the rebuilt receipt stays on the original transaction
            // date. If the property were renamed, GetProperty would return null and the
            // null-forgiving call would throw.
            typeof(TradeInReceipt).GetProperty("TransactionDate")!.SetValue(receipt, transactionDate);

            foreach (var scrapItem in request.ScrapItems)
            {
                Guid? targetBulkId = null;
                // Scrap aimed at a tray restocks that tray and records its id on the line. Scrap
                // without a target goes to the scrap vault instead.
                if (scrapItem.TargetBulkItemId.HasValue)
                {
                    var bulkGold = await _unitOfWork.Repository<GoldItem>().GetByIdAsync(scrapItem.TargetBulkItemId.Value);
                    // If the target tray is not found, the edit stops so the scrap stays accounted for.
                    if (bulkGold == null)
                        throw new InvalidOperationException("الصينية المحددة لإضافة الكسر غير موجودة.");
                    if (bulkGold != null)
                    {
                        bulkGold.AddBulkRestock(scrapItem.PiecesCount, scrapItem.Weight, scrapItem.Weight, 0, scrapItem.ScrapPrice * scrapItem.Weight, true);
                        targetBulkId = bulkGold.Id;
                    }
                }
                else
                {
                    // The reference text must stay identical to the step 3 lookup for future edits
                    // to clear this entry.
                    var scrapTransaction = new ScrapVaultTransaction(scrapItem.Karat, scrapItem.Purity, scrapItem.Weight, "مقبوضات استبدال (كسر)", $"مقايضة: {receiptNumber}");
                    await _unitOfWork.Repository<ScrapVaultTransaction>().AddAsync(scrapTransaction);
                }

                // The line value here is the unrounded weight times price, while the receipt total
                // used the rounded per-line sum.
                receipt.Items.Add(new TradeInItem(
                    targetBulkId,
                    $"Gold Scrap {scrapItem.Karat}K",
                    scrapItem.Weight,
                    scrapItem.Karat,
                    scrapItem.Purity,
                    scrapItem.Weight * scrapItem.ScrapPrice,
                    isIncoming: true,
                    piecesCount: scrapItem.PiecesCount
                ));
            }

            foreach (var newItem in request.NewItems)
            {
                // Stock is checked again after the rollback, so items from the old receipt are
                // available again.
                var goldItem = await _unitOfWork.Repository<GoldItem>().GetByIdAsync(newItem.ItemId);
                // Requested items that are not found stop the edit, since their prices already
                // count in the totals computed above.
                if (goldItem == null)
                    throw new InvalidOperationException("إحدى القطع المطلوبة غير موجودة في المخزون.");
                if (goldItem != null)
                {
                    // Items from the old receipt were set back to InVault earlier in this
                    // transaction, so selling them again does not trip this check.
                    if (goldItem.LocationStatus == LocationStatus.Sold)
                        throw new InvalidOperationException($"القطعة {goldItem.Barcode} مباعة بالفعل في فاتورة أخرى.");

                    // Tray items lose only the pieces and weight sold. Single pieces are marked
                    // sold outright.
                    if (newItem.IsBulkItem)
                    {
                        goldItem.DeductBulkSale(newItem.PiecesSold, newItem.WeightSold, newItem.WeightSold);
                    }
                    else
                    {
                        goldItem.MarkAsSold();
                    }

                    // Tray lines store the pieces sold, which a later edit needs to pass the
                    // stored-count check and restock the tray.
                    receipt.Items.Add(new TradeInItem(
                        goldItem.Id,
                        goldItem.ItemType,
                        newItem.IsBulkItem ? newItem.WeightSold : goldItem.NetWeight,
                        goldItem.Karat,
                        goldItem.Purity,
                        newItem.RetailPrice,
                        isIncoming: false,
                        piecesCount: newItem.IsBulkItem ? newItem.PiecesSold : 1
                    ));
                }
            }

            // 6. جدولة القيود الجديدة وحفظ الفاتورة
            await _accountingEngine.RecordTradeInAsync(receipt, cancellationToken);
            // The receipt is added after the journals are recorded. One save and commit then
            // persist every change in this handler.
            await _unitOfWork.Repository<TradeInReceipt>().AddAsync(receipt);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            await _unitOfWork.CommitTransactionAsync(cancellationToken);

            // Returns the reused number, so callers keep referring to the same receipt.
            return receiptNumber;
        }
        catch (Exception)
        {
            // Undoes journal reversals, stock moves and soft deletes before the original exception
            // is rethrown.
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            throw;
        }
    }
}
