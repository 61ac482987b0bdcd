using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ZalvoFen.Application.Features.Inventory;
using ZalvoFen.Application.Features.Reports;
using ZalvoFen.Application.Features.Sales;
using ZalvoFen.Application.Features.Settings;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Wpf.Helpers;
using ZalvoFen.Wpf.Services;
using ZalvoFen.Wpf.Views;

namespace ZalvoFen.Wpf.ViewModels;

/// <summary>
/// The main sales screen (key "POS"): a barcode cart of pieces and tray portions, ring resizing,
/// an invoice discount, a cash or deferred sale paid in dinars, foreign currency and scrap gold,
/// the cart handed to the trade-in screen, and the printed invoice. Opened from the archive it
/// edits a past invoice instead (LoadForEditAsync). Pieces in a new sale's cart are reserved under
/// the register session until they are sold or taken out of the cart.
/// </summary>
public partial class PosViewModel : ObservableObject, IDisposable, IRecipient<CartUpdatedMessage>
{
    private const string CashPaymentMethod = "نقدي";
    private const string WalkInCustomerName = "زبون نقدي";

    private readonly IMediator _mediator;
    private readonly LocalLiveGoldPriceService _priceService;
    private readonly IPrintService _printService;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IRegisterSessionService _registerSession;
    private readonly CartTransferService _cartTransferService;
    private readonly MainShellViewModel _shellViewModel;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly Task _initialization;
    private bool _disposed;

    // Labour pricing as the sale handler resolves it, the VAT rate and the till's exchange rates.
    private decimal? _fixedLaborPerGram;
    private bool _enablePricingRules;
    private List<PricingRule> _pricingRules = new();
    private decimal _vatRate;
    private decimal _usdExchangeRate = 1500m;
    private decimal _eurExchangeRate = 1600m;

    // Pieces this cart holds under the register session.
    private readonly HashSet<Guid> _reservedItemIds = new();
    private Guid? _editingInvoiceId;

    /// <summary>
    /// Asks the view to put the focus back in the barcode box.
    /// </summary>
    public event Action? BarcodeFocusRequested;

    public ObservableCollection<CartItemViewModel> CartItems { get; } = new();
    public ObservableCollection<ScrapItemViewModel> ScrapPayments { get; } = new();
    public ObservableCollection<PaymentLineViewModel> CurrencyPayments { get; } = new();

    public List<string> PaymentMethods { get; } = new() { CashPaymentMethod, "آجل" };
    public List<string> Currencies { get; } = new() { "USD", "EUR" };
    public List<int> Karats { get; } = new() { 24, 22, 21, 18 };

    [ObservableProperty]
    private ObservableCollection<Supplier> _suppliers = new();

    [ObservableProperty]
    private string _barcodeInput = string.Empty;

    [ObservableProperty]
    private Guid? _customerId;

    [ObservableProperty]
    private string _customerName = WalkInCustomerName;

    [ObservableProperty]
    private string _customerPhone = string.Empty;

    [ObservableProperty]
    private CustomerCreditInfoDto? _customerCredit;

    [ObservableProperty]
    private string _paymentMethod = CashPaymentMethod;

    [ObservableProperty]
    private decimal _invoiceDiscount;

    [ObservableProperty]
    private decimal _amountPaid;

    [ObservableProperty]
    private string _scrapWeightInput = string.Empty;

    [ObservableProperty]
    private int _scrapKarat = 21;

    [ObservableProperty]
    private decimal _currencyAmountInput;

    [ObservableProperty]
    private string _selectedCurrency = "USD";

    [ObservableProperty]
    private decimal _vatAmount;

    [ObservableProperty]
    private decimal _totalAmount;

    [ObservableProperty]
    private decimal _totalScrapValue;

    [ObservableProperty]
    private decimal _totalCurrencyValue;

    /// <summary>
    /// What the customer still owes after cash, currency and scrap; negative is change due.
    /// </summary>
    [ObservableProperty]
    private decimal _remainingAmount;

    [ObservableProperty]
    private TodaySalesBreakdownDto? _todaySales;

    [ObservableProperty]
    private bool _isEditMode;

    [ObservableProperty]
    private string _editingInvoiceNumber = string.Empty;

