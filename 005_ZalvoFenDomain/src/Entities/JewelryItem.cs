using ZalvoFen.Domain.Audit;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Domain.Entities;

public class JewelryItem : BaseEntity, ITrackableEntity
{
    public string ItemId { get; set; } = null!;
    public string? Name { get; set; }
    public string? Category { get; set; }
    public int Karat { get; set; }
    public decimal GrossWeight { get; set; }
    public decimal NetWeight { get; set; }
    public decimal StoneWeight { get; set; }
    /// <summary>
    /// Defaults to one piece when no quantity is given.
    /// </summary>
    public int Quantity { get; set; } = 1;
    public decimal Price { get; set; }
    /// <summary>
    /// New items start in the vault unless set otherwise.
    /// </summary>
    public LocationStatus Status { get; set; } = LocationStatus.InVault;
    public string? Session { get; set; }
    /// <summary>
    /// The supplier who provided this item. Null for legacy rows (backfilled) and for
    /// items manufactured/recycled in-house.
    /// </summary>
    public Guid? SupplierId { get; set; }
}
