/*
 * Defines the commit outcomes and the exceptions that inventory audit commands raise when a save
 * fails or completion is blocked. The two commit exceptions each carry the session id, the
 * operation name and the underlying cause, and each reports a fixed outcome.
 */
using ZalvoFen.Domain.Entities;

namespace ZalvoFen.Application.Features.InventoryAudit.Commands;

public enum InventoryAuditCommitOutcome
{
    /// <summary>
    /// Outcome for a change that is known to have been saved.
    /// </summary>
    Committed,
    /// <summary>
    /// Used by the exception for an operation that was not committed.
    /// </summary>
    NotCommitted,
    /// <summary>
    /// Used when the save may or may not have happened, and the caller is told to reload the audit
    /// state before retrying.
    /// </summary>
    Unknown,
    /// <summary>
    /// Outcome for a change that was saved differently from what was expected, by another writer.
    /// </summary>
    Conflict
}

/// <summary>
/// Outcome is always Unknown, whatever the inner exception is.
/// </summary>
public sealed class InventoryAuditCommitOutcomeUnknownException
    : Exception
{
    public InventoryAuditCommitOutcomeUnknownException(
        Guid sessionId,
        string operation,
        Exception innerException)
        : base(
            "The inventory audit commit outcome could not be confirmed. "
            + "Reload the audit state before retrying.",
            innerException)
    {
        SessionId = sessionId;
        Operation = operation;
    }

    public Guid SessionId { get; }
    public string Operation { get; }
    public InventoryAuditCommitOutcome Outcome
        => InventoryAuditCommitOutcome.Unknown;
}

/// <summary>
/// Outcome is always NotCommitted, and the inner exception is kept as the cause.
/// </summary>
public sealed class InventoryAuditCommitOutcomeNotCommittedException
    : Exception
{
    public InventoryAuditCommitOutcomeNotCommittedException(
        Guid sessionId,
        string operation,
        Exception innerException)
        : base("The inventory audit operation was not committed.",
            innerException)
    {
        SessionId = sessionId;
        Operation = operation;
    }

    public Guid SessionId { get; }
    public string Operation { get; }
    public InventoryAuditCommitOutcome Outcome
        => InventoryAuditCommitOutcome.NotCommitted;
}

/// <summary>
/// Because it derives from InvalidOperationException, handlers that catch that type also catch this
/// one. Barcodes is never null: it falls back to an empty array. SqlLockResult stays null unless a
/// lock result is supplied.
/// </summary>
public sealed class InventoryAuditCompletionBlockedException
    : InvalidOperationException
{
    public InventoryAuditCompletionBlockReason Reason { get; }
    public IReadOnlyList<string> Barcodes { get; }
    public int? SqlLockResult { get; }

    public InventoryAuditCompletionBlockedException(
        InventoryAuditCompletionBlockReason reason,
        string message,
        IReadOnlyList<string>? barcodes = null,
        int? sqlLockResult = null)
        : base(message)
    {
        Reason = reason;
        Barcodes = barcodes ?? Array.Empty<string>();
        SqlLockResult = sqlLockResult;
    }
}
