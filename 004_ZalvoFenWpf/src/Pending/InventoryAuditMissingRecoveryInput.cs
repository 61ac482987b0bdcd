// PENDING (issue 8): placeholder until the real implementation lands.
namespace ZalvoFen.Wpf.Services;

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
