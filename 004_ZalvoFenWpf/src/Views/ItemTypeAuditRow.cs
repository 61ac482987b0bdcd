namespace ZalvoFen.Wpf.Views;

/// <summary>
/// Row model for the read-only item-type audit table: piece count, net, gross
/// and stone weight per item type, plus the share the type holds of the grand
/// gross weight.
/// </summary>
public class ItemTypeAuditRow
{
    public int Sequence { get; set; }

    public string ItemType { get; set; } = string.Empty;

    public int PieceCount { get; set; }

    public decimal NetWeight { get; set; }

    public decimal GrossWeight { get; set; }

    public decimal StoneWeight { get; set; }

    /// <summary>Share (%) of the grand gross weight this type holds.</summary>
    public double WeightPercentage { get; set; }
}
