/*
 * Cancels a manufacturing order for an admin user inside one serializable transaction, which opens
 * only after the daily-closure check. It loads the order with its workshop and takes the sent raw
 * gold back off the workshop balance. It reverses the journal entry whose reference number equals
 * the order number, soft-deletes the order, and offsets a recorded melting loss with a positive
 * scrap-vault entry. All changes are saved and committed together, and any exception rolls the
 * transaction back and is rethrown.
 */
using System.Data;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using MediatR;
using FluentValidation;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Manufacturing;

public class CancelJobOrderCommandHandler : IRequestHandler<CancelJobOrderCommand, bool>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAccountingEngine _accountingEngine;
    private readonly IAuthorizationService _auth;

    public CancelJobOrderCommandHandler(IUnitOfWork unitOfWork, IAccountingEngine accountingEngine, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _accountingEngine = accountingEngine;
        _auth = auth;
    }

    public async Task<bool> Handle(CancelJobOrderCommand request, CancellationToken cancellationToken)
    {
        // The role check runs before any transaction is opened, so a rejected caller leaves
        // nothing to roll back.
        _auth.RequireRole(UserRole.Admin);

        // إقفال اليومية: منع العمليات غير القابلة للعكس بعد إقفال اليوم.
        await ZalvoFen.Application.Common.DailyClosureGuard.EnsureTodayOpenAsync(_unitOfWork, cancellationToken);

        // Serializable isolation stops other transactions from changing the rows read here until
        // this one commits or rolls back.
        await _unitOfWork.BeginNonInventoryTransactionAsync(IsolationLevel.Serializable, cancellationToken);

        try
        {
            var order = await _unitOfWork.Repository<Domain.Entities.ManufacturingOrder>()
                .Query()
                .Include(o => o.Workshop)
                .FirstOrDefaultAsync(o => o.Id == request.OrderId, cancellationToken);

            if (order == null)
                throw new Exception("الطلب غير موجود.");
                
            // Only the status string "Completed" is refused; every other status goes on to be
            // cancelled.
            if (order.Status == "Completed")
                throw new Exception("لا يمكن إلغاء طلب تم الانتهاء منه بالفعل.");

            // 1. Decrease Workshop Gold Balance (Return it from workshop)
            order.Workshop.RemoveGold(order.SentRawWeight, 0);

            // 2. Reverse the main journal entry
            var journal = await _unitOfWork.Repository<Domain.Entities.JournalEntry>()
                .Query()
                .Include(j => j.Lines)
                .FirstOrDefaultAsync(j => j.ReferenceNumber == order.OrderNumber, cancellationToken);

            if (journal != null)
            {
                // If there was a cash payment (EstimatedWorkshopFees), revert Workshop Debt
                if (journal.Lines.Any(l => l.CreditIQD == order.EstimatedWorkshopFees && l.EntityId == order.WorkshopId) && order.EstimatedWorkshopFees > 0)
                {
                    // Debt is paid down only when some line credits exactly the estimated fee to
                    // this workshop and the fee is positive; with a fee of 50,000, a line
                    // crediting 50,000 pays off 50,000, but a 49,000 line changes nothing.
                    order.Workshop.PayDebt(order.EstimatedWorkshopFees);
                }

                await _accountingEngine.ReverseJournalEntryAsync(
                    journal.Id, 
                    $"إلغاء أمر تصنيع رقم {order.OrderNumber}", 
                    cancellationToken);
            }
            
            // Void the ManufacturingOrder itself
            order.SoftDelete();
            // Marks the soft-deleted order as modified so the change is written by the later save.
            _unitOfWork.Repository<Domain.Entities.ManufacturingOrder>().Update(order);
            
            // 3. Reverse any Scrap/Melting Losses from ScrapVaultTransaction
            var lossTx = await _unitOfWork.Repository<Domain.Entities.ScrapVaultTransaction>()
                .Query()
                .FirstOrDefaultAsync(t => t.Reference == order.OrderNumber && t.Weight < 0, cancellationToken);
                
            // Only the first negative-weight entry with this reference is found, so at most one
            // refund is posted.
            if (lossTx != null)
            {
                // Karat and purity are copied and the weight's sign is flipped; a loss of -2.5
                // becomes a +2.5 entry under the same order number.
                var refundTx = new Domain.Entities.ScrapVaultTransaction(
                    lossTx.Karat,
                    lossTx.Purity,
                    Math.Abs(lossTx.Weight),
                    "إلغاء أمر تصنيع - استرجاع كسر",
                    order.OrderNumber);
                await _unitOfWork.Repository<Domain.Entities.ScrapVaultTransaction>().AddAsync(refundTx);
            }

            // Saving before the commit makes every tracked change part of the open transaction.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            await _unitOfWork.CommitTransactionAsync(cancellationToken);
            return true;
        }
        catch (Exception)
        {
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            throw;
        }
    }
}
