namespace ZalvoFen.Application.Features.InventoryAudit.Commands;

/// <summary>
/// Thrown when a shortage settlement may or may not have been saved, so callers must reload the
/// session before settling again.
/// </summary>
public sealed class InventoryAuditSettlementOutcomeUnknownException
    : Exception
{
    public InventoryAuditSettlementOutcomeUnknownException(
        Guid sessionId,
        Exception innerException)
        : base(
            "The inventory audit settlement outcome could not be confirmed. "
            + "Reload the audit state before retrying.",
            innerException)
    {
        SessionId = sessionId;
    }

    public Guid SessionId { get; }
}
