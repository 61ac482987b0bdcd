/*
 * Deletes a trade-in receipt for an admin inside one serializable transaction. It first refuses a
 * receipt that is missing, already deleted, in a Z report or dated on a closed day. It then
 * checks, before changing anything, that every incoming gold line can still be taken back from
 * stock. After that it returns sold items to stock, takes incoming weight off trays, soft-deletes
 * matching scrap-vault rows, reverses the matching journal entries and soft-deletes the receipt
 * with its items. All changes are saved once and committed; any exception rolls back, clears
 * tracked entities and is rethrown.
 */
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using MediatR;

namespace ZalvoFen.Application.Features.Sales;

public class DeleteTradeInReceiptCommandHandler : IRequestHandler<DeleteTradeInReceiptCommand, Unit>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAccountingEngine _accountingEngine;
    private readonly Application.Common.Interfaces.IAuthorizationService _auth;

    public DeleteTradeInReceiptCommandHandler(IUnitOfWork unitOfWork, IAccountingEngine accountingEngine, Application.Common.Interfaces.IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _accountingEngine = accountingEngine;
        _auth = auth;
    }

    public async Task<Unit> Handle(DeleteTradeInReceiptCommand request, CancellationToken cancellationToken)
    {
        // The role check runs before the transaction is opened, so it comes ahead of any database
        // work.
        _auth.RequireRole(ZalvoFen.Domain.Enums.UserRole.Admin);
        // Serializable isolation stops the tray and scrap-balance reads in step 1 from being
        // changed by other transactions before the later steps write.
        await _unitOfWork.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken);
        try
        {
            var receipt = await _unitOfWork.Repository<ZalvoFen.Domain.Entities.TradeInReceipt>()
                .Query()
                .Include(x => x.Items)
                .FirstOrDefaultAsync(x => x.Id == request.Id, cancellationToken);

            if (receipt == null)
                throw new InvalidOperationException("فاتورة شراء الذهب الكسر غير موجودة أو تم حذفها مسبقاً.");

            // The query does not filter on IsDeleted, so a receipt that was already soft-deleted
            // is stopped here rather than reversed a second time.
            if (receipt.IsDeleted)
                throw new InvalidOperationException("الفاتورة محذوفة بالفعل.");

            if (receipt.IsIncludedInZReport)
                throw new InvalidOperationException("لا يمكن حذف هذه الفاتورة لأنها مرحلة ضمن يومية مغلقة.");

            // يمتنع حذف فاتورة تعود ليوم أُقفل صندوقه.
            var receiptDay = Application.Common.BusinessClock.DateOfUtc(receipt.TransactionDate);
            // The UTC transaction date is first turned into a business day, so the closure check
            // compares days rather than instants.
            if (await Application.Common.DailyClosureGuard.IsDayClosedAsync(_unitOfWork, receiptDay, cancellationToken))
                throw new InvalidOperationException("لا يمكن حذف فاتورة تعود ليوم تم إغلاق الصندوق فيه.");

            // 1. Validate inventory restore availability before deleting
            foreach (var incoming in receipt.Items.Where(x => x.IsIncoming))
            {
                // A tray must still hold at least the weight and pieces that were added to it,
                // with pieces counting as 1 when none were recorded. For example, a 10 g, 2-piece
                // line against a tray holding 12.5 g and 3 pieces passes, but fails once the tray
                // is down to 8.5 g.
                if (incoming.GoldItemId.HasValue)
                {
                    var tray = await _unitOfWork.Repository<ZalvoFen.Domain.Entities.GoldItem>().GetByIdAsync(incoming.GoldItemId.Value);
                    if (tray == null || tray.IsDeleted)
                        throw new InvalidOperationException("لا يمكن إلغاء الفاتورة: الصينية المرتبطة بذهب الكسر غير موجودة أو تم حذفها.");

                    if (tray.NetWeight < incoming.Weight || tray.PieceCount < (incoming.PiecesCount ?? 1))
                        throw new InvalidOperationException($"لا يمكن إلغاء الفاتورة: تم استخدام أو بيع جزء من الذهب المضاف إلى الصينية {tray.ProductName ?? tray.Barcode}.");
                }
                else
                {
                    // Check if the scrap vault still holds enough weight for this karat
                    var currentScrapBalance = await _unitOfWork.Repository<ZalvoFen.Domain.Entities.ScrapVaultTransaction>().Query()
                        .Where(x => x.Karat == incoming.Karat)
                        .SumAsync(x => x.Weight, cancellationToken);

                    // The balance is the sum over every vault transaction for this karat, not only
                    // this receipt's rows. A sum of 20 g against a recorded 25 g fails the check.
                    if (currentScrapBalance < incoming.Weight)
                    {
                        throw new InvalidOperationException($"لا يمكن إلغاء الفاتورة: رصيد ذهب الكسر لعيار {incoming.Karat} المتوفر حالياً ({currentScrapBalance:N2} غ) أقل من الوزن المسجل في الفاتورة ({incoming.Weight:N2} غ)، مما يشير إلى استخدام جزء منه.");
                    }
                }
            }

            // 2. Restore outbound inventory allocations
            foreach (var outbound in receipt.Items.Where(x => !x.IsIncoming))
            {
                // Outbound lines with no linked item, or whose item is not found, are skipped
                // without an error.
                if (outbound.GoldItemId.HasValue)
                {
                    var soldItem = await _unitOfWork.Repository<ZalvoFen.Domain.Entities.GoldItem>().GetByIdAsync(outbound.GoldItemId.Value);
                    if (soldItem != null)
                    {
                        if (soldItem.IsBulkItem)
                        {
                            // Bulk stock gets its count and weight back through the restock
                            // method, with pieces defaulting to 1.
                            soldItem.AddBulkRestock(outbound.PiecesCount ?? 1, outbound.Weight, outbound.Weight, 0, 0, true);
                            _unitOfWork.Repository<ZalvoFen.Domain.Entities.GoldItem>().Update(soldItem);
                        }
                        else
                        {
                            // A unique piece must still be Sold; otherwise it has moved since the
                            // sale, and putting it back in the vault would count it twice.
                            if (soldItem.LocationStatus != ZalvoFen.Domain.Enums.LocationStatus.Sold)
                                throw new InvalidOperationException($"لا يمكن إلغاء الفاتورة: القطعة المباعة {soldItem.Barcode} حالتها الحالية ليست (مباع)، ولا يمكن إرجاعها إلى المخزن بأمان.");

                            soldItem.UpdateStatus(ZalvoFen.Domain.Enums.LocationStatus.InVault);
                            _unitOfWork.Repository<ZalvoFen.Domain.Entities.GoldItem>().Update(soldItem);
                        }
                    }
                }
            }

            // 3. Remove incoming inventory additions
            foreach (var incoming in receipt.Items.Where(x => x.IsIncoming))
            {
                if (incoming.GoldItemId.HasValue)
                {
                    var tray = await _unitOfWork.Repository<ZalvoFen.Domain.Entities.GoldItem>().GetByIdAsync(incoming.GoldItemId.Value);
                    // Only bulk trays are reduced. Step 1 already checked that they hold enough
                    // weight and pieces, so the deduction does not run below what was added.
                    if (tray != null && tray.IsBulkItem)
                    {
                        tray.DeductBulkSale(incoming.PiecesCount ?? 1, incoming.Weight, incoming.Weight);
                        _unitOfWork.Repository<ZalvoFen.Domain.Entities.GoldItem>().Update(tray);
                    }
                }
            }

            // Scrap purchased from the customer was added to the scrap vault
            var scrapAdditions = await _unitOfWork.Repository<ZalvoFen.Domain.Entities.ScrapVaultTransaction>().Query()
                .Where(x => x.Reference == string.Format("مقايضة: {0}", receipt.ReceiptNumber) || x.Reference == receipt.ReceiptNumber)
                .ToListAsync(cancellationToken);
            // Vault rows are soft-deleted rather than removed. The balance check in step 1 ran
            // before this point.
            foreach (var add in scrapAdditions)
            {
                add.SoftDelete();
                _unitOfWork.Repository<ZalvoFen.Domain.Entities.ScrapVaultTransaction>().Update(add);
            }

            // 4. Reverse the receipt's journal entries
            var journals = await _unitOfWork.Repository<ZalvoFen.Domain.Entities.JournalEntry>().Query()
                .Include(j => j.Lines)
                .Where(x => x.ReferenceNumber == string.Format("TRD-{0}", receipt.ReceiptNumber)
                              || x.ReferenceNumber == receipt.ReceiptNumber)
                // Reversals left by an earlier edit also contain the number; reversing them again
                // would post the old entry anew.
                .Where(x => !x.ReferenceNumber.StartsWith(Accounting.Commands.JournalReversalRules.ReversalReferencePrefix))
                .ToListAsync(cancellationToken);
            foreach (var entry in journals)
            {
                // Each entry is reversed by the accounting engine, with a memo that carries the
                // receipt number.
                await _accountingEngine.ReverseJournalEntryAsync(entry.Id, string.Concat("إلغاء فاتورة شراء كسر/مقايضة ", receipt.ReceiptNumber), cancellationToken);
            }

            // 5. Soft delete receipt and items
            foreach (var item in receipt.Items)
            {
                // Items are marked one by one; the single Update on the receipt below covers the
                // loaded aggregate.
                item.SoftDelete();
            }
            receipt.SoftDelete();

            _unitOfWork.Repository<ZalvoFen.Domain.Entities.TradeInReceipt>().Update(receipt);
            // One SaveChanges writes every tracked change from the steps above before the commit.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            await _unitOfWork.CommitTransactionAsync(cancellationToken);
            return Unit.Value;
        }
        catch (Exception)
        {
            // A failed rollback is swallowed so that the original exception is the one rethrown.
            try
            {
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            }
            catch { }

            // Clearing tracked entities drops the in-memory changes, so a later save on this unit
            // of work cannot persist them.
            _unitOfWork.DetachAll();
            // A bare throw keeps the original stack trace.
            throw;
        }
    }
}
