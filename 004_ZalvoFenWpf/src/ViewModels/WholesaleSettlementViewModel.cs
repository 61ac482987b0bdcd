/*
 * Backs a wholesale gold settlement screen. Picking a supplier loads their journal lines and sums
 * them into a 24k-equivalent gold balance. The user enters a weight in the chosen 24 or 21 karat.
 * Each change to weight, ounce weight, ounce price, exchange rate or currency runs Recalculate,
 * which turns pure grams into ounces, US dollars and the final total. After admin,
 * register-session and input checks, RecordSettlementAsync builds a
 * ProcessWholesaleSettlementCommand and sends it through MediatR. Supplier selection requested by
 * OpenFixationMessage waits in _pendingSupplierId until InitializeAsync has loaded the suppliers.
 */
using System;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using ZalvoFen.Wpf.Services;
using Microsoft.EntityFrameworkCore;
using MediatR;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Application.Features.Sales;
using ZalvoFen.Application.Common.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvoFen.Domain.Entities;

namespace ZalvoFen.Wpf.ViewModels;

public partial class WholesaleSettlementViewModel : ObservableObject, IRecipient<OpenFixationMessage>, IDisposable
{
    /// <summary>
    /// Replaced as a whole by InitializeAsync rather than filled in place. ApplyPendingSupplier
    /// searches this list, so a pending supplier is found only after loading.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Supplier> _suppliers = new();

    [ObservableProperty]
    private Supplier? _selectedSupplier;

    [ObservableProperty]
    private decimal _weightInGrams;

