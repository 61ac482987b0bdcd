/*
 * Plain settable data row of per-item-type piece counts and weights; it computes nothing itself,
 * including its percentage.
 */
namespace ZalvoFen.Wpf.Views;

public class ItemTypeAuditRow
{
    public int Sequence { get; set; }
    public string ItemType { get; set; } = string.Empty;
    public int PieceCount { get; set; }
    public decimal NetWeight { get; set; }
    public decimal GrossWeight { get; set; }
    public decimal StoneWeight { get; set; }
    public double WeightPercentage { get; set; }
}
