namespace ZalvoFen.Application.Common.Interfaces;

/// <summary>
/// Conservative recovery receipt for an item that was only marked missing.
/// Settlement/journal references identify posted liability only and are never
/// used to reconstruct bank/cash, beneficiary/payment, VAT or AGL mutations.
/// </summary>
public sealed record InventoryAuditMissingRecoveryReview(
    Guid GoldItemId,
    string Barcode,
    int OriginalLocationStatus,
    string? SessionNumber,
    DateTime? MissingRecordedAt,
    Guid? OriginalSettlementId,
    Guid? OriginalJournalEntryId,
    decimal BookValueIQD,
    decimal NetWeight,
    int Karat,
    decimal Purity,
    string LossReason);

/// <summary>
/// RecoveryJournalEntryId is null when no recovery journal was posted; ReversedPriorLoss tells
/// whether a recorded prior loss was reversed with AmountIQD.
/// </summary>
public sealed record InventoryAuditMissingRecoveryReceipt(
    Guid RecoveryId,
    Guid GoldItemId,
    Guid? RecoveryJournalEntryId,
    decimal AmountIQD,
    bool ReversedPriorLoss);
