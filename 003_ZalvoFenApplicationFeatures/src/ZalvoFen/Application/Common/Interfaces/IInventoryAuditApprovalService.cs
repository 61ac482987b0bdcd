/*
 * Approval operations for inventory audits in two variants: the Locally methods take an operator
 * user id, while the others take an approver employee id plus a SQL login and SecureString
 * password. Session-changing calls carry the session's expected row version, and recovery calls
 * carry the gold item's, so each call names the exact state it expects to change.
 */
using System.Security;
using ZalvoFen.Application.Features.InventoryAudit.Commands;

namespace ZalvoFen.Application.Common.Interfaces;

public interface IInventoryAuditApprovalService
{
    /// <summary>
    /// Whether the service runs in single-shop mode, which the notes on the Locally methods
    /// require.
    /// </summary>
    bool IsSingleShopMode { get; }

    /// <summary>
    /// Single-shop only. Completes just the already-present expected locations atomically under DB authority.
    /// </summary>
    Task CompleteMatchedLocallyAsync(
        Guid sessionId,
        byte[] expectedSessionRowVersion,
        Guid operatorUserId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Single-shop only. Settles one exact missing stock-entry identity for varying shortage and completes the
    /// audit only after backend truth has no remaining expected, unresolved or ambiguous location.
    /// </summary>
    Task<InventoryAuditSettlementReceipt> SettleIndividualShortageLocallyAsync(
        Guid sessionId,
        Guid missingLineId,
        Guid settlementId,
        byte[] expectedSessionRowVersion,
        Guid operatorUserId,
        string reason,
        CancellationToken cancellationToken);

    /// <summary>
    /// Credentialed counterpart of CompleteMatchedLocallyAsync, keyed by an approver employee id
    /// instead of an operator user id.
    /// </summary>
    Task CompleteMatchedAsync(
        Guid sessionId,
        byte[] expectedSessionRowVersion,
        Guid approverEmployeeId,
        string sqlLogin,
        SecureString sqlPassword,
        CancellationToken cancellationToken);

    Task<InventoryAuditSettlementReceipt> SettleIndividualShortageAsync(
        Guid sessionId,
        Guid missingLineId,
        Guid settlementId,
        byte[] expectedSessionRowVersion,
        Guid approverEmployeeId,
        string reason,
        string sqlLogin,
        SecureString sqlPassword,
        CancellationToken cancellationToken);

    /// <summary>
    /// Reads a review before restoring a missing gold item, which is identified by id, expected row
    /// version, barcode and measured gross weight; RestoreMissingItemAsync takes the same inputs
    /// plus a recovery id and a reason.
    /// </summary>
    Task<InventoryAuditMissingRecoveryReview> ReadMissingRecoveryReviewAsync(
        Guid goldItemId,
        byte[] expectedRowVersion,
        string barcode,
        decimal measuredGrossWeight,
        string sqlLogin,
        SecureString sqlPassword,
        CancellationToken cancellationToken);

    Task<InventoryAuditMissingRecoveryReceipt> RestoreMissingItemAsync(
        Guid goldItemId,
        byte[] expectedRowVersion,
        string barcode,
        decimal measuredGrossWeight,
        Guid recoveryId,
        string reason,
        string sqlLogin,
        SecureString sqlPassword,
        CancellationToken cancellationToken);

    Task<InventoryAuditMissingRecoveryReceipt> RestoreMissingItemLocallyAsync(
        Guid goldItemId,
        byte[] expectedRowVersion,
        string barcode,
        decimal measuredGrossWeight,
        Guid recoveryId,
        string reason,
        Guid operatorUserId,
        CancellationToken cancellationToken);
}
