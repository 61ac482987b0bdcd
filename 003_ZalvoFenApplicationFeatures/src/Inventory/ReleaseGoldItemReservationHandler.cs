/*
 * Lets an admin force a reserved gold item, found by barcode, out of its reservation inside a
 * read-committed transaction. The item is loaded and checked, released through its own method, and
 * marked for update. An audit row is then added before a single save and commit, and any exception
 * rolls the transaction back and is rethrown.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;

namespace ZalvoFen.Application.Features.Inventory
{
    public class ReleaseGoldItemReservationHandler : IRequestHandler<ReleaseGoldItemReservationCommand, bool>
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly ICurrentUserService _currentUserService;
        private readonly IAuthorizationService _auth;

        public ReleaseGoldItemReservationHandler(IUnitOfWork unitOfWork, ICurrentUserService currentUserService, IAuthorizationService auth)
        {
            _unitOfWork = unitOfWork;
            _currentUserService = currentUserService;
            _auth = auth;
        }

        public async Task<bool> Handle(ReleaseGoldItemReservationCommand request, CancellationToken ct)
        {
            _auth.RequireRole(UserRole.Admin);
            await _unitOfWork.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, ct);
            try
            {
                var item = await _unitOfWork.Repository<GoldItem>().Query().FirstOrDefaultAsync(x => x.Barcode == request.Barcode, ct);
                if (item == null) throw new Exception("الصنف غير موجود.");
                // Missing items and items in any status other than Reserved are rejected; both
                // throws are caught below and roll back.
                if (item.LocationStatus != LocationStatus.Reserved) throw new Exception("الصنف ليس في حالة حجز.");

                // The status change is left to the entity's own method; Update marks the item for
                // saving.
                item.ForceReleaseReservation();
                _unitOfWork.Repository<GoldItem>().Update(item);
                // The old values record the barcode and the session ID as read after the release
                // call; the new values record InVault.
                var auditLog = new AuditLog
                {
                    UserId = string.IsNullOrEmpty(_currentUserService.UserName) ? (_currentUserService.UserId ?? "System") : _currentUserService.UserName,
                    TableName = "GoldItem",
                    ActionType = "Force Release Reservation",
                    OldValues = $"ReservedBySessionId: {item.ReservedBySessionId}, Barcode: {item.Barcode}",
                    NewValues = "InVault"
                };
                await _unitOfWork.Repository<AuditLog>().AddAsync(auditLog);

                // Returns true only when the save wrote at least one row; commit follows the save.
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
