using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoFen.Application.Features.Sales;
using ZalvoFen.Domain.Entities;
using System;
using System.Collections.ObjectModel;

namespace ZalvoFen.Wpf.ViewModels;

public partial class ReturnItemViewModel : ObservableObject
{
    public InvoiceItemDto OriginalItem { get; }

    /// <summary>
    /// Id, Karat, Weight and TotalPrice read straight through to OriginalItem, so they raise no
    /// change notifications and always show the invoice line as sold.
    /// </summary>
    public Guid Id => OriginalItem.Id;
    public int Karat => OriginalItem.Karat;
    public decimal Weight => OriginalItem.Weight;
    public decimal TotalPrice => OriginalItem.Total;

    [ObservableProperty]
    private bool _isAddToBulk;

    // We can allow the user to specify exactly how many pieces they are returning
    [ObservableProperty]
    private int _piecesCount = 1;

    /// <summary>
    /// Not set by the constructor, so it stays null until a bulk item is picked.
    /// </summary>
    [ObservableProperty]
    private GoldItem _selectedBulkItem;

    [ObservableProperty]
    private ObservableCollection<GoldItem> _availableBulkItems = new ObservableCollection<GoldItem>();

    /// <summary>
    /// Changes to the passed collection after construction are not seen here, since the constructor
    /// copies its items into a new one.
    /// </summary>
    public ReturnItemViewModel(InvoiceItemDto originalItem, ObservableCollection<GoldItem> availableBulkItems)
    {
        OriginalItem = originalItem;
        // Make a copy of the bulk items collection so this VM doesn't affect others
        AvailableBulkItems = new ObservableCollection<GoldItem>(availableBulkItems);
    }
}
