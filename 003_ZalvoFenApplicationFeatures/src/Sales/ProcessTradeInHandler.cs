/*
 * Handles an admin's trade-in, where the customer's scrap gold is taken in against new items sold.
 * Scrap and new-item inputs are first checked against sign rules and a cap tied to the market
 * price, and the trade is refused if the day is closed. Then, inside one serializable transaction,
 * it builds a receipt and books each scrap line into a bulk tray or the scrap vault. It deducts or
 * marks sold each outgoing item, records accounting entries, saves and commits. Any failure inside
 * rolls back and rethrows; on success the receipt number is returned.
 */
using MediatR;
using System;
using System.Threading;
using System.Threading.Tasks;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Application.Features.Accounting;

namespace ZalvoFen.Application.Features.Sales
{
    using System.Data;
    using System.Linq;
    using ZalvoFen.Application.Common;
    using ZalvoFen.Application.Common.Interfaces;
    using ZalvoFen.Domain.Enums;

    public class ProcessTradeInHandler : IRequestHandler<ProcessTradeInCommand, string>
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly IGoldPriceService _goldPriceService;
        private readonly IAccountingEngine _accountingEngine;
        private readonly ZalvoFen.Application.Common.Interfaces.IAuthorizationService _auth;

        public ProcessTradeInHandler(IUnitOfWork unitOfWork, IGoldPriceService goldPriceService, IAccountingEngine accountingEngine, ZalvoFen.Application.Common.Interfaces.IAuthorizationService auth)
        {
            _unitOfWork = unitOfWork;
            _goldPriceService = goldPriceService;
            _accountingEngine = accountingEngine;
            _auth = auth;
        }

