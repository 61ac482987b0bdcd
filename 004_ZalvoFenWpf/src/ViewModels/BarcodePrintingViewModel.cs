/*
 * A WPF view model that lets a user pick inventory items into a print queue, shape a barcode
 * sticker layout in millimetres with a live preview, and send the queue to a chosen printer. The
 * constructor restores the saved layout and printer, hooks queue changes to the preview, lists the
 * local printers and starts loading inventory. Layout setters round and clamp their input, then
 * call OnStickerLayoutChanged, which raises the dependent preview properties and persists the
 * settings unless _isLoadingSettings is set. Printing takes the store name from the system
 * settings query and passes it to the printer service together with the queue, the selected
 * printer and CurrentLayout, which is built from the clamped Effective values.
 */
using System.Collections.ObjectModel;
using System.Printing;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Inventory;
using ZalvoFen.Application.Features.Settings;
using ZalvoFen.Wpf.Services;
using MediatR;

namespace ZalvoFen.Wpf.ViewModels;

public partial class BarcodePrintingViewModel : ObservableObject
{
    /// <summary>
    /// Sends two requests: the inventory query that fills AvailableInventory, and the system
    /// settings query that supplies the store name at print time.
    /// </summary>
    private readonly IMediator _mediator;
    private readonly IBarcodePrinterService _printerService;
    private readonly ICurrentUserService _currentUserService;

    /// <summary>
    /// Each load replaces this collection with a new instance rather than refilling it, so the
    /// search filter is set on the default view of whichever instance is current.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<GoldItemDto> _availableInventory = new();

    /// <summary>
    /// Items waiting to print. Its CollectionChanged refreshes the preview, and a successful print
    /// clears it.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<GoldItemDto> _printQueue = new();

    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Generated change hook, so each edit to the search box reapplies the filter right away.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter();

    private ObservableCollection<string> _installedPrinters = new();

    /// <summary>Preset sticker sizes (each applies width × height in mm).</summary>
    public IReadOnlyList<string> StickerPresets { get; } = new[]
    {
        "100 × 13 (دبل مجوهرات)",   // 4×0.5"
        "75 × 13 (دبل)",            // 3×0.5"
        "70 × 12 (دبل)",
        "80 × 12 (دبل)",      // 3.2×0.47"
        "50 × 13",
        "40 × 25",
        "50 × 25",
        "60 × 30",
    };

    /// <summary>
    /// The call order matters. Settings load first so that the saved printer name is known before
    /// LoadPrinters needs it. The returned task of LoadInventoryAsync is not awaited, and that
    /// method reports its own errors in a message box.
    /// </summary>
    public BarcodePrintingViewModel(
        IMediator mediator,
        IBarcodePrinterService printerService,
        ICurrentUserService currentUserService)
    {
        _mediator = mediator;
        _printerService = printerService;
        _currentUserService = currentUserService;

        LoadStickerSettings();
        // PreviewItem may fall back to the first queued item, so any add, remove or clear must
        // re-raise the preview properties.
        PrintQueue.CollectionChanged += (_, _) => RefreshPreview();

        LoadPrinters();

        LoadInventoryAsync();
    }

    /// <summary>
    /// Lists local print queues by full name, skipping duplicates. A saved printer that is no
    /// longer installed is still offered, at the top of the list. Any exception is swallowed,
    /// leaving the list as far as it got. The pick prefers the saved name (case-insensitive), then
    /// a name containing "Zebra", then the first entry.
    /// </summary>
    private void LoadPrinters()
    {
        try
        {
            InstalledPrinters.Clear();
            using (var printServer = new LocalPrintServer())
            {
                foreach (var q in printServer.GetPrintQueues())
                {
                    if (!InstalledPrinters.Contains(q.FullName))
                        InstalledPrinters.Add(q.FullName);
                }
            }

            if (!string.IsNullOrWhiteSpace(_savedPrinterName) &&
                !InstalledPrinters.Contains(_savedPrinterName))
                InstalledPrinters.Insert(0, _savedPrinterName);

            if (InstalledPrinters.Count > 0)
            {
                // Remember a chosen printer across restarts; otherwise default to a Zebra.
                var target = InstalledPrinters.FirstOrDefault(
                    p => string.Equals(p, _savedPrinterName, StringComparison.OrdinalIgnoreCase))
                    ?? InstalledPrinters.FirstOrDefault(
                        p => p.Contains("Zebra", StringComparison.OrdinalIgnoreCase))
                    ?? InstalledPrinters[0];
                // Goes through the property setter, so the choice is persisted at once, since
                // loading has already finished by this point.
                SelectedPrinter = target;
            }
        }
        catch
        {
        }
    }

