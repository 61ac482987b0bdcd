/*
 * Builds an assets summary report through MediatR and exposes it to a WPF view, along with a paged
 * drill-down of one category's detail rows and a print action. LoadAsync first fetches system
 * settings. It then sends the report query with the as-of date, the current 21K gold price and the
 * exchange rates, and caches the settings for printing. Drill-down and printing both read the most
 * recently published Summary.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoFen.Application.Features.Reports;
using ZalvoFen.Application.Common.Interfaces;
using MediatR;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using ZalvoFen.Wpf.Helpers;
using ZalvoFen.Wpf.Services;

namespace ZalvoFen.Wpf.ViewModels;

public partial class SummaryOfAssetsViewModel : ObservableObject
{
    private readonly IMediator _mediator;
    private readonly IPrintService _printService;
    /// <summary>
    /// Set by each LoadAsync call so PrintAsync can reuse it, and stays null until a settings query
    /// completes.
    /// </summary>
    private ZalvoFen.Application.Features.Settings.SystemSettingsDto? _systemSettings;
    private readonly IGoldPriceService _goldPriceService;

    [ObservableProperty]
    private SummaryOfAssetsDto? _summary;

    [ObservableProperty]
    private DateTime? _asOfDate = DateTime.Now;

    [ObservableProperty] private bool _isLoading;

    /// <summary>
    /// A load writes Summary only if its captured number still matches this counter. For example,
    /// if loads 1 and 2 both start and load 2 finishes first, load 1 later sees 1 != 2 and discards
    /// its result.
    /// </summary>
    private int _loadVersion;

    [ObservableProperty] private bool _isDrillDownVisible;
    [ObservableProperty] private string _drillDownTitle = string.Empty;
    [ObservableProperty] private ObservableCollection<DrillDownDetailDto> _drillDownItems = new();
    /// <summary>
    /// Holds the whole detail list of the open category and shows it 30 rows per page.
    /// </summary>
    public PagedList<DrillDownDetailDto> DrillDownPager { get; } = new(pageSize: 30);

    public SummaryOfAssetsViewModel(IMediator mediator, IGoldPriceService goldPriceService, IPrintService printService)
    {
        _mediator = mediator;
        _goldPriceService = goldPriceService;
        _printService = printService;
        LoadAsync();
    }

    partial void OnAsOfDateChanged(DateTime? value)
    {
        // Every date change, including clearing it to null, fires a separate unawaited reload; two
        // overlapping loads can finish out of order, and only the most recently started one sets Summary.
        LoadAsync();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsLoading = true;
        // Captured before any await so it still identifies this call after later calls increment
        // the counter.
        var version = ++_loadVersion;
        try
        {
            // Fetch latest settings
            var settings = await _mediator.Send(new ZalvoFen.Application.Features.Settings.GetSystemSettingsQuery());
            _systemSettings = settings;

            // When no settings come back, the rates fall back to 1500 and 1600 and the manual gold
            // price flag to true.
            var query = new GetSummaryOfAssetsQuery
            {
                AsOfDate = AsOfDate,
                CurrentGoldPrice21K = await _goldPriceService.GetCurrentPricePerGramAsync(21),
                CurrentUsdToIqdRate = settings?.UsdToIqdRate ?? 1500,
                CurrentEurToIqdRate = settings?.EurToIqdRate ?? 1600,
                IsManualGoldPrice = settings?.IsManualGoldPrice ?? true
            };

            var result = await _mediator.Send(query);
            if (version == _loadVersion)
                Summary = result;
        }
        finally
        {
            // Only the latest load clears the flag, so the indicator stays on while a newer load
            // runs; this also happens when the load throws.
            if (version == _loadVersion)
                IsLoading = false;
        }
    }

    [RelayCommand]
    public void ShowDrillDown(string category)
    {
        // An unknown category, or no loaded summary, leaves the drill-down state unchanged.
        if (Summary?.DrillDown != null && Summary.DrillDown.ContainsKey(category))
        {
            var categoryNames = new Dictionary<string, string> {
                { "CashIQD", "تفاصيل الصندوق (دينار)" },
                { "CashUSD", "تفاصيل الصندوق (دولار)" },
                { "CashEUR", "تفاصيل الصندوق (يورو)" },
                { "CashGold", "تفاصيل الصندوق (ذهب)" },
                { "Receivables", "تفاصيل ديون لنا (إلي)" },
                { "ReceivablesEUR", "ديون لنا (يورو)" },
                { "Payables", "تفاصيل ديون علينا (عليّ)" },
                { "PayablesEUR", "ديون علينا (يورو)" },
                { "Inventory", "تفاصيل المخزون الفعلي" },
                { "Scrap", "تفاصيل الذهب الكسر" },
                { "StoreNew", "ذهب جديد في المخزن (عليه باركود)" },
                { "BoxNew", "ذهب جديد في الصندوق (بدون باركود)" },
                { "ScrapTotal", "الذهب الكسر المتوفر (الإجمالي)" },
            };
            // A category without a mapped title shows its raw key instead.
            DrillDownTitle = categoryNames.GetValueOrDefault(category, category);
            DrillDownPager.SetSource(Summary.DrillDown[category]);
            IsDrillDownVisible = true;
        }
    }

    [RelayCommand]
    public void CloseDrillDown()
    {
        IsDrillDownVisible = false;
        DrillDownPager.Clear();
    }

    [RelayCommand]
    private async Task PrintAsync()
    {
        try
        {
            if (Summary == null)
            {
                MessageBox.Show("لا توجد بيانات لطباعتها. قم بتحديث الملخص أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Uses the settings cached by the last load when present, otherwise queries them now;
            // a missing as-of date prints as the current time.
            var settings = _systemSettings ?? await _mediator.Send(new ZalvoFen.Application.Features.Settings.GetSystemSettingsQuery());
            
            _printService.PrintSummaryOfAssets(
                Summary, 
                AsOfDate ?? DateTime.Now,
                settings.StoreName, 
                settings.StoreAddress, 
                settings.ContactPhone, 
                settings.TaxNumber,
                settings.StoreLogoBase64 ?? ""
            );
        }
        catch (Exception)
        {
            // Any exception from fetching settings or printing ends in this message box instead of
            // leaving the command.
            MessageBox.Show("حدث خطأ أثناء طباعة التقرير.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
