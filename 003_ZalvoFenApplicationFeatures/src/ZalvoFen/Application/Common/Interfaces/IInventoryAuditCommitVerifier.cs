/*
 * Verifies an expected audit session at start and at completion, and a single expected audit line
 * after a scan, with each check returning a commit outcome and accepting a cancellation token.
 */
using ZalvoFen.Application.Features.InventoryAudit.Commands;
using ZalvoFen.Domain.Entities;

namespace ZalvoFen.Application.Common.Interfaces;

public interface IInventoryAuditCommitVerifier
{
    Task<InventoryAuditCommitOutcome> VerifyStartAsync(
        InventoryAuditSession expected,
        CancellationToken cancellationToken);

    Task<InventoryAuditCommitOutcome> VerifyScanAsync(
        InventoryAuditLine expected,
        CancellationToken cancellationToken);

    Task<InventoryAuditCommitOutcome> VerifyCompletionAsync(
        InventoryAuditSession expected,
        CancellationToken cancellationToken);
}
