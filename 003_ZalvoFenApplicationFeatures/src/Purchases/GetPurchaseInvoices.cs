using System.ComponentModel;
using ZalvoFen.Domain.Entities;
using MediatR;

namespace ZalvoFen.Application.Features.Purchases;
/// <summary>
/// PurchaseItemInput record
/// </summary>
public record PurchaseItemInput(
    string ItemType,       // Scrap Gold, Bullion (Bars/Coins), Jewelry
    int Karat,             // 18, 21, 24
    decimal Purity,        // 750 for 18k, 875 for 21k, 916 for 22k, 999 for 24k
    decimal Weight,        // Weight in grams (g)
    decimal Amount,        // Total price paid for THIS ITEM only
    decimal LaborCost = 0, // Total manufacturing/labor cost for jewelry
    string LaborCurrency = "IQD", // Currency for labor costs (USD/IQD)
    bool IsPerPieceLabor = false, // True when the supplier charges per piece instead of as a lump sum
    int PieceCount = 0, // Number of pieces (used when IsPerPieceLabor is true)
    decimal PieceLaborCost = 0) : INotifyPropertyChanged // Cost per piece (used when IsPerPieceLabor is true)
{
    /// <summary>
    /// This field takes part in the record's generated equality and hash code, so toggling
    /// selection makes two otherwise identical items compare unequal. A `with` copy carries the
    /// current selection over.
    /// </summary>
    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Raising the event only on a real change avoids redundant notifications and feedback
            // loops with bound controls.
            if (_isSelected != value)
            {
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
    }

    /// <summary>
    /// Only IsSelected raises this event. The positional values are init-only, so EffectiveLabor,
    /// TotalAmount and PureWeight never change after construction. Subscribers are copied along by
    /// `with` and count in equality.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Effective labor cost: piece count × per-piece rate, or fixed lump sum</summary>
    public decimal EffectiveLabor =>
        IsPerPieceLabor ? PieceCount * PieceLaborCost : LaborCost;

    /// <summary>Combined total: raw Amount + full labor amount (for display purposes)</summary>
    public decimal TotalAmount => Amount + EffectiveLabor;

    /// <summary>24k-equivalent weight; a purity of 875 is assumed when none is given</summary>
    public decimal PureWeight => ZalvoFen.Domain.Common.GoldHelper.To24kEquivalent(Weight, Purity > 0 ? Purity : 875m);
};
/// <summary>
/// Get purchase invoices query
/// </summary>
public record GetPurchaseInvoicesQuery(
    DateTime? StartDate = null,
    DateTime? EndDate = null,
    Guid? SupplierId = null) : IRequest<List<PurchaseInvoiceDto>>;
// Unconverted, by-ID and by-number queries
public record GetUnconvertedPurchasesQuery() : IRequest<List<UnconvertedPurchaseItemDto>>;
public record GetPurchaseInvoiceByIdQuery(Guid Id) : IRequest<PurchaseInvoiceDto>;
public record GetPurchaseInvoiceByNumberQuery(string InvoiceNumber) : IRequest<PurchaseInvoiceDto>;
