/*
 * Holds a pricing rule as bindable properties for WPF and converts it to and from the domain
 * entity. FromEntity copies an entity's values in, and ToEntity builds a new entity from the
 * current values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoFen.Domain.Entities;

namespace ZalvoFen.Wpf.ViewModels;

public partial class PricingRuleItemViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generates a public property for each field here that raises change
    /// notifications.
    /// </summary>
    [ObservableProperty] private Guid _id;
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private int _karat;
    [ObservableProperty] private string _itemType = "";
    [ObservableProperty] private decimal _maxWeight;
    [ObservableProperty] private decimal _flatFeePerPiece;
    /// <summary>
    /// Rows created here start active.
    /// </summary>
    [ObservableProperty] private bool _isActive = true;
    [ObservableProperty] private int _priority;

    public PricingRule ToEntity() => new(
        Name, Karat, ItemType, MaxWeight, FlatFeePerPiece, IsActive, Priority);

    public static PricingRuleItemViewModel FromEntity(PricingRule rule) => new()
    {
        Id = rule.Id,
        Name = rule.Name,
        Karat = rule.Karat,
        ItemType = rule.ItemType,
        MaxWeight = rule.MaxWeight,
        FlatFeePerPiece = rule.FlatFeePerPiece,
        IsActive = rule.IsActive,
        Priority = rule.Priority,
    };
}