    public PosViewModel(
        IMediator mediator,
        LocalLiveGoldPriceService priceService,
        IPrintService printService,
        IUnitOfWork unitOfWork,
        IRegisterSessionService registerSession,
        CartTransferService cartTransferService,
        MainShellViewModel shellViewModel,
        IServiceScopeFactory scopeFactory)
    {
        _mediator = mediator;
        _priceService = priceService;
        _printService = printService;
        _unitOfWork = unitOfWork;
        _registerSession = registerSession;
        _cartTransferService = cartTransferService;
        _shellViewModel = shellViewModel;
        _scopeFactory = scopeFactory;

        // Scrap rows announce weight and price edits with CartUpdatedMessage.
        WeakReferenceMessenger.Default.RegisterAll(this);

        // Kept so that work on the same unit of work (an invoice opened for editing, a scan) waits
        // for the start-up reads instead of running beside them.
        _initialization = InitializeAsync();
    }

    partial void OnInvoiceDiscountChanged(decimal value) => RecalculateTotals();
    partial void OnAmountPaidChanged(decimal value) => RecalculateTotals();

    public void Receive(CartUpdatedMessage message) => RecalculateTotals();

    private async Task InitializeAsync()
    {
        try
        {
            var settings = await _mediator.Send(new GetSystemSettingsQuery());
            _fixedLaborPerGram = settings.FixedLaborPerGram;
            _enablePricingRules = settings.EnablePricingRules;
            // The rate the price service reads from these same settings.
            _vatRate = settings.VatRate;
            _usdExchangeRate = settings.UsdToIqdRate > 0 ? settings.UsdToIqdRate : 1500m;
            _eurExchangeRate = settings.EurToIqdRate > 0 ? settings.EurToIqdRate : 1600m;

            // The rules are read as the sale handler reads them, so the cart shows the labour the
            // sale will charge.
            if (_enablePricingRules)
                _pricingRules = await _unitOfWork.Repository<PricingRule>().Query().ToListAsync();

            Suppliers = new ObservableCollection<Supplier>(await _unitOfWork.Repository<Supplier>().GetAllAsync());
            await LoadTodaySalesAsync();
        }
        catch (Exception ex)
        {
            ApplicationDataPaths.AppendLog("pos_error.txt", $"InitializeAsync Error: {ex.Message}\n");
        }
    }

    private async Task LoadTodaySalesAsync()
    {
        try
        {
            TodaySales = await _mediator.Send(new GetTodaySalesBreakdownQuery());
        }
        catch (Exception ex)
        {
            ApplicationDataPaths.AppendLog("pos_error.txt", $"LoadTodaySales Error: {ex.Message}\n");
        }
    }

    /// <summary>
    /// Opens a past sales invoice in the cart. Its lines keep their stored values; saving sends
    /// UpdateSaleCommand. Throws when the invoice cannot be loaded.
    /// </summary>
    public async Task LoadForEditAsync(Guid invoiceId)
    {
        await _initialization;

        var dto = await _mediator.Send(new GetSaleForEditQuery(invoiceId))
                  ?? throw new InvalidOperationException("الفاتورة غير موجودة.");

        _editingInvoiceId = dto.Id;
        EditingInvoiceNumber = dto.InvoiceNumber;
        IsEditMode = true;
        CustomerId = dto.CustomerId;
        CustomerName = dto.CustomerName;
        CustomerPhone = dto.CustomerPhone;
        PaymentMethod = dto.PaymentMethod;
        InvoiceDiscount = dto.DiscountAmount;
        AmountPaid = dto.AmountPaid;

        foreach (var line in dto.Items)
        {
            var item = new CartItemViewModel
            {
                ItemId = line.GoldItemId,
                IsBulkItem = line.IsBulkItem,
                PiecesSold = line.PiecesSold,
                Barcode = line.Barcode,
                ProductName = line.ProductName,
                ItemType = line.ItemType,
                Karat = line.Karat,
                Weight = line.Weight,
                GoldValue = line.GoldValue,
                StoneCost = line.StoneCost,
                ProfitMargin = line.ProfitMargin,
                // The line stores its labour as an amount; the cart works per gram.
                LaborCost = line.Weight > 0 ? line.LaborCost / line.Weight : 0
            };
            // The stored line total (less its VAT, which the invoice total adds back) is kept
            // rather than repriced, as the edit handler keeps the lines it already has.
            item.SetTotalSilently(line.TotalAmount - line.VATAmount);
            AddToCart(item);
        }

        await LoadCustomerCreditAsync();
    }