    /// <summary>
    /// Text entry behind WeightInGrams. Keeping the raw text separate lets the box show what was
    /// typed while the decimal drives the calculations.
    /// </summary>
    private string _weightInGramsText = "";
    public string WeightInGramsText
    {
        get => _weightInGramsText;
        set
        {
            if (_weightInGramsText != value)
            {
                _weightInGramsText = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(WeightInGramsText)));
                if (decimal.TryParse(value, out var result))
                {
                    WeightInGrams = result; // This triggers Recalculate via OnWeightInGramsChanged
                }
                else
                {
                    // Unparsable input clears both values. Setting the text to "" re-enters this
                    // setter once; "" also fails to parse and sets the same values again, so the
                    // recursion stops there.
                    WeightInGrams = 0;
                    WeightInGramsText = "";
                }
            }
        }
    }

    /// <summary>
    /// Balance shown to the user in the currently chosen karat, rounded to 3 decimals. Its sign
    /// comes from the exact balance, while comparisons use Math.Abs.
    /// </summary>
    private decimal _selectedSupplierGoldBalance;
    public decimal SelectedSupplierGoldBalance
    {
        get => _selectedSupplierGoldBalance;
        set
        {
            if (_selectedSupplierGoldBalance != value)
            {
                _selectedSupplierGoldBalance = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(SelectedSupplierGoldBalance)));
            }
        }
    }

    /// <summary>
    /// Unrounded 24k-equivalent balance, credits minus debits. Display values and the exact weight
    /// sent on settlement are derived from it.
    /// </summary>
    private decimal _exactSupplierGoldBalance;

    [ObservableProperty]
    private decimal _selectedOunceWeight = 31.1034768m;

    [ObservableProperty]
    private decimal _pricePerOunceUsd;

    /// <summary>
    /// Last ounce price set automatically. OnGoldPriceUpdated compares against it to tell an
    /// untouched price from one the user typed.
    /// </summary>
    private decimal _lastAutoOuncePriceUsd;

    [ObservableProperty]
    private decimal _exchangeRate = 1500m;

    [ObservableProperty]
    private decimal _ounces;

    [ObservableProperty]
    private decimal _valueUsd;

    [ObservableProperty]
    private decimal _totalValue;

    [ObservableProperty]
    private string _currencyCode = "IQD";

    private ObservableCollection<string> _availableCurrencies = new() { "IQD", "USD" };
    public ObservableCollection<string> AvailableCurrencies => _availableCurrencies;

    /// <summary>
    /// BuildSettlementCommand compares SelectedDirection against the second string literally, so
    /// these texts must stay identical to it.
    /// </summary>
    private ObservableCollection<string> _settlementDirections = new()
    {
        "تسكير ذهب يطلبه المورد (علينا)",
        "تسكير ذهب نطلبه من المورد (لنا)"
    };
    public ObservableCollection<string> SettlementDirections => _settlementDirections;

    [ObservableProperty]
    private string _selectedDirection = "تسكير ذهب يطلبه المورد (علينا)";

    [ObservableProperty]
    private string _notes = "";

    // ── Settlement karat: choose 24 or 21 ──────────────────────────────────
    private int _weightKarat = 24;
    public int WeightKarat => _weightKarat;

    public bool IsKarat24
    {
        get => _weightKarat == 24;
        set { if (value) ChangeKarat(24); }
    }

    public bool IsKarat21
    {
        get => _weightKarat == 21;
        set { if (value) ChangeKarat(21); }
    }

    private decimal WeightPurity => ZalvoFen.Domain.Common.GoldHelper.GetPurity(_weightKarat);
    /// <summary>
    /// The purity is treated as parts per thousand, since it is divided by 1000. For example, 10 g
    /// at a purity of 875 gives 8.75 pure grams.
    /// </summary>
    private decimal PureWeight   => WeightInGrams * WeightPurity / 1000m;

    // Convert a pure-gram value into the currently selected karat grams.
    private decimal InChosenKarat(decimal pureGrams) => pureGrams * 1000m / WeightPurity;
    // ───────────────────────────────────────────────────────────────────────

    public string WeightEquivalentText => WeightInGrams > 0
        ? $"يعادل: {PureWeight:N3} غ عيار 24  |  {PureWeight * 1000m / 875m:N3} غ عيار 21"
        : string.Empty;

    /// <summary>
    /// Compares the entered weight with the displayed balance, and both are in the chosen karat.
    /// </summary>
    public bool ExceedsBalance => WeightInGrams > Math.Abs(SelectedSupplierGoldBalance);

    private void ChangeKarat(int karat)
    {
        if (karat == _weightKarat) return;
        // The pure weight is captured before the karat changes, because PureWeight would otherwise
        // already use the new purity. With a purity of 875, 8.75 pure grams then becomes 10 g in
        // the new karat.
        decimal prevPure = PureWeight;
        _weightKarat = karat;
        OnPropertyChanged(nameof(WeightKarat));
        OnPropertyChanged(nameof(IsKarat24));
        OnPropertyChanged(nameof(IsKarat21));
        // Convert balance display to chosen karat
        SelectedSupplierGoldBalance = Math.Round(InChosenKarat(_exactSupplierGoldBalance), 3, MidpointRounding.AwayFromZero);
        // Carry over the entered weight (in terms of pure gold)
        if (prevPure > 0)
            WeightInGramsText = Math.Round(InChosenKarat(prevPure), 3, MidpointRounding.AwayFromZero).ToString("0.###");
        Recalculate();
        OnPropertyChanged(nameof(WeightEquivalentText));
    }

    /// <summary>
    /// Builds the MediatR request from the current screen state. SelectedSupplier must not be null;
    /// RecordSettlementAsync checks this before calling.
    /// </summary>
    public ProcessWholesaleSettlementCommand BuildSettlementCommand()
    {
        bool supplierOwesGold = SelectedDirection == "تسكير ذهب نطلبه من المورد (لنا)";
        decimal weightToSend = WeightInGrams;
        // Use exact balance when weight matches displayed balance (avoids rounding dust)
        if (Math.Abs(weightToSend - Math.Abs(SelectedSupplierGoldBalance)) < 0.0001m)
            weightToSend = Math.Abs(InChosenKarat(_exactSupplierGoldBalance));

        return new ProcessWholesaleSettlementCommand(
            SelectedSupplier!.Id,
            SelectedSupplier.Name,
            SelectedSupplier.Phone ?? "",
            CurrencyCode,
            weightToSend,
            SelectedOunceWeight,
            PricePerOunceUsd,
            ExchangeRate,
            TotalValue,
            Notes,
            supplierOwesGold,
            _weightKarat);
    }

    private RelayCommand? _fillMaxWeightCommand;
    public IRelayCommand FillMaxWeightCommand => _fillMaxWeightCommand ??= new RelayCommand(FillMaxWeight);

    /// <summary>
    /// Copies the displayed balance magnitude as text. This goes through the text setter and so
    /// triggers recalculation.
    /// </summary>
    private void FillMaxWeight()
    {
        if (SelectedSupplierGoldBalance != 0)
            WeightInGramsText = Math.Abs(SelectedSupplierGoldBalance).ToString("0.###");
    }

    [RelayCommand]
    private void SetOunceWeight(string? value)
    {
        // Input that is non-numeric, zero or negative leaves the ounce weight unchanged.
        if (decimal.TryParse(value, out decimal weight) && weight > 0)
            SelectedOunceWeight = weight;
    }


    private readonly IMediator _mediator;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IGoldPriceService _goldPriceService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IRegisterSessionService _registerSessionService;

    private bool _disposed;

    /// <summary>
    /// Registers for messages and price events and starts loading without awaiting it. Dispose must
    /// be called to undo both registrations.
    /// </summary>
    public WholesaleSettlementViewModel(
        IMediator mediator,
        IUnitOfWork unitOfWork,
        IGoldPriceService goldPriceService,
        ICurrentUserService currentUserService,
        IRegisterSessionService registerSessionService)
    {
        _mediator = mediator;
        _unitOfWork = unitOfWork;
        _goldPriceService = goldPriceService;
        _currentUserService = currentUserService;
        _registerSessionService = registerSessionService;
        
        WeakReferenceMessenger.Default.Register(this);
        _goldPriceService.OnPriceUpdated += OnGoldPriceUpdated;
        
        // Fire-and-forget: InitializeAsync logs its own exceptions, so nothing observes the task.
        _ = InitializeAsync();
    }

    private void OnGoldPriceUpdated(string karat, decimal price)
    {
        if (_disposed) return;
        // Price events may arrive off the UI thread, so the work is marshalled to the dispatcher
        // before bound properties are touched.
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                if (_disposed || !_isInitialized) return;
                // The price is refreshed only if it is unset or still equals the last automatic
                // price when both are rounded to whole dollars. A manually entered price survives
                // feed updates.
                if (PricePerOunceUsd == 0 || decimal.Round(PricePerOunceUsd, 0) == decimal.Round(_lastAutoOuncePriceUsd, 0))
                    await LoadOuncePriceAsync();
            }
            catch (Exception ex)
            {
                Helpers.ApplicationDataPaths.AppendLog("wholesale_error.txt", $"Price Update Error: {ex.Message}\n");
            }
        });
    }

    /// <summary>
    /// Idempotent. Unsubscribing from the price service ensures events no longer reach this view
    /// model after it is disposed.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            _disposed = true;
            _goldPriceService.OnPriceUpdated -= OnGoldPriceUpdated;
            WeakReferenceMessenger.Default.UnregisterAll(this);
        }
    }

    private bool _isInitialized;
    private Guid? _pendingSupplierId;

    /// <summary>
    /// The id is stored first because the message may arrive before the suppliers finish loading.
    /// </summary>
    public void Receive(OpenFixationMessage message)
    {
        _pendingSupplierId = message.SupplierId;
        ApplyPendingSupplier();
    }

    private void ApplyPendingSupplier()
    {
        if (!_isInitialized) return; // will be applied when InitializeAsync finishes
        if (_pendingSupplierId is not Guid supplierId) return;

        var supplier = Suppliers.FirstOrDefault(s => s.Id == supplierId);
        // If the id is not in the list, it stays pending, and the next ApplyPendingSupplier call
        // retries it.
        if (supplier != null)
        {
            _pendingSupplierId = null;
            SelectedSupplier = supplier;
        }
    }

    private async Task InitializeAsync()
    {
        try
        {
            var suppliers = await _unitOfWork.Repository<Supplier>().GetAllAsync();
            Suppliers = new ObservableCollection<Supplier>(suppliers);

            var settings = await _mediator.Send(new ZalvoFen.Application.Features.Settings.GetSystemSettingsQuery());
            // Non-positive settings fall back to the field defaults, so Recalculate never divides
            // by a zero ounce weight.
            SelectedOunceWeight = settings.OunceWeight > 0 ? settings.OunceWeight : 31.1034768m;
            ExchangeRate = settings.UsdToIqdRate > 0 ? settings.UsdToIqdRate : 1500m;

            await LoadOuncePriceAsync();
        }
        catch (Exception ex)
        {
            Helpers.ApplicationDataPaths.AppendLog("wholesale_error.txt", $"Initialize Error: {ex.Message}\n");
        }
        finally
        {
            // This runs in finally so a failed load still marks the view model ready, allowing
            // price updates and pending selections to proceed.
            _isInitialized = true;
            ApplyPendingSupplier();
        }

        // Refresh the live price feed separately so a scraper issue cannot
        // block the supplier dropdown/data loaded above.
        try { await _goldPriceService.UpdatePriceAsync(); }
        catch (Exception ex)
        {
            Helpers.ApplicationDataPaths.AppendLog("wholesale_error.txt", $"Price Refresh Error: {ex.Message}\n");
        }
    }

    private async Task LoadOuncePriceAsync()
    {
        var pricePerOunceIqd = await _goldPriceService.GetCurrentPricePerOunceAsync();
        // Fallback: the 24k price per gram times the selected ounce weight.
        if (pricePerOunceIqd <= 0) // Fallback to 24k per gram conversion
        {
            var pricePerGram = await _goldPriceService.GetCurrentPricePerGramAsync(24);
            pricePerOunceIqd = pricePerGram * SelectedOunceWeight;
        }
        
        if (pricePerOunceIqd > 0 && ExchangeRate > 0)
        {
            // Converts IQD to USD, rounded to cents. For example, 3,000,000 IQD at 1500 gives
            // 2000.00.
            _lastAutoOuncePriceUsd = Math.Round(pricePerOunceIqd / ExchangeRate, 2);
            PricePerOunceUsd = _lastAutoOuncePriceUsd;
        }
    }

    /// <summary>
    /// Async void from the generated property setter, so every exception must be caught here. The
    /// balance is recomputed from all journal lines on each selection.
    /// </summary>
    async partial void OnSelectedSupplierChanged(Supplier? value)
    {
        if (value != null)
        {
            try
            {
                // Fetch all journal lines for this supplier; compute gold balance in 24k equivalent
                var lines = await _unitOfWork.Repository<JournalEntryLine>().Query()
                    .Where(l => l.EntityId == value.Id)
                    .ToListAsync();

                // Another supplier was selected while this query ran; its own load owns the balance.
                if (!ReferenceEquals(value, SelectedSupplier)) return;

                // Credits add and debits subtract, each converted to 24k equivalent. A line
                // without purity is treated as 875.
                _exactSupplierGoldBalance = lines.Sum(l =>
                {
                    decimal purity = l.Purity > 0 ? l.Purity : 875m;
                    return Domain.Common.GoldHelper.To24kEquivalent(l.CreditGold, purity)
                         - Domain.Common.GoldHelper.To24kEquivalent(l.DebitGold,  purity);
                });

                SelectedSupplierGoldBalance = Math.Round(InChosenKarat(_exactSupplierGoldBalance),
                                                         3, MidpointRounding.AwayFromZero);
                Recalculate();
            }
            catch (Exception ex)
            {
                Helpers.ApplicationDataPaths.AppendLog("wholesale_error.txt", $"Supplier Balance Error: {ex.Message}\n");
                // A failed load leaves no earlier supplier's balance on the screen.
                if (ReferenceEquals(value, SelectedSupplier))
                {
                    _exactSupplierGoldBalance = 0;
                    SelectedSupplierGoldBalance = 0;
                }
            }
        }
        else
        {
            // Only the display is zeroed here; _exactSupplierGoldBalance keeps its last value
            // until another supplier loads.
            SelectedSupplierGoldBalance = 0;
        }
    }

    partial void OnCurrencyCodeChanged(string value) => Recalculate();
    partial void OnWeightInGramsChanged(decimal value)
    {
        Recalculate();
        OnPropertyChanged(nameof(WeightEquivalentText));
    }
    partial void OnSelectedOunceWeightChanged(decimal value) => Recalculate();
    partial void OnPricePerOunceUsdChanged(decimal value) => Recalculate();
    partial void OnExchangeRateChanged(decimal value) => Recalculate();

    /// <summary>
    /// Ounces = pure grams / ounce weight, rounded to 4 places. For example, 31.1034768 pure grams
    /// with a 31.1034768 ounce weight is 1 ounce; at 2000 USD that is 2000.00, and in IQD at 1500
    /// it is 3,000,000. When weight or ounce weight is not positive, the outputs keep their
    /// previous values.
    /// </summary>
    private void Recalculate()
    {
        // Settlement value uses the selected karat
        if (SelectedOunceWeight <= 0 || WeightInGrams <= 0) return;
        Ounces = Math.Round(PureWeight / SelectedOunceWeight, 4);
        ValueUsd = Math.Round(Ounces * PricePerOunceUsd, 2);
        if (CurrencyCode == "IQD")
            TotalValue = Math.Round(ValueUsd * ExchangeRate, 0);
        else
            TotalValue = ValueUsd;
    }

    /// <summary>
    /// Gates the command in the UI; the same check is repeated at execution time.
    /// </summary>
    private bool CanExecuteAdmin() => _currentUserService.IsAdmin;

    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    private async Task RecordSettlementAsync()
    {
        // Checked again inside the method, because CanExecute is evaluated when the command is
        // queried and may be out of date.
        if (!_currentUserService.IsAdmin)
        {
            System.Windows.MessageBox.Show("عذراً، هذه العملية تتطلب صلاحيات مدير النظام (Admin).", "صلاحيات غير كافية", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }

        // BlockIfClosed returns true when recording must stop; it is checked before any input
        // validation.
        if (_registerSessionService.BlockIfClosed())
            return;

        if (SelectedSupplier == null)
        {
            System.Windows.MessageBox.Show("يرجى اختيار المورد أولاً.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        if (WeightInGrams <= 0)
        {
            System.Windows.MessageBox.Show("يرجى إدخال الوزن بالغرام.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        if (PricePerOunceUsd <= 0)
        {
            System.Windows.MessageBox.Show("يرجى إدخال سعر الأونصة بالدولار.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        if (TotalValue <= 0)
        {
            System.Windows.MessageBox.Show("القيمة النهائية صفر. تحقق من المدخلات.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Checked last, after the other inputs are known to be valid.
        if (ExceedsBalance)
        {
            System.Windows.MessageBox.Show("لا يمكن تسكير وزن أكبر من الرصيد المطلوب.", "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }

        try
        {
            var request = BuildSettlementCommand();

            // The request is built once and reused for the confirmation text, so the shown weight
            // is the one actually sent, including the exact-balance substitution.
            var resultId = await _mediator.Send(request);

            System.Windows.MessageBox.Show($"تم تسجيل التسكير بنجاح.\nرقم القيد: {resultId.ToString().Substring(0, 8)}...\nالوزن: {request.WeightInGrams:N3} غ عيار {request.GoldKarat}\nالقيمة: {TotalValue:N0} {(CurrencyCode == "IQD" ? "د.ع" : "USD")}", "نجاح", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            
            // Reset
            WeightInGrams = 0;
            // Clearing the text parses "" and sets the weight to 0 again. Clearing the supplier
            // zeroes the displayed balance through OnSelectedSupplierChanged.
            WeightInGramsText = "";
            PricePerOunceUsd = 0;
            Notes = "";
            SelectedSupplier = null;
        }
        catch (Exception ex)
        {
            // The full exception goes to the log, while the user sees a message produced by
            // UserErrorMessages.
            Helpers.ApplicationDataPaths.AppendLog("wholesale_error.txt", $"Settlement Error: {ex}\n");
            System.Windows.MessageBox.Show(ZalvoFen.Wpf.Helpers.UserErrorMessages.From(ex, "WholesaleSettlement"), "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }
}
