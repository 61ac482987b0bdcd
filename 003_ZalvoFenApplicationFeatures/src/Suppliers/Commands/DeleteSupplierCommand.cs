/*
 * Soft-deletes a supplier together with its purchase invoices, their lines, linked gold items and
 * every journal entry that touches the supplier. All of this happens inside one serializable
 * transaction. An admin role check and a daily-closure check run before the transaction opens. The
 * purchase invoices and their gold items are processed first, then the journal entries, then the
 * supplier itself. Everything is saved once and committed. Any exception rolls the transaction
 * back and is rethrown to the caller.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Application.Features.Suppliers.Commands
{
    public record DeleteSupplierCommand(Guid SupplierId) : IRequest;

    public class DeleteSupplierCommandHandler : IRequestHandler<DeleteSupplierCommand>
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly IAuthorizationService _auth;

        public DeleteSupplierCommandHandler(IUnitOfWork unitOfWork, IAuthorizationService auth)
        {
            _unitOfWork = unitOfWork;
            _auth = auth;
        }

        public async Task Handle(DeleteSupplierCommand request, CancellationToken cancellationToken)
        {
            _auth.RequireRole(UserRole.Admin);
            // Both checks run before the transaction begins, so a failure here needs no rollback.
            await ZalvoFen.Application.Common.DailyClosureGuard.EnsureTodayOpenAsync(_unitOfWork, cancellationToken);
            
            // Serializable isolation keeps the set of invoices and journals read below from
            // changing before the commit.
            await _unitOfWork.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken);
            try
            {
                var supplier = await _unitOfWork.Repository<Supplier>().GetByIdAsync(request.SupplierId);
                // The throw happens inside the try block, so the catch still rolls back the open
                // transaction.
                if (supplier == null) throw new InvalidOperationException("المورد غير موجود.");

                // 1. Handle Purchase Invoices
                var invoices = await _unitOfWork.Repository<PurchaseInvoice>().Query()
                    .Include(x => x.Items)
                    .Where(x => x.SupplierId == request.SupplierId)
                    .ToListAsync(cancellationToken);

                foreach (var invoice in invoices)
                {
                    // The conversion guard runs on each invoice before any of its items are
                    // touched.
                    ZalvoFen.Application.Features.Purchases.PurchaseConversionGuard.EnsureNotConverted(invoice, "حذف المورد مع");
                    // 2. Handle linked GoldItems
                    foreach (var item in invoice.Items)
                    {
                        // A line with no GoldItemId is only soft-deleted itself.
                        if (item.GoldItemId.HasValue)
                        {
                            var goldItem = await _unitOfWork.Repository<GoldItem>().GetByIdAsync(item.GoldItemId.Value);
                            // A GoldItemId that finds no gold item is skipped, but the line is
                            // still soft-deleted.
                            if (goldItem != null)
                            {
                                // Only items still in inventory can be removed; otherwise throw an exception.
                                if (goldItem.LocationStatus != LocationStatus.InVault)
                                {
                                    // This aborts the whole delete, including invoices already
                                    // handled earlier in the loop, through the rollback in the
                                    // catch block.
                                    throw new InvalidOperationException($"لا يمكن حذف المورد لأن القطعة ({goldItem.ProductName}) المباعة أو المسترجعة ما زالت مرتبطة بعمليات أخرى. يرجى إلغاء المبيعات المرتبطة أولاً.");
                                }
                                goldItem.SoftDelete();
                                _unitOfWork.Repository<GoldItem>().Update(goldItem);
                            }
                        }
                        item.SoftDelete();
                    }
                    invoice.SoftDelete();
                    _unitOfWork.Repository<PurchaseInvoice>().Update(invoice);
                }

                // 3. Handle Journal Entries involving this supplier
                var journals = await _unitOfWork.Repository<JournalEntry>().Query()
                    .Include(x => x.Lines)
                    .Where(j => j.Lines.Any(l => l.EntityId == request.SupplierId))
                    .ToListAsync(cancellationToken);

                // An entry is selected when any one of its lines names the supplier. All of its
                // lines are then soft-deleted with it, including lines for other entities.
                foreach (var journal in journals)
                {
                    foreach (var line in journal.Lines)
                    {
                        line.SoftDelete();
                    }
                    journal.SoftDelete();
                    _unitOfWork.Repository<JournalEntry>().Update(journal);
                }

                // 4. Delete supplier
                supplier.SoftDelete();
                _unitOfWork.Repository<Supplier>().Update(supplier);

                // One save covers every soft-delete above, and the commit follows only after it
                // succeeds.
                await _unitOfWork.SaveChangesAsync(cancellationToken);
                await _unitOfWork.CommitTransactionAsync(cancellationToken);
            }
            catch
            {
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                // The bare throw rethrows the original exception with its stack intact once the
                // rollback finishes.
                throw;
            }
        }
    }
}
