/*
 * Captures a baseline through a unit of work and later validates a unit of work against it, so
 * CaptureAsync must run first to supply the baseline.
 */
using ZalvoFen.Domain.Repositories;

namespace ZalvoFen.Application.Common.Interfaces;

public interface IInventoryAuditChangeTrackingBaseline
{
    Task<InventoryAuditChangeTrackingBaseline> CaptureAsync(
        IUnitOfWork unitOfWork,
        CancellationToken cancellationToken);

    Task ValidateAsync(
        IUnitOfWork unitOfWork,
        InventoryAuditChangeTrackingBaseline baseline,
        CancellationToken cancellationToken);
}
