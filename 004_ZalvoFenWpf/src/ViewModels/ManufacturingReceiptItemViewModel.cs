using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoFen.Domain.Entities;
using System.Collections.ObjectModel;

namespace ZalvoFen.Wpf.ViewModels;

/// <summary>
/// لكل قطعة تصليح في قائمة الاستلام
/// ① إما تُضاف للمخزون (IsAddToBulk=false) ② أو تدخل في ورشة كسر وتكلفة (IsAddToBulk=true)
/// </summary>
public partial class ManufacturingReceiptItemViewModel : ObservableObject
{
    /// <summary>
    /// Plain auto-properties raise no change notifications, so the view will not refresh if these
    /// are changed after binding.
    /// </summary>
    public string ProductName { get; set; } = string.Empty;     // اسم القطعة الجديدة المنتجة
    public string ItemType { get; set; } = "إعادة صياغة";
    public decimal Weight { get; set; }
    public decimal GrossWeight { get; set; }
    public int Karat { get; set; } = 21;
    public decimal LaborCost { get; set; }

    // ── خيار البهذلة الخام ────────────────────────────────────────────────────
    [ObservableProperty]
    private bool _isAddToBulk = false;                          // false = مخزون، true = بهذلة

    /// <summary>
    /// Only meaningful when IsAddToBulk is true; the default of 1 treats the receipt as a single
    /// piece.
    /// </summary>
    [ObservableProperty]
    private int _piecesCount = 1;                               // عدد القطع للبهذلة

    // ── اختيار البهذلة ───────────────────────────────────────────────────────
    [ObservableProperty]
    private GoldItem? _selectedBulkItem;

    /// <summary>
    /// Starts empty rather than null, so bindings work before any bulk items are loaded.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<GoldItem> _availableBulkItems = [];
}