    public ObservableCollection<string> InstalledPrinters
    {
        get => _installedPrinters;
        set => SetProperty(ref _installedPrinters, value);
    }

    /// <summary>
    /// Filters the WPF default view of AvailableInventory with a case-insensitive substring match
    /// on Barcode or ProductName. For example, "456" matches barcode "123456789". A blank or
    /// whitespace search removes the filter and shows every item.
    /// </summary>
    private void ApplyFilter()
    {
        if (AvailableInventory == null) return;
        var view = CollectionViewSource.GetDefaultView(AvailableInventory);
        if (view == null) return;

        if (string.IsNullOrWhiteSpace(_searchText))
        {
            view.Filter = null;
        }
        else
        {
            // The lambda reads the _searchText field each time the view evaluates an item, not a
            // copy taken when the filter was built.
            view.Filter = item =>
            {
                if (item is not GoldItemDto dto) return false;
                return (dto.Barcode != null && dto.Barcode.Contains(_searchText, StringComparison.OrdinalIgnoreCase)) ||
                       (dto.ProductName != null && dto.ProductName.Contains(_searchText, StringComparison.OrdinalIgnoreCase));
            };
        }
    }

    [RelayCommand]
    public async Task LoadInventoryAsync()
    {
        try
        {
            // The query result is filtered again here: items that are Sold or Missing are dropped,
            // and the rest are mapped to GoldItemDto with the status as text and a fixed "Gold"
            // category.
            var inStockItems = await _mediator.Send(new GetFilteredInventoryQuery());
            var filteredItems = inStockItems
                .Where(x => x.LocationStatus != Domain.Enums.LocationStatus.Sold &&
                            x.LocationStatus != Domain.Enums.LocationStatus.Missing)
                .Select(x => new GoldItemDto(x.Barcode, x.NetWeight, x.Karat,
                    x.LocationStatus.ToString(), "Gold", x.ProductName, x.GrossWeight, x.LaborCost))
                .ToList();

            AvailableInventory = new ObservableCollection<GoldItemDto>(filteredItems);
            // The preview may fall back to the first inventory item, so it has to be refreshed
            // after the collection is swapped.
            RefreshPreview();
        }
        catch (Exception)
        {
            MessageBox.Show("حدث خطأ أثناء تنفيذ العملية.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    public void AddToQueue(GoldItemDto item)
    {
        // Whether an item counts as a duplicate depends on GoldItemDto's equality, because
        // Contains is used. Null is ignored.
        if (item != null && !PrintQueue.Contains(item))
        {
            PrintQueue.Add(item);
        }
    }

    [RelayCommand]
    public void RemoveFromQueue(GoldItemDto item)
    {
        if (item != null)
        {
            PrintQueue.Remove(item);
        }
    }

    /// <summary>
    /// A real change stores the name as the remembered printer and writes the settings. Setting the
    /// same value again does nothing.
    /// </summary>
    public string? SelectedPrinter
    {
        get => _selectedPrinter;
        set
        {
            if (SetProperty(ref _selectedPrinter, value))
            {
                _savedPrinterName = value;   // remember the last chosen printer
                SaveStickerSettings();
            }
        }
    }
    private string? _selectedPrinter;

    /// <summary>
    /// Gates the print command. The gate is only checked when the command system re-queries it.
    /// </summary>
    private bool CanExecuteAdmin() => _currentUserService.IsAdmin;

    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    public async Task ExecutePrintAsync()
    {
        // An empty queue only warns and never reaches the settings query or the printer.
        if (PrintQueue.Count == 0)
        {
            MessageBox.Show("قائمة الطباعة فارغة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            var settings = await _mediator.Send(new GetSystemSettingsQuery());

            var (success, error) = await _printerService.PrintTagsAsync(
                PrintQueue,
                settings.StoreName,
                SelectedPrinter ?? "ZebraPrinter",
                CurrentLayout);

            // On failure the queue is left intact so that the same items can be retried.
            if (!success)
            {
                MessageBox.Show(error, "خطأ في الطابعة", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Clearing the queue also fires CollectionChanged, so the preview falls back to the
            // inventory or the sample item.
            PrintQueue.Clear();
            MessageBox.Show("تم إرسال الملصقات إلى الطابعة بنجاح.", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception)
        {
            MessageBox.Show("حدث خطأ أثناء تنفيذ العملية.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ---------------------------------------------------------------------
    // Sticker layout — width / height are configurable (mm), font size in pt.
    // ---------------------------------------------------------------------

    // Allowed range for the sticker dimensions (mm).
    public const double MinWidthMm = 10;
    /// <summary>
    /// Only width and height are checked against these bounds by the Effective properties. The
    /// barcode column reuses MinWidthMm as its lower bound.
    /// </summary>
    public const double MaxWidthMm = 150;
    public const double MinHeightMm = 8;
    public const double MaxHeightMm = 100;

    /// <summary>
    /// While true, layout setters neither raise dependents nor save. This lets bulk assignment
    /// happen without one disk write per property.
    /// </summary>
    private bool _isLoadingSettings;
    private string? _savedPrinterName;       // last chosen printer (persisted)

    /// <summary>
    /// The raw entered size is kept as typed, even out of range. The Effective properties clamp it
    /// when it is used.
    /// </summary>
    private double _stickerWidthMm;
    private double _stickerHeightMm;
    private double _stickerFontSize;
    private double _barcodeHeightPercent;

    // The four label sections: left margin → barcode → gap → details.
    public const double MinGapMm = 0;
    public const double MaxGapMm = 50;
    /// <summary>
    /// Initial section widths in mm, replaced by the saved or default layout in the constructor.
    /// </summary>
    private double _leftMarginMm = 2;
    private double _barcodeWidthMm = 22;
    private double _gapMm = 3;
    private bool _showLabor;
    private double _previewZoom;

    public double StickerWidthMm
    {
        get => _stickerWidthMm;
        // Not clamped here, so the user's entry stays visible while IsSizeOutOfRange reports the
        // mismatch.
        set { if (SetProperty(ref _stickerWidthMm, value)) OnStickerLayoutChanged(); }
    }

    public double StickerHeightMm
    {
        get => _stickerHeightMm;
        set { if (SetProperty(ref _stickerHeightMm, value)) OnStickerLayoutChanged(); }
    }

    public double StickerFontSize
    {
        get => _stickerFontSize;
        // Rounded to one decimal before comparing, so 7.26 is stored as 7.3, and a value that
        // rounds to the current one causes no save.
        set { if (SetProperty(ref _stickerFontSize, Math.Round(value, 1))) OnStickerLayoutChanged(); }
    }

    public double BarcodeHeightPercent
    {
        get => _barcodeHeightPercent;
        // Rounded to a whole percent. Range limits are applied only when settings are loaded.
        set { if (SetProperty(ref _barcodeHeightPercent, Math.Round(value))) OnStickerLayoutChanged(); }
    }

    public double LeftMarginMm
    {
        get => _leftMarginMm;
        set
        {
            // Non-finite input (NaN or infinity) resets to the default. Otherwise the value is
            // rounded to 0.1 mm and clamped to 0–30, so 31.46 becomes 30.
            double v = double.IsFinite(value) ? Math.Clamp(Math.Round(value, 1), 0, 30) : StickerLayout.Default.LeftMarginMm;
            if (SetProperty(ref _leftMarginMm, v)) OnStickerLayoutChanged();
        }
    }

    public double BarcodeWidthMm
    {
        get => _barcodeWidthMm;
        set
        {
            // Same scheme as the margin, but the range is 10–60 mm, so an entry of 5 becomes 10.
            double v = double.IsFinite(value)
                ? Math.Clamp(Math.Round(value, 1), MinWidthMm, 60)
                : StickerLayout.Default.BarcodeWidthMm;
            if (SetProperty(ref _barcodeWidthMm, v)) OnStickerLayoutChanged();
        }
    }

    public double GapMm
    {
        get => _gapMm;
        set
        {
            // Clamped to 0–50 mm after rounding to 0.1 mm.
            double v = double.IsFinite(value) ? Math.Clamp(Math.Round(value, 1), MinGapMm, MaxGapMm) : StickerLayout.Default.GapMm;
            if (SetProperty(ref _gapMm, v)) OnStickerLayoutChanged();
        }
    }

    public bool ShowLabor
    {
        get => _showLabor;
        set { if (SetProperty(ref _showLabor, value)) OnStickerLayoutChanged(); }
    }

    /// <summary>
    /// Saved directly rather than through OnStickerLayoutChanged, because zoom does not change the
    /// printed layout.
    /// </summary>
    public double PreviewZoom
    {
        get => _previewZoom;
        set { if (SetProperty(ref _previewZoom, Math.Round(value, 1))) SaveStickerSettings(); }
    }

    // ---------------------------------------------------------------------
    // Print queue selection + sample for the sticker preview
    // ---------------------------------------------------------------------
    private GoldItemDto? _selectedQueueItem;

    /// <summary>
    /// A selected queue item takes priority in PreviewItem, so changing the selection redraws the
    /// preview.
    /// </summary>
    public GoldItemDto? SelectedQueueItem
    {
        get => _selectedQueueItem;
        set { if (SetProperty(ref _selectedQueueItem, value)) RefreshPreview(); }
    }

    // Width/height constrained to the valid range — we don't alter the saved size,
    // but the generator and preview never exceed the allowed bounds.
    private double EffectiveWidthMm =>
        Math.Clamp(double.IsFinite(StickerWidthMm) ? StickerWidthMm : StickerLayout.Default.WidthMm, MinWidthMm, MaxWidthMm);

    private double EffectiveHeightMm =>
        Math.Clamp(double.IsFinite(StickerHeightMm) ? StickerHeightMm : StickerLayout.Default.HeightMm, MinHeightMm, MaxHeightMm);

    public double EffectiveLeftMarginMm =>
        Math.Clamp(double.IsFinite(LeftMarginMm) ? LeftMarginMm : StickerLayout.Default.LeftMarginMm, 0, 30);

    public double EffectiveBarcodeWidthMm =>
        Math.Clamp(double.IsFinite(BarcodeWidthMm) ? BarcodeWidthMm : StickerLayout.Default.BarcodeWidthMm, MinWidthMm, 60);

    public double EffectiveGapMm =>
        Math.Clamp(double.IsFinite(GapMm) ? GapMm : StickerLayout.Default.GapMm, MinGapMm, MaxGapMm);

    // True when the entered size differs from what's actually used (out of range).
    public bool IsSizeOutOfRange =>
        EffectiveWidthMm != StickerWidthMm || EffectiveHeightMm != StickerHeightMm;

    /// <summary>
    /// Built from the same constants the Effective properties clamp to, so the hint always matches
    /// the enforced range.
    /// </summary>
    public string SizeRangeHint =>
        $"العرض المسموح {MinWidthMm:0}–{MaxWidthMm:0} ملم، والطول {MinHeightMm:0}–{MaxHeightMm:0} ملم.";

    public string GapHint =>
        string.Empty;

    /// <summary>
    /// A new layout is built on every read. Width, height, margin, barcode width and gap are
    /// clamped. Font size and barcode height percent are passed through as stored.
    /// </summary>
    public StickerLayout CurrentLayout =>
        new(EffectiveWidthMm, EffectiveHeightMm, StickerFontSize, BarcodeHeightPercent, ShowLabor,
            EffectiveGapMm, EffectiveLeftMarginMm, EffectiveBarcodeWidthMm);

    /// <summary>
    /// Millimetres are converted to device-independent units so the preview matches the printed
    /// size.
    /// </summary>
    public double PreviewWidth => EffectiveWidthMm * StickerMetrics.DipsPerMm;
    public double PreviewHeight => EffectiveHeightMm * StickerMetrics.DipsPerMm;
    public Thickness PreviewPadding => new(0);

    // Four explicit columns mirror the real printed sticker.
    public System.Windows.GridLength PreviewLeftMarginColumn => new(EffectiveLeftMarginMm * StickerMetrics.DipsPerMm);
    public System.Windows.GridLength PreviewBarcodeColumn => new(EffectiveBarcodeWidthMm * StickerMetrics.DipsPerMm);
    public System.Windows.GridLength PreviewGapColumn => new(EffectiveGapMm * StickerMetrics.DipsPerMm);
    /// <summary>
    /// The details column is fixed at 24 mm and does not follow the sticker width.
    /// </summary>
    public System.Windows.GridLength PreviewDetailsColumn => new(24 * StickerMetrics.DipsPerMm);
    /// <summary>
    /// True when space is left after all sections plus 4 mm. With the defaults of 2 + 22 + 3 + 24 +
    /// 4 = 55 mm, a 75 mm sticker has a tail and a 50 mm one does not.
    /// </summary>
    public bool HasTail => EffectiveWidthMm > EffectiveLeftMarginMm + EffectiveBarcodeWidthMm + EffectiveGapMm + 24 + 4;

    // Barcode height = the slider percentage of the sticker height. Any leftover
    // space is simply empty at the bottom (rows use a pixel height with no weighting,
    // so the canvas doesn't stretch to fill it anymore).
    public double PreviewBarcodeHeight =>
        Math.Max(1, (PreviewHeight - 2 * StickerMetrics.DipsPerMm) * BarcodeHeightPercent / MaxHeightMm);

    /// <summary>
    /// PreviewBarcodeHeight subtracts 2 mm from the height, scales the rest by BarcodeHeightPercent
    /// / MaxHeightMm (100) and never goes below 1 DIP. For example, 13 mm at 70 % gives (13 − 2) ×
    /// 0.7 = 7.7 mm.
    /// </summary>
    public System.Windows.GridLength PreviewBarcodeRow => new(PreviewBarcodeHeight);

    /// <summary>
    /// Font size is kept in points and converted to DIPs only for the preview.
    /// </summary>
    public double PreviewFontSize => StickerMetrics.PointsToDips(StickerFontSize);

    public string PreviewSizeText => $"{EffectiveWidthMm:0.#} × {EffectiveHeightMm:0.#} ملم";

    /// <summary>
    /// Placeholder shown when the queue, the selection and the inventory are all empty.
    /// </summary>
    private static readonly GoldItemDto SampleItem =
        new("123456789", 12.50m, 21, "Sample", "Gold", "", 12.75m, 3);

    /// <summary>
    /// Preview source in priority order: the selected queue item, then the first queued item, then
    /// the first inventory item, then the sample.
    /// </summary>
    public GoldItemDto PreviewItem =>
        SelectedQueueItem ?? PrintQueue.FirstOrDefault() ?? AvailableInventory.FirstOrDefault() ?? SampleItem;

    /// <summary>
    /// Rebuilt on every read from the preview item's barcode. RefreshPreview must raise it whenever
    /// the item may have changed.
    /// </summary>
    public System.Windows.Media.Geometry PreviewBarcodeGeometry =>
        StickerMetrics.BuildBarcodeGeometry(PreviewItem.Barcode);

    /// <summary>The detail lines shown in the sticker preview's right column.</summary>
    public List<string> PreviewDetailLines =>
        WpfBarcodePrinterService.BuildDetailLines(PreviewItem, ShowLabor).ToList();

    // ---------------------------------------------------------------------
    // Sticker preview quick actions — presets, ± size buttons, reset.
    // ---------------------------------------------------------------------
    private RelayCommand<string>? _applyPresetCommand;
    private RelayCommand<string>? _nudgeCommand;
    private RelayCommand? _resetStickerCommand;

    /// <summary>
    /// Created lazily by hand rather than generated, because they take a string parameter from the
    /// view.
    /// </summary>
    public IRelayCommand<string> ApplyPresetCommand => _applyPresetCommand ??= new RelayCommand<string>(ApplyPreset);
    public IRelayCommand<string> NudgeCommand => _nudgeCommand ??= new RelayCommand<string>(Nudge);
    public IRelayCommand ResetStickerCommand => _resetStickerCommand ??= new RelayCommand(ResetSticker);

    /// <summary>
    /// Parses text such as "100 × 13 (…)" by cutting at '(' and splitting on ×, x or X, giving 100
    /// and 13 in invariant culture. Anything that does not yield exactly two numbers is ignored.
    /// Widths from 90 mm up also reset the sections and set a 70 % barcode. Widths from 65 to 89 mm
    /// reset only the sections. Narrower presets keep the current sections.
    /// </summary>
    private void ApplyPreset(string? preset)
    {
        if (string.IsNullOrWhiteSpace(preset)) return;

        // Preset strings look like "100 × 13 (دبل مجوهرات)" — parse the dimensions.
        var dims = (preset.Contains('(') ? preset[..preset.IndexOf('(')] : preset).Trim();
        var parts = dims.Split(new[] { '×', 'x', 'X' });
        if (parts.Length == 2
            && double.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var width)
            && double.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var height))
        {
            // Each assignment runs its own setter, so a preset causes several saves and
            // notifications rather than one.
            StickerWidthMm = width;
            StickerHeightMm = height;

            // The four sections (left margin + barcode + gap + details) must fit inside.
            if (width >= 90)
            {
                LeftMarginMm = 2;
                BarcodeWidthMm = 24;
                GapMm = 4;
                BarcodeHeightPercent = 70;
            }
            else if (width >= 65)
            {
                LeftMarginMm = 2;
                BarcodeWidthMm = 22;
                GapMm = 3;
            }
        }
    }

    /// <summary>
    /// Each step starts from the Effective value, so an out-of-range entry first snaps into range.
    /// A width of 200 becomes 149 after "W-". Size steps are 1 mm and margin and gap steps are 0.5
    /// mm. Unknown tokens do nothing.
    /// </summary>
    private void Nudge(string? which)
    {
        switch (which)
        {
            case "W+": StickerWidthMm = Math.Min(MaxWidthMm, EffectiveWidthMm + 1); break;
            case "W-": StickerWidthMm = Math.Max(MinWidthMm, EffectiveWidthMm - 1); break;
            case "H+": StickerHeightMm = Math.Min(MaxHeightMm, EffectiveHeightMm + 1); break;
            case "H-": StickerHeightMm = Math.Max(MinHeightMm, EffectiveHeightMm - 1); break;
            case "LM+": LeftMarginMm = Math.Min(30, EffectiveLeftMarginMm + 0.5); break;
            case "LM-": LeftMarginMm = Math.Max(0, EffectiveLeftMarginMm - 0.5); break;
            case "BW+": BarcodeWidthMm = Math.Min(60, EffectiveBarcodeWidthMm + 1); break;
            case "BW-": BarcodeWidthMm = Math.Max(MinWidthMm, EffectiveBarcodeWidthMm - 1); break;
            case "G+": GapMm = Math.Min(MaxGapMm, EffectiveGapMm + 0.5); break;
            case "G-": GapMm = Math.Max(MinGapMm, EffectiveGapMm - 0.5); break;
        }
    }

    private void ResetSticker()
    {
        // Suppresses the per-property save so that the whole reset is written once by the final
        // OnStickerLayoutChanged. PreviewZoom and the printer are not reset.
        _isLoadingSettings = true;
        StickerWidthMm = StickerLayout.Default.WidthMm;
        StickerHeightMm = StickerLayout.Default.HeightMm;
        LeftMarginMm = StickerLayout.Default.LeftMarginMm;
        BarcodeWidthMm = StickerLayout.Default.BarcodeWidthMm;
        StickerFontSize = StickerLayout.Default.FontSize;
        BarcodeHeightPercent = StickerLayout.Default.BarcodeHeightPercent;
        GapMm = StickerLayout.Default.GapMm;
        ShowLabor = StickerLayout.Default.ShowLabor;
        _isLoadingSettings = false;
        OnStickerLayoutChanged();
    }

    /// <summary>Restore the last used layout on startup (before the view recalculates).</summary>
    private void LoadStickerSettings()
    {
        // Fills in the layout from the settings store. The values are checked below, since saved
        // data can be out of range.
        var saved = StickerSettingsStore.Load();

        _isLoadingSettings = true;
        StickerWidthMm = saved.WidthMm;
        StickerHeightMm = saved.HeightMm;
        // A negative margin or a non-positive barcode width falls back to the default. The setters
        // then clamp whatever is left.
        LeftMarginMm = saved.LeftMarginMm >= 0 ? saved.LeftMarginMm : StickerLayout.Default.LeftMarginMm;
        BarcodeWidthMm = saved.BarcodeWidthMm > 0 ? saved.BarcodeWidthMm : StickerLayout.Default.BarcodeWidthMm;
        // Font size is limited to 4–24 pt, barcode height to 20–90 % and zoom to 1–6.
        StickerFontSize = Math.Clamp(saved.FontSize, 4, 24);
        BarcodeHeightPercent = Math.Clamp(saved.BarcodeHeightPercent, 20, 90);
        GapMm = saved.GapMm;
        ShowLabor = saved.ShowLabor;
        // The PreviewZoom setter calls SaveStickerSettings, which returns early because the load
        // flag is still set.
        PreviewZoom = Math.Clamp(saved.PreviewZoom, 1.0, 6.0);
        _savedPrinterName = saved.PrinterName;
        if (!string.IsNullOrWhiteSpace(_savedPrinterName))
            _selectedPrinter = _savedPrinterName;   // restore the printer too
        _isLoadingSettings = false;

        // Called directly because OnStickerLayoutChanged was suppressed during the load, and the
        // view still needs the preview properties raised once.
        RaiseLayoutDependents();
    }

    private void SaveStickerSettings()
    {
        // Saves nothing during a bulk assignment. The caller saves once when it finishes, if
        // needed.
        if (_isLoadingSettings) return;
        // The Effective values are stored, so an out-of-range width entered by the user comes back
        // clamped on the next start.
        StickerSettingsStore.Save(new StickerSettings
        {
            WidthMm = EffectiveWidthMm,
            HeightMm = EffectiveHeightMm,
            LeftMarginMm = EffectiveLeftMarginMm,
            BarcodeWidthMm = EffectiveBarcodeWidthMm,
            FontSize = StickerFontSize,
            BarcodeHeightPercent = BarcodeHeightPercent,
            GapMm = EffectiveGapMm,
            ShowLabor = ShowLabor,
            PreviewZoom = PreviewZoom,
            // Remember the printer the user had chosen (not, say, a sticker-size preset).
            PrinterName = !string.IsNullOrWhiteSpace(SelectedPrinter) ? SelectedPrinter : _savedPrinterName
        });
    }

    // Persist + refresh the bits that depend on the layout.
    private void OnStickerLayoutChanged()
    {
        // Skipped while loading. Both loading paths raise dependents themselves, and the reset
        // also saves.
        if (_isLoadingSettings) return;
        RaiseLayoutDependents();
        SaveStickerSettings();
    }

    /// <summary>
    /// Lists every computed property that depends on the layout. A new layout-derived property must
    /// be added here or the view will not update it.
    /// </summary>
    private void RaiseLayoutDependents()
    {
        OnPropertyChanged(nameof(PreviewWidth));
        OnPropertyChanged(nameof(PreviewHeight));
        OnPropertyChanged(nameof(PreviewLeftMarginColumn));
        OnPropertyChanged(nameof(PreviewBarcodeColumn));
        OnPropertyChanged(nameof(PreviewGapColumn));
        OnPropertyChanged(nameof(PreviewDetailsColumn));
        OnPropertyChanged(nameof(HasTail));
        OnPropertyChanged(nameof(PreviewBarcodeHeight));
        OnPropertyChanged(nameof(PreviewBarcodeRow));
        OnPropertyChanged(nameof(GapHint));
        OnPropertyChanged(nameof(PreviewFontSize));
        OnPropertyChanged(nameof(PreviewSizeText));
        OnPropertyChanged(nameof(IsSizeOutOfRange));
        RefreshPreview();
    }

    /// <summary>
    /// Raises only the properties that depend on which item is previewed. Layout changes reach it
    /// through RaiseLayoutDependents.
    /// </summary>
    private void RefreshPreview()
    {
        OnPropertyChanged(nameof(PreviewItem));
        OnPropertyChanged(nameof(PreviewBarcodeGeometry));
        OnPropertyChanged(nameof(PreviewDetailLines));
    }
}
