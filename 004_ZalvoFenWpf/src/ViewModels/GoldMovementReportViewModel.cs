/*
 * Builds a filtered gold movement report for the view. The constructor defaults the end date to
 * now and starts loading without awaiting it. Loading first fills the customer and item-type
 * choice lists from the unit of work, then sends one report query through the mediator.
 * LoadReportAsync is also exposed as a command: it reads the filter properties, sends them in a
 * single query, and copies the returned lines and totals into bindable properties.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoFen.Application.Features.Reports;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Wpf.Helpers;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Wpf.ViewModels;

public partial class GoldMovementReportViewModel : ObservableObject
{
  private readonly IMediator _mediator;
  private readonly IUnitOfWork _unitOfWork;

  [ObservableProperty]
  private ObservableCollection<GoldMovementLineDto> _movementLines = [];

  [ObservableProperty]
  private decimal _totalGoldIn;

  [ObservableProperty]
  private decimal _totalGoldOut;

  [ObservableProperty]
  private decimal _netBalance;

  [ObservableProperty]
  private int _totalTransactions;

  [ObservableProperty]
  private DateTime? _fromDate;

  [ObservableProperty]
  private DateTime? _toDate;

  [ObservableProperty]
  private string _customerNameFilter = string.Empty;

  [ObservableProperty]
  private string _itemTypeFilter = string.Empty;

  [ObservableProperty]
  private ObservableCollection<string> _currencyOptions = ["الكل", "IQD", "USD"];

  [ObservableProperty]
  private string _selectedCurrency = "الكل";

  [ObservableProperty]
  private bool _isLoading;

  [ObservableProperty]
  private ObservableCollection<string> _customerNames = [];

  [ObservableProperty]
  private ObservableCollection<string> _itemTypes = [];

  public GoldMovementReportViewModel(IMediator mediator, IUnitOfWork unitOfWork)
  {
    _mediator = mediator;
    _unitOfWork = unitOfWork;

    ToDate = DateTime.Now;
    _ = InitializeAsync();
  }

  private async Task InitializeAsync()
  {
    await LoadFilterOptionsAsync();
    await LoadReportAsync();
  }

  private async Task LoadFilterOptionsAsync()
  {
    try
    {
      // Distinct runs inside the query and sorting happens in memory afterwards; assigning a new
      // collection swaps the bound list in one step.
      var customerNames = await _unitOfWork.Repository<ZalvoFen.Domain.Entities.CustomerLedger>()
        .Query()
        .Select(x => x.CustomerName)
        .Distinct()
        .ToListAsync();
      CustomerNames = new ObservableCollection<string>(customerNames.OrderBy(x => x));

      var itemTypes = await _unitOfWork.Repository<ZalvoFen.Domain.Entities.GoldItem>()
        .Query()
        .Select(x => x.ItemType)
        .Distinct()
        .ToListAsync();
      ItemTypes = new ObservableCollection<string>(itemTypes.OrderBy(x => x));
    }
    catch (Exception ex)
    {
      // Failures are only logged and not rethrown, so InitializeAsync still goes on to load the
      // report, with empty choice lists.
      ApplicationDataPaths.AppendLog("goldmovement_error.txt", $"LoadFilterOptions Error: {ex.Message}\n", null);
    }
  }

  [RelayCommand]
  public async Task LoadReportAsync()
  {
    IsLoading = true;

    try
    {
      // Moves the end date to the last tick of its day so records from later that day are
      // included; for example, 14:30 becomes 23:59:59.9999999 of the same day. A null ToDate stays
      // null.
      var toDateEndOfDay = ToDate?.Date.AddDays(1).AddTicks(-1);

      // Blank or whitespace text filters are sent as null, while the currency choice is passed
      // exactly as selected, including the first catch-all option.
      var report = await _mediator.Send(new GetGoldMovementReportQuery
      {
        FromDate = FromDate,
        ToDate = toDateEndOfDay,
        CustomerName = string.IsNullOrWhiteSpace(CustomerNameFilter) ? null : CustomerNameFilter,
        ItemType = string.IsNullOrWhiteSpace(ItemTypeFilter) ? null : ItemTypeFilter,
        Currency = SelectedCurrency
      });

      MovementLines = new ObservableCollection<GoldMovementLineDto>(report.Lines);
      TotalGoldIn = report.TotalGoldIn;
      TotalGoldOut = report.TotalGoldOut;
      NetBalance = report.NetBalance;
      // The count is taken from the returned lines rather than from a separate report field.
      TotalTransactions = report.Lines.Count;
    }
    finally
    {
      // There is no catch here, so a failed query propagates to the caller, but IsLoading is still
      // cleared.
      IsLoading = false;
    }
  }

}