    [RelayCommand]
    private async Task ScanBarcodeAsync()
    {
        var barcode = BarcodeInput.Trim();
        if (string.IsNullOrEmpty(barcode)) return;

        await _initialization;
        try
        {
            var item = await _mediator.Send(new GetItemByBarcodeQuery(barcode));
            if (item == null)
            {
                MessageBox.Show("الصنف غير موجود.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Another portion of a tray this cart already holds.
            bool heldHere = item.IsReservedBy(_registerSession.SessionId);
            // A sale, new or edited, takes pieces in stock, in the vault or on display
            // (ProcessSaleHandler, UpdateSaleCommand).
            bool forSale = heldHere
                || item.LocationStatus is LocationStatus.InShowroom or LocationStatus.InVault;
            if (!forSale)
            {
                MessageBox.Show($"الصنف {item.Barcode} في حالة غير صالحة للبيع: {item.LocationStatus}", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!item.IsBulkItem && CartItems.Any(x => x.ItemId == item.Id))
            {
                MessageBox.Show("هذه القطعة موجودة في السلة مسبقاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int soldQty = 1;
            decimal soldWeight = item.NetWeight;
            int remainingPieces = 0;

            if (item.IsBulkItem)
            {
                var dialog = new BulkItemDialog(item.PieceCount);
                dialog.ShowDialog();
                if (!dialog.IsConfirmed) return;

                soldQty = dialog.PiecesSold;
                soldWeight = dialog.WeightSold;

                // Portions of the same tray already in the cart count against what is left.
                int draftPieces = CartItems.Where(x => x.ItemId == item.Id).Sum(x => x.PiecesSold);
                decimal draftWeight = CartItems.Where(x => x.ItemId == item.Id).Sum(x => x.Weight);
                int trayPieces = item.PieceCount - draftPieces;
                decimal trayWeight = item.NetWeight - draftWeight;

                if (soldQty > trayPieces || soldWeight > trayWeight)
                {
                    MessageBox.Show($"العدد أو الوزن المطلوب يتجاوز المتبقي في الصينية.\nالمتبقي: {trayPieces} قطعة، {trayWeight:N3} غرام.", "حماية المخزون", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // As on the trade-in screen: all the pieces must take all the weight (within
                // 0.5 g), and all the weight must take all the pieces.
                if (soldQty == trayPieces && Math.Abs(soldWeight - trayWeight) > 0.5m)
                {
                    MessageBox.Show($"خطأ جسيم: أنت تحاول بيع كامل القطع المتبقية في الصينية بوزن يختلف عن الوزن الكلي المتبقي!\n\n" +
                                    $"الوزن المتبقي للصينية في المخزن: {trayWeight} غرام.\n" +
                                    $"الوزن الذي تحاول بيعه: {soldWeight} غرام.",
                                    "حماية المخزون", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (Math.Abs(soldWeight - trayWeight) <= 0.5m && soldQty < trayPieces)
                {
                    MessageBox.Show($"خطأ جسيم: أنت تحاول بيع كامل وزن الصينية المتبقي لكنك لم تقم بإدخال العدد الكلي للقطع!\n\n" +
                                    $"القطع المتبقية في المخزن: {trayPieces} قطعة.\n" +
                                    $"العدد الذي تحاول بيعه: {soldQty} قطعة.",
                                    "حماية المخزون", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                remainingPieces = trayPieces - soldQty;
            }

            // A new sale holds the piece for this till; an edit has no session to hold it under.
            if (!IsEditMode && !heldHere)
            {
                await _mediator.Send(new ReserveItemCommand(_registerSession.SessionId, item.Id, soldQty, soldWeight));
                _reservedItemIds.Add(item.Id);
            }

            var cartItem = new CartItemViewModel
            {
                ItemId = item.Id,
                IsBulkItem = item.IsBulkItem,
                PiecesSold = soldQty,
                OriginalPieceCount = item.PieceCount,
                RemainingPieces = remainingPieces,
                Barcode = item.Barcode,
                ProductName = item.ProductName,
                ItemType = item.ItemType,
                Karat = item.Karat,
                Weight = soldWeight,
                StoneCost = item.StoneCost,
                ProfitMargin = item.ProfitMargin,
                LaborCost = item.LaborCost,
                SupplierLaborAmount = item.SupplierLaborAmount,
                SupplierLaborCurrency = item.SupplierLaborCurrency,
                // The item's own rate is only the fallback: the configured labour still applies.
                IsLaborManuallyEdited = false
            };
            await cartItem.UpdatePrice(_priceService, _fixedLaborPerGram, _enablePricingRules, _pricingRules);

            AddToCart(cartItem);
            BarcodeInput = string.Empty;
        }
        catch (Exception ex)
        {
            MessageBox.Show(UserErrorMessages.From(ex, "Pos.ScanBarcode"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BarcodeFocusRequested?.Invoke();
        }
    }

    [RelayCommand]
    private async Task RemoveItemAsync(CartItemViewModel? item)
    {
        if (item == null) return;

        item.PropertyChanged -= CartItem_PropertyChanged;
        CartItems.Remove(item);
        RecalculateTotals();

        // The hold ends once no portion of the piece is left in the cart.
        if (_reservedItemIds.Contains(item.ItemId) && CartItems.All(x => x.ItemId != item.ItemId))
            await ReleaseReservationsAsync(new List<Guid> { item.ItemId });

        BarcodeFocusRequested?.Invoke();
    }

    /// <summary>
    /// Empties the cart and payments and starts a fresh sale, releasing the pieces the cart held.
    /// Also run by the view when the screen is left.
    /// </summary>
    [RelayCommand]
    private async Task ClearCartAsync()
    {
        var held = _reservedItemIds.ToList();
        ResetSale();
        await ReleaseReservationsAsync(held);
    }

    private async Task ReleaseReservationsAsync(List<Guid> itemIds)
    {
        if (itemIds.Count == 0) return;

        // Leaving the screen ends its scope (and unit of work) before the view unloads, so the
        // release then runs in a scope of its own.
        using var scope = _disposed ? _scopeFactory.CreateScope() : null;
        var mediator = scope?.ServiceProvider.GetRequiredService<IMediator>() ?? _mediator;

        foreach (var itemId in itemIds)
        {
            try
            {
                await mediator.Send(new ReleaseItemCommand(_registerSession.SessionId, itemId));
                _reservedItemIds.Remove(itemId);
            }
            catch (Exception ex)
            {
                ApplicationDataPaths.AppendLog("pos_error.txt", $"ReleaseItem Error ({itemId}): {ex.Message}\n");
            }
        }
    }

    private void ResetSale()
    {
        foreach (var item in CartItems)
            item.PropertyChanged -= CartItem_PropertyChanged;
        CartItems.Clear();
        ScrapPayments.Clear();
        CurrencyPayments.Clear();

        _editingInvoiceId = null;
        IsEditMode = false;
        EditingInvoiceNumber = string.Empty;
        CustomerId = null;
        CustomerName = WalkInCustomerName;
        CustomerPhone = string.Empty;
        CustomerCredit = null;
        PaymentMethod = CashPaymentMethod;
        InvoiceDiscount = 0;
        AmountPaid = 0;
        BarcodeInput = string.Empty;
        RecalculateTotals();
        BarcodeFocusRequested?.Invoke();
    }

    private void AddToCart(CartItemViewModel item)
    {
        // A typed labour or total changes the line total, which feeds the invoice totals.
        item.PropertyChanged += CartItem_PropertyChanged;
        CartItems.Add(item);
        RecalculateTotals();
    }

    private void CartItem_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CartItemViewModel.Total))
            RecalculateTotals();
    }

    /// <summary>
    /// The invoice total as the sale handler builds it: line totals less the invoice discount,
    /// plus VAT on what remains.
    /// </summary>
    private void RecalculateTotals()
    {
        decimal subTotal = CartItems.Sum(x => x.Total);
        VatAmount = GoldHelper.RoundMonetaryValue((subTotal - InvoiceDiscount) * _vatRate);
        TotalAmount = GoldHelper.RoundMonetaryValue(subTotal - InvoiceDiscount + VatAmount);

        // Scrap counts at weight × gram price unrounded, and currency at amount × rate, as the
        // sale handler counts them.
        TotalScrapValue = ScrapPayments.Sum(x => x.Weight * x.PricePerGram);
        TotalCurrencyValue = CurrencyPayments.Sum(x => x.Amount * x.ExchangeRate);
        RemainingAmount = TotalAmount - AmountPaid - TotalScrapValue - TotalCurrencyValue;
    }

    [RelayCommand]
    private void FillAmountPaid() => AmountPaid = Math.Max(0, TotalAmount - TotalScrapValue - TotalCurrencyValue);

    [RelayCommand]
    private async Task SelectCustomerAsync()
    {
        var vm = new CustomerSelectionViewModel(_unitOfWork, new MessageBoxService());
        var dialog = new CustomerSelectionDialog
        {
            DataContext = vm
        };

        // Cancelling leaves SelectedCustomer null and keeps the current customer.
        dialog.ShowDialog();

        if (vm.SelectedCustomer != null)
        {
            CustomerId = vm.SelectedCustomer.Id;
            CustomerName = vm.SelectedCustomer.CustomerName;
            CustomerPhone = vm.SelectedCustomer.PhoneNumber;
            await LoadCustomerCreditAsync();
        }
    }

    private async Task LoadCustomerCreditAsync()
    {
        CustomerCredit = null;
        if (CustomerId is not Guid customerId) return;

        try
        {
            CustomerCredit = await _mediator.Send(new GetCustomerCreditInfoQuery(customerId));
            if (CustomerCredit.IsOverAnyLimit)
            {
                MessageBox.Show("تنبيه: تجاوز الزبون سقف الدين المسموح به.", "سقف الدين", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(UserErrorMessages.From(ex, "Pos.CustomerCredit"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task ResizeItemAsync(CartItemViewModel? item)
    {
        if (item == null) return;

        var dialog = new RingResizeDialog();
        if (dialog.ShowDialog() != true) return;

        if (!dialog.IsEnlarge && dialog.Weight >= item.Weight)
        {
            MessageBox.Show("وزن القص يجب أن يكون أقل من وزن القطعة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // One resize per line: enlarging adds scrap-vault gold, reducing cuts it off.
        item.ResizeAddWeight = dialog.IsEnlarge ? dialog.Weight : 0;
        item.ResizeCutWeight = dialog.IsEnlarge ? 0 : dialog.Weight;

        try
        {
            await item.UpdatePrice(_priceService, _fixedLaborPerGram, _enablePricingRules, _pricingRules);
        }
        catch (Exception ex)
        {
            MessageBox.Show(UserErrorMessages.From(ex, "Pos.ResizeItem"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        RecalculateTotals();
    }

    [RelayCommand]
    private async Task AddScrapPaymentAsync()
    {
        if (!TradeInWeightInputParser.TryParse(
                ScrapWeightInput,
                CultureInfo.GetCultureInfo("en-US"),
                out decimal weight))
        {
            MessageBox.Show("أدخل وزناً أكبر من صفر وبحد أقصى منزلتين عشريتين، مثل 10.54 غم. استخدم النقطة أو الفاصلة العشرية.",
                "وزن غير صالح",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var scrap = new ScrapItemViewModel
        {
            Karat = ScrapKarat,
            Weight = weight
        };

        try
        {
            // Priced at today's gram price for its karat; the cashier may edit the price.
            await scrap.RecalculateAsync(_priceService);
        }
        catch (Exception ex)
        {
            MessageBox.Show(UserErrorMessages.From(ex, "Pos.AddScrapPayment"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        ScrapPayments.Add(scrap);
        ScrapWeightInput = string.Empty;
        RecalculateTotals();
    }

    [RelayCommand]
    private void RemoveScrapPayment(ScrapItemViewModel? scrap)
    {
        if (scrap == null) return;
        ScrapPayments.Remove(scrap);
        RecalculateTotals();
    }

    [RelayCommand]
    private void AddCurrencyPayment()
    {
        if (CurrencyAmountInput <= 0) return;

        bool isEuro = SelectedCurrency == "EUR";
        CurrencyPayments.Add(new PaymentLineViewModel
        {
            LineType = "CurrencyPayment",
            Description = isEuro ? "دفعة باليورو" : "دفعة بالدولار",
            CurrencyCode = SelectedCurrency,
            Amount = CurrencyAmountInput,
            ExchangeRate = isEuro ? _eurExchangeRate : _usdExchangeRate
        });

        CurrencyAmountInput = 0;
        RecalculateTotals();
    }

    [RelayCommand]
    private void RemoveCurrencyPayment(PaymentLineViewModel? line)
    {
        if (line == null) return;
        CurrencyPayments.Remove(line);
        RecalculateTotals();
    }

    /// <summary>
    /// Hands the cart to the trade-in screen (it takes CartTransferService.PendingTransfer once).
    /// Leaving this screen then clears the cart here.
    /// </summary>
    [RelayCommand]
    private void TradeIn()
    {
        if (CartItems.Count == 0) return;

        _cartTransferService.PendingTransfer = CartItems.ToList();
        _shellViewModel.Navigate("Returns");
    }

    /// <summary>
    /// Opens the wholesale fixing screen on the chosen supplier (the shell handles the message).
    /// </summary>
    [RelayCommand]
    private void OpenFixation(Supplier? supplier)
    {
        if (supplier == null) return;
        WeakReferenceMessenger.Default.Send(new OpenFixationMessage(supplier.Id));
    }

    [RelayCommand]
    private async Task CheckoutAsync()
    {
        if (CartItems.Count == 0 || _registerSession.BlockIfClosed()) return;

        // A deferred sale puts the rest on the customer's account, which needs a ledger customer.
        if (PaymentMethod != CashPaymentMethod && CustomerId == null)
        {
            MessageBox.Show("يجب اختيار زبون مسجل من القائمة في حال البيع الآجل.", "تنبيه: حساب العميل غير موجود", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var confirm = MessageBox.Show($"إجمالي الفاتورة: {TotalAmount:N0} د.ع\nهل تريد إتمام البيع؟", "تأكيد البيع", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        var items = CartItems.Select(x => new SaleItemRequest(
            x.ItemId,
            x.IsBulkItem,
            x.PiecesSold,
            x.Weight,
            AdjustedLaborCost: x.LaborCost,
            ResizeCutWeight: x.ResizeCutWeight,
            ResizeAddWeight: x.ResizeAddWeight,
            ResizeLaborCost: x.ResizeLaborCost)).ToList();

        var scrapPayments = ScrapPayments.Select(x => new ScrapPaymentRequest(
            x.Karat,
            GoldHelper.GetPurity(x.Karat),
            x.Weight,
            x.PricePerGram,
            x.IsAddToBulk && x.SelectedBulkItem != null ? x.SelectedBulkItem.Id : null,
            x.PiecesCount)).ToList();

        var currencyPayments = CurrencyPayments.Select(x => new CurrencyPaymentRequest(
            x.Amount,
            x.ExchangeRate,
            x.CurrencyCode)).ToList();

        var soldItems = CartItems.ToList();

        try
        {
            Guid invoiceId;
            if (_editingInvoiceId is Guid editingId)
            {
                invoiceId = await _mediator.Send(new UpdateSaleCommand(
                    editingId,
                    items,
                    CustomerName,
                    CustomerPhone,
                    PaymentMethod,
                    AmountPaid: AmountPaid,
                    DiscountAmount: InvoiceDiscount,
                    ScrapPayments: scrapPayments,
                    CurrencyPayments: currencyPayments));
            }
            else
            {
                invoiceId = await _mediator.Send(new ProcessSaleCommand(
                    $"INV-{DateTime.Now:yyyyMMddHHmmss}",
                    items,
                    CustomerName,
                    CustomerPhone,
                    PaymentMethod,
                    AmountPaid: AmountPaid,
                    DiscountAmount: InvoiceDiscount,
                    ScrapPayments: scrapPayments,
                    CurrencyPayments: currencyPayments,
                    SessionId: _registerSession.SessionId));
            }

            // The sale ended the holds on the pieces it sold.
            _reservedItemIds.Clear();
            ResetSale();
            await LoadTodaySalesAsync();

            var print = MessageBox.Show("تم حفظ الفاتورة بنجاح.\n\nهل تريد طباعة الفاتورة؟", "نجاح العملية", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (print == MessageBoxResult.Yes)
            {
                await PrintInvoiceAsync(invoiceId, soldItems);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(UserErrorMessages.From(ex, "Pos.Checkout"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BarcodeFocusRequested?.Invoke();
        }
    }

    private async Task PrintInvoiceAsync(Guid invoiceId, List<CartItemViewModel> items)
    {
        try
        {
            var invoice = await _mediator.Send(new GetInvoiceByIdQuery(invoiceId));
            if (invoice == null) return;

            var settings = await _mediator.Send(new GetSystemSettingsQuery());
            _printService.PrintInvoice(
                invoice, items, settings.StoreName, settings.StoreAddress, settings.ContactPhone, settings.TaxNumber, settings.InvoiceNote,
                "د.ع", 1.0m, settings.StoreLogoBase64);
        }
        catch (Exception ex)
        {
            MessageBox.Show(UserErrorMessages.From(ex, "Pos.PrintInvoice"), "خطأ في الطباعة", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        WeakReferenceMessenger.Default.UnregisterAll(this);
    }
}
