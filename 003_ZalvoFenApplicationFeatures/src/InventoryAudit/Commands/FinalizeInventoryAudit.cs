/*
 * Declares a MediatR request keyed by an audit session id, along with the result record that its
 * handler must return.
 */
using MediatR;

namespace ZalvoFen.Application.Features.InventoryAudit.Commands;

public sealed record FinalizeInventoryAuditCommand(Guid SessionId) : IRequest<FinalizeInventoryAuditResult>;

/// <summary>
/// Item and tray tallies are stored as int, and the expected and scanned weights as decimal.
/// </summary>
public sealed record FinalizeInventoryAuditResult(
    Guid SessionId,
    string SessionNumber,
    int TotalItemsExpected,
    int TotalItemsScanned,
    int MatchedItemsCount,
    int MissingItemsCount,
    int TraysWithShortageCount,
    decimal TotalExpectedWeight,
    decimal TotalScannedWeight);
