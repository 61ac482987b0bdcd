/*
 * Closes a pending job order when the workshop returns its gold as finished pieces and declared
 * waste. Input checks run first, then a serializable transaction loads the order. Each piece's
 * weight is converted to weight at the purity the issue posted, and the books must balance: sent
 * weight equals received weight plus declared waste, within 0.01 g. Each piece then becomes a
 * receipt and either restocks a bulk item or creates a new gold item, with its own accounting
 * entry. Settlement, workshop gold release, waste posting and order completion follow, all saved
 * in one commit; any exception rolls the whole transaction back.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Application.Features.Manufacturing
{
    public partial class JobOrderHandlers
    {
        public async Task<Guid> Handle(ReceiveJobOrderCommand request, CancellationToken cancellationToken)
        {
            // The role and open-day checks run before the transaction starts, so a rejected
            // request leaves nothing to roll back.
            _auth.RequireRole(Domain.Enums.UserRole.Accountant);
            await Application.Common.DailyClosureGuard.EnsureTodayOpenAsync(_unitOfWork, cancellationToken);

            // Zero waste is allowed; only a negative value is rejected.
            if (request.WasteWeight < 0)
                throw new Exception("لا يمكن أن يكون الهدر سالباً.");

            foreach (var it in request.ReceivedItems)
            {
                // A piece must weigh more than zero, while a labor cost of zero is accepted.
                if (it.Weight <= 0 || it.LaborCost < 0)
                    throw new Exception("لا يمكن استلام بضاعة بوزن أو أجرة صياغة سالبة.");
            }

            // Items received without an explicit purity take the nominal purity
            // of their karat.
            var receivedItems = request.ReceivedItems.Select(i => i.Purity > 0
                ? i
                : i with { Purity = GoldHelper.GetPurity(i.Karat) }).ToList();

            // Serializable isolation covers every read and write below until the commit; the catch
            // block rolls it back on any failure.
            await _unitOfWork.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken);
            try
            {
                var order = await _unitOfWork.Repository<ManufacturingOrder>().Query()
                    .Include(x => x.Workshop)
                    .FirstOrDefaultAsync(x => x.Id == request.OrderId, cancellationToken);

                // Only orders still marked "Pending" can be received, so a second receive of the
                // same order fails here.
                if (order == null || order.Status != "Pending")
                    throw new Exception("أمر الشغل غير موجود أو مكتمل مسبقاً.");

                // Every received item is converted to WIP weight at the purity the
                // issue posted.
                var sentPurity = await GetSentPurityAsync(order, cancellationToken);
                var wipWeights = receivedItems
                    .Select(i => Accounting.AccountingEngine.ToWipWeight(i.Weight, i.Purity, sentPurity))
                    .ToList();

                // This total is in sent-purity terms, so it can be compared directly with the
                // order's SentRawWeight.
                var totalWipReceived = wipWeights.Sum();

                // The order can only be closed once all sent gold is either
                // received or declared as waste.
                var remaining = order.SentRawWeight - totalWipReceived - request.WasteWeight;
                // For example, sent 100 g, received 95 g and declared waste 4 g leave 1 g, which
                // is above 0.01 g and throws.
                if (remaining > 0.01m)
                {
                    // The pure-gold figure is computed only for the error message.
                    var remainingPure = GoldHelper.RoundGoldValue(GoldHelper.To24kEquivalent(remaining, sentPurity), 3);
                    throw new Exception(
                        $"لا يمكن إغلاق أمر الشغل {order.OrderNumber}: يوجد ذهب متبقٍ لدى الورشة بمقدار {remaining:N3}g عيار {order.SentKarat} ({remainingPure:N3}g ذهب خالص) لم يُستلم ولم يُسجَّل كهدر. يجب استلامه أو تسجيله كهدر قبل الإغلاق.");
                }

                // Receipts plus waste exceeding the sent weight by more than 0.01 g are rejected.
                if (remaining < -0.01m)
                    throw new Exception("إجمالي الذهب المستلم والهدر (بالذهب الخالص) يتجاوز الذهب المرسل في أمر الشغل. لا يمكن تضخيم الرصيد.");

                // The waste actually posted comes from the received total, not the declared waste.
                // Sent 100 g, received 96.005 g and declared 4 g pass the check (remaining -0.005)
                // and post 3.995 g. It can also be slightly negative: 100.005 g received against
                // 100 g sent posts -0.005 g.
                var wasteToPost = order.SentRawWeight - totalWipReceived;

                // The index keeps each piece aligned with its entry in wipWeights, since both
                // lists share the same order.
                int index = 0;
                foreach (var item in receivedItems)
                {
                    string barcode;
                    if (item.TargetBulkItemId.HasValue)
                    {
                        // A restocked bulk item gets a barcode built from the first eight
                        // characters of its Id rather than a generated one.
                        barcode = $"BULK-{item.TargetBulkItemId.Value.ToString().Substring(0, 8)}";
                    }
                    else
                    {
                        barcode = await Application.Common.BarcodeHelper.GenerateUniqueBarcodeAsync(_unitOfWork, cancellationToken);
                    }

                    // The receipt keeps the piece's own weight, karat and purity, not the
                    // converted WIP weight.
                    var receipt = new ManufacturingReceipt(order.Id, barcode, item.Weight, item.Karat, item.Purity, item.LaborCost);
                    await _unitOfWork.Repository<ManufacturingReceipt>().AddAsync(receipt);

                    // A restock adds the received pieces and weight to the existing bulk
                    // item; otherwise a new item is created.
                    if (item.TargetBulkItemId.HasValue)
                    {
                        // A missing bulk item throws, which rolls back every receipt already added
                        // in this loop.
                        var bulkItem = await _unitOfWork.Repository<GoldItem>().GetByIdAsync(item.TargetBulkItemId.Value)
                            ?? throw new Exception($"Bulk Item {item.TargetBulkItemId.Value} not found.");

                        // When no gross weight is given, the net weight is used as gross.
                        bulkItem.AddBulkRestock(
                            item.PiecesCount,
                            item.GrossWeight > 0 ? item.GrossWeight : item.Weight,
                            item.Weight,
                            0m,
                            0m,
                            true);
                    }
                    else
                    {
                        // The note names the workshop, which is available because the order query
                        // included Workshop.
                        var newGoldItem = new GoldItem(
                            barcode,
                            item.ProductName,
                            item.ItemType,
                            item.Karat,
                            item.Purity,
                            item.GrossWeight > 0 ? item.GrossWeight : item.Weight,
                            item.Weight,
                            item.LaborCost, 0m, 0m, $"ورشة: {order.Workshop.Name}",
                            item.LaborCost, 0m, false, item.PiecesCount);
                        await _unitOfWork.Repository<GoldItem>().AddAsync(newGoldItem);
                    }

                    // The WIP side of the entry is credited in the order's karat and sent purity,
                    // using this piece's converted weight.
                    await _accountingEngine.RecordManufacturingReceiptAsync(
                        receipt, order.WorkshopId, cancellationToken,
                        wipKarat: order.SentKarat,
                        wipPurity: sentPurity,
                        wipWeight: wipWeights[index]);

                    index++;
                }

                // Settlement is recorded once, after all receipts have been posted.
                await _accountingEngine.RecordManufacturingSettlementAsync(order, cancellationToken);

                // Release the workshop's gold and post any waste for the order.
                var clampedWaste = Math.Max(0, wasteToPost);
                // A negative waste is clamped to zero here. With positive waste the first argument
                // equals totalWipReceived, and with a small over-receipt the full sent weight is
                // released.
                order.Workshop.RemoveGold(order.SentRawWeight - clampedWaste, clampedWaste);

                // Unlike the clamped value, the signed waste is posted, so a small over-receipt
                // produces a negative waste entry; exactly zero posts nothing.
                if (wasteToPost != 0)
                {
                    await _accountingEngine.RecordManufacturingWasteAsync(
                        order.OrderNumber,
                        order.SentRawWeight,
                        totalWipReceived,
                        wasteToPost,
                        karat: order.SentKarat,
                        purity: sentPurity,
                        notes: $"هدر تصنيع لأمر شغل {order.OrderNumber} - ورشة {order.Workshop.Name}",
                        ct: cancellationToken);
                }

                // The workshop is marked updated so that its gold change is saved with the order.
                _unitOfWork.Repository<Workshop>().Update(order.Workshop);

                // Completing the order before the save puts the status change in the same commit
                // as the receipts.
                order.CompleteOrder();

                await _unitOfWork.SaveChangesAsync(cancellationToken);
                await _unitOfWork.CommitTransactionAsync(cancellationToken);

                return order.Id;
            }
            catch
            {
                // After the rollback, the original exception is rethrown unchanged.
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                throw;
            }
        }
    }
}
