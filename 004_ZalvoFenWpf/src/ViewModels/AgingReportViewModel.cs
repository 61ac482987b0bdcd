/*
 * Loads the customer aging report through a mediator query and shows it in a searchable list with
 * debt totals. Each load replaces the row collection and then attaches a filter to that
 * collection's default WPF view. Editing the search text refreshes that view, which reruns the
 * filter on every row. Only positive balances count towards the totals for each currency.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoFen.Application.Features.Reports;
using MediatR;

namespace ZalvoFen.Wpf.ViewModels;

public partial class AgingReportViewModel : ObservableObject
{
    private readonly IMediator _mediator;

    [ObservableProperty]
    private ObservableCollection<CustomerAgingDto> _agingData = new();

    private ICollectionView? _agingView;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private int _totalCustomers;

    [ObservableProperty]
    private decimal _totalDebtIQD;

    [ObservableProperty]
    private decimal _totalDebtUSD;

    [ObservableProperty]
    private decimal _totalDebtGold;

    [ObservableProperty]
    private bool _isLoading;

    public AgingReportViewModel(IMediator mediator)
    {
        _mediator = mediator;
        // The load runs without being awaited, so the view model is returned before any data
        // arrives and IsLoading reports progress.
        _ = LoadDataAsync();
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        IsLoading = true;
        try
        {
            var result = await _mediator.Send(new GetCustomerAgingReportQuery());
            AgingData = new ObservableCollection<CustomerAgingDto>(result);
            // A new collection gets its own default view, so the filter must be attached again on
            // every load.
            _agingView = CollectionViewSource.GetDefaultView(AgingData);
            _agingView.Filter = FilterAging;

            TotalCustomers = result.Count;
            // Negative balances count as zero here, so balances of 100, -40 and 0 give a total
            // debt of 100.
            TotalDebtIQD = result.Sum(r => Math.Max(0, r.BalanceIQD));
            TotalDebtUSD = result.Sum(r => Math.Max(0, r.BalanceUSD));
            TotalDebtGold = result.Sum(r => Math.Max(0, r.BalanceGold));
        }
        finally
        {
            IsLoading = false;
        }
    }

    private bool FilterAging(object obj)
    {
        if (obj is not CustomerAgingDto row)
            return false;

        // An empty or whitespace-only search shows every row.
        if (string.IsNullOrWhiteSpace(SearchText))
            return true;

        var query = SearchText.Trim();
        // Only the name match ignores case, while the phone and balance matches use the default
        // case-sensitive Contains.
        return row.CustomerName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
               row.PhoneNumber.Contains(query) ||
               row.DisplayBalance.Contains(query);
    }

    partial void OnSearchTextChanged(string value)
    {
        // The view is null until the first load finishes, so typing before then does nothing.
        _agingView?.Refresh();
    }
}