        public async Task<string> Handle(ProcessTradeInCommand request, CancellationToken cancellationToken)
        {
            // Authorization is checked before any validation or price lookup, so a caller without
            // the Admin role triggers no further work.
            _auth.RequireRole(ZalvoFen.Domain.Enums.UserRole.Admin);

            if (request.AmountPaid < 0) throw new InvalidOperationException("المبلغ المدفوع لا يمكن أن يكون سالباً.");

            // Validation for scrap
            foreach (var scrap in request.ScrapItems)
            {
                // Zero weight or price passes these checks; only negatives are refused. A positive
                // piece count is required only when the scrap restocks a bulk tray.
                if (scrap.Weight < 0 || scrap.ScrapPrice < 0) throw new InvalidOperationException("لا يمكن استلام ذهب بوزن أو سعر سالب.");
                if (scrap.TargetBulkItemId.HasValue && scrap.PiecesCount <= 0)
                    throw new InvalidOperationException("عدد قطع الكسر المضافة إلى الصينية يجب أن يكون موجباً.");

                // Validate scrap price does not exceed 120% of current market price
                if (scrap.Weight > 0)
                {
                    // A current price per gram is fetched for each scrap line with positive
                    // weight. For example, a market price of 4,000 gives a cap of 4,800, so 4,801
                    // is refused; a market price of zero or less skips the cap entirely.
                    decimal marketPrice = await _goldPriceService.GetCurrentPricePerGramAsync(scrap.Karat);
                    var maxByPercent = marketPrice * 1.2m; // 120% of market
                    if (marketPrice > 0 && scrap.ScrapPrice > maxByPercent)
                    {
                        throw new InvalidOperationException($"سعر الكسر ({scrap.ScrapPrice:N0}) يتجاوز الحد الأقصى ({maxByPercent:N0}) وهو 120% من سعر السوق ({marketPrice:N0}) لعيار {scrap.Karat}.");
                    }
                }
            }
            // Validation for new items
            foreach (var newItem in request.NewItems)
            {
                // Bulk tray sales need a strictly positive weight, while a single piece may report
                // zero weight; prices and labor may be zero but not negative.
                if ((newItem.IsBulkItem ? newItem.WeightSold <= 0 : newItem.WeightSold < 0) || newItem.RetailPrice < 0 || newItem.LaborCost < 0) throw new InvalidOperationException("لا يمكن بيع قطع بوزن أو سعر أو أجرة سالبة.");
                if (newItem.IsBulkItem && newItem.PiecesSold <= 0)
                    throw new InvalidOperationException("عدد القطع المباعة من الصينية يجب أن يكون موجباً.");
            }

            // The closed-day check runs before the transaction opens, so a refusal here leaves
            // nothing to roll back.
            if (await DailyClosureGuard.IsTodayClosedAsync(_unitOfWork, cancellationToken))
                throw new InvalidOperationException("لا يمكن تنفيذ المبادلة لأن الصندوق مغلق لهذا اليوم.");

            // Serializable isolation covers the item lookups and stock changes below, and every
            // step up to the commit sits inside this try.
            await _unitOfWork.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken);
            try
            {

            var receiptNumber = $"TRD-{DateTime.Now:yyyyMMddHHmmss}";
            
            // Calculate totals
            decimal totalIncoming = request.ScrapItems.Sum(x => Math.Round(x.Weight * x.ScrapPrice, 0, MidpointRounding.AwayFromZero));
            // Each scrap line was rounded to whole units before summing (2.3333 g × 1,500 =
            // 3,499.95 becomes 3,500). Retail prices and labor are summed as entered, with labor
            // kept apart from the retail total.
            decimal totalOutgoing = request.NewItems.Sum(x => x.RetailPrice);
            decimal totalOutgoingLabor = request.NewItems.Sum(x => x.LaborCost);

            // Reconciliation: Allow for small rounding differences (up to 0.01)
            decimal maxRequired = totalOutgoing - totalIncoming;
            // Only an upper bound is enforced: with outgoing 50,000 and incoming 31,500 the net
            // may be at most 18,500.01, and any lower or negative value is accepted.
            if (request.NetSettlementAmount > maxRequired + 0.01m) 
                throw new InvalidOperationException($"المبلغ الصافي غير متطابق. المتوقع كحد أقصى: {maxRequired:N2}، المدخل: {request.NetSettlementAmount:N2}.");
            
            // Create Receipt
            var receipt = new ZalvoFen.Domain.Entities.TradeInReceipt(
                receiptNumber,
                request.CustomerName,
                totalIncoming,
                totalOutgoing,
                totalOutgoingLabor,
                request.NetSettlementAmount,
                request.PaymentMethod,
                request.AmountPaid,
                request.CustomerId,
                request.CashierUsername
            );

            // 1. Process INCOMING Scrap
            foreach (var scrap in request.ScrapItems)
            {
                Guid? itemId = null;
                // If restocking a bulk tray, add weight to existing bulk item
                if (scrap.TargetBulkItemId.HasValue)
                {
                    // Scrap aimed at a bulk tray goes into that item's AddBulkRestock with its
                    // pieces, weight and price times weight, and the receipt line is linked to the
                    // tray; an unknown tray id aborts the whole trade.
                    var bulkItem = await _unitOfWork.Repository<GoldItem>().GetByIdAsync(scrap.TargetBulkItemId.Value);
                    if (bulkItem == null) throw new Exception($"Bulk Item {scrap.TargetBulkItemId.Value} not found.");
                    
                    bulkItem.AddBulkRestock(scrap.PiecesCount, scrap.Weight, scrap.Weight, 0, scrap.ScrapPrice * scrap.Weight, true);
                    itemId = bulkItem.Id;
                }
                else
                {
                    // Regular scrap goes to Scrap Vault
                    var scrapTx = new ZalvoFen.Domain.Entities.ScrapVaultTransaction(
                        scrap.Karat, 
                        scrap.Purity, 
                        scrap.Weight, 
                        "مقبوضات استبدال (كسر)", 
                        $"مقايضة: {receiptNumber}"
                    );
                    await _unitOfWork.Repository<ZalvoFen.Domain.Entities.ScrapVaultTransaction>().AddAsync(scrapTx);
                }

                // The line value here is weight times price without the whole-unit rounding used
                // for the receipt's incoming total; vault scrap lines carry a null item id.
                receipt.Items.Add(new ZalvoFen.Domain.Entities.TradeInItem(
                    itemId, 
                    $"Gold Scrap {scrap.Karat}K", 
                    scrap.Weight, 
                    scrap.Karat, 
                    scrap.Purity, 
                    scrap.Weight * scrap.ScrapPrice, 
                    true,
                    scrap.PiecesCount
                ));
            }

            // 2. Process OUTGOING New Items
            foreach (var newItem in request.NewItems)
            {
                var item = await _unitOfWork.Repository<GoldItem>().GetByIdAsync(newItem.ItemId);
                if (item == null) throw new Exception($"القطعة {newItem.ItemId} غير موجودة.");
                // An item already sold is refused for bulk and single pieces alike, before any
                // stock change is made.
                if (item.LocationStatus == LocationStatus.Sold) throw new InvalidOperationException($"القطعة {item.Barcode} مباعة مسبقاً ولا يمكن إعادة بيعها.");

                if (newItem.IsBulkItem)
                {
                    // For bulk trays the leftover weight returned by the deduction is booked as
                    // inventory shrinkage when positive; single pieces are simply marked sold.
                    var shrinkage = item.DeductBulkSale(newItem.PiecesSold, newItem.WeightSold, newItem.WeightSold).leftoverWeight;
                    if (shrinkage > 0)
                    {
                        await _accountingEngine.RecordInventoryShrinkageAsync(item, shrinkage, cancellationToken);
                    }
                }
                else
                {
                    item.MarkAsSold();
                }

                // Bulk lines record the weight and pieces sold; single pieces record the item's
                // own net weight and a count of one.
                receipt.Items.Add(new ZalvoFen.Domain.Entities.TradeInItem(
                    item.Id,
                    item.ItemType,
                    newItem.IsBulkItem ? newItem.WeightSold : item.NetWeight, // Use sold weight for bulk
                    item.Karat,
                    item.Purity,
                    newItem.RetailPrice,
                    false, // isIncoming = false
                    newItem.IsBulkItem ? newItem.PiecesSold : 1
                ));
            }

            // Accounting entries are recorded from the complete receipt, so they must come after
            // both loops have filled its items; the save then flushes all tracked changes before
            // the commit.
            await _accountingEngine.RecordTradeInAsync(receipt, cancellationToken);
            await _unitOfWork.Repository<ZalvoFen.Domain.Entities.TradeInReceipt>().AddAsync(receipt);
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            await _unitOfWork.CommitTransactionAsync(cancellationToken);
            return receiptNumber;
            }
            catch
            {
                // A failure while rolling back is swallowed so that the original exception is the
                // one rethrown.
                try
                {
                    await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                }
                catch
                {
                }
                throw;
            }
        }
    }
}
