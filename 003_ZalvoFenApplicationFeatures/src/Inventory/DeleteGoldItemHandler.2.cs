/*
 * Deletes a gold item by barcode for admins in one serializable transaction. Its net weight goes
 * back to the scrap vault when a negative scrap transaction references the barcode, and otherwise
 * to purchase invoice lines with consumed weight; any weight left over triggers an accounting
 * entry. An audit row is added, changes are saved and committed once, and any exception rolls the
 * transaction back and is rethrown.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Inventory;

namespace ZalvoFen.Application.Features.Inventory
{
    public class DeleteGoldItemHandler : IRequestHandler<DeleteGoldItemCommand, bool>
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly ICurrentUserService _currentUserService;
        private readonly Accounting.IAccountingEngine _accountingEngine;
        private readonly IAuthorizationService _auth;

        public DeleteGoldItemHandler(
            IUnitOfWork unitOfWork, 
            ICurrentUserService currentUserService, 
            Accounting.IAccountingEngine accountingEngine,
            IAuthorizationService auth)
        {
            _unitOfWork = unitOfWork;
            _currentUserService = currentUserService;
            _accountingEngine = accountingEngine;
            _auth = auth;
        }

        public async Task<bool> Handle(DeleteGoldItemCommand request, CancellationToken ct)
        {
            _auth.RequireRole(UserRole.Admin);
            // Serializable isolation keeps the scrap and invoice rows read below from being
            // changed by other transactions until commit.
            await _unitOfWork.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
            try
            {
                // 1. Get Item
                var item = await _unitOfWork.Repository<GoldItem>()
                    .Query()
                    .FirstOrDefaultAsync(x => x.Barcode == request.Barcode, ct);

                // This throws inside the try, so the catch rolls back before the exception reaches
                // the caller.
                if (item == null) throw new Exception("القطعة غير موجودة.");
                // Items already transferred out cannot be deleted.
                if (item.LocationStatus == LocationStatus.TransferredOut)
                    throw new Exception("لا يمكن تحويل نفس القطعة. يجب أن تكون القطعة المحولة من عيارين.");

                // 2. If it was SCRAP_USAGE, the scrap vault is restocked instead of the PI.
                // The scrap usage transaction has Reference = Barcode.
                
                var linkedTx = await _unitOfWork.Repository<ScrapVaultTransaction>()
                    .Query()
                    .AnyAsync(x => x.Reference == item.Barcode && x.Weight < 0, ct);

                // Each branch below reduces this; whatever remains decides the accounting step.
                decimal weightToRestore = item.NetWeight;

                // Only restore PI if it was not made from scrap (purchased)
                if (!linkedTx)
                {
                    // Only lines whose weight was partly consumed can take weight back, and they
                    // are filled in query order.
                    var invoiceItems = await _unitOfWork.Repository<PurchaseInvoiceItem>()
                       .Query().Where(x => x.RemainingWeight < x.Weight).ToListAsync(ct);

                    foreach (var invItem in invoiceItems)
                    {
                        if (weightToRestore <= 0) break;
                        // Each line gets at most what it has consumed. Example: 10 g to restore,
                        // line A consumed 6 and line B consumed 8: A gets 6, B gets 4, and the
                        // loop ends at zero.
                        var amountToRestore = Math.Min(invItem.Weight - invItem.RemainingWeight, weightToRestore);
                        if (amountToRestore <= 0) continue;
                        
                        invItem.RestoreWeight(amountToRestore);
                        weightToRestore -= amountToRestore;
                    }
                }
                else
                {
                    // Audit Vault Restock
                    var returnTx = new ScrapVaultTransaction(item.Karat, item.Purity, item.NetWeight, "Scrap Usage Restored (Deleted Item)", item.Barcode);
                    // A positive-weight entry referencing the barcode returns the full net weight
                    // to the scrap vault.
                    await _unitOfWork.Repository<ScrapVaultTransaction>().AddAsync(returnTx);
                    
                    // Keeps scrap-made items out of the accounting reversal below.
                    weightToRestore = 0; // Mark as handled
                }

                // 3. Delete
                _unitOfWork.Repository<GoldItem>().Delete(item);

                // 4. Accounting: Reverse the weight not restored to invoices
                if (weightToRestore > 0)
                {
                    // The whole item is passed, not the leftover amount.
                    await _accountingEngine.RecordInventoryDeletionAsync(item, ct);
                }

                // 5. Audit Log
                var auditLog = new AuditLog
                {
                    UserId = string.IsNullOrEmpty(_currentUserService.UserName) ? (_currentUserService.UserId ?? "System") : _currentUserService.UserName,
                    TableName = "GoldItem",
                    ActionType = "Inventory Delete",
                    OldValues = $"Barcode: {item.Barcode}, ProductName: {item.ProductName}, Karat: {item.Karat}",
                    NewValues = $"Reason: {request.Reason}"
                };
                // The user falls back from user name to user ID to "System"; the old values keep
                // the identifying fields of the deleted row.
                await _unitOfWork.Repository<AuditLog>().AddAsync(auditLog);

                // True only when at least one row was written; saving happens before commit.
                var saved = await _unitOfWork.SaveChangesAsync(ct);
                bool result = saved > 0;
                await _unitOfWork.CommitTransactionAsync(ct);
                return result;
            }
            catch
            {
                await _unitOfWork.RollbackTransactionAsync(ct);
                throw;
            }
        }
    }
}
