namespace ZalvoFen.Wpf.Services;

/// <summary>
/// What the user confirmed for a missing piece found again: its barcode, the gross weight it
/// weighs now and the reason recorded with the recovery.
/// </summary>
public sealed class InventoryAuditMissingRecoveryInput
{
    public InventoryAuditMissingRecoveryInput(string barcode, decimal measuredGrossWeight, string reason)
    {
        Barcode = barcode;
        MeasuredGrossWeight = measuredGrossWeight;
        Reason = reason;
    }

    public string Barcode { get; }
    public decimal MeasuredGrossWeight { get; }
    public string Reason { get; }
}
