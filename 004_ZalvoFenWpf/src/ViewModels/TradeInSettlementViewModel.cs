/*
 * Runs a gold trade-in screen. The customer hands in scrap gold (incoming rows priced per gram by
 * karat) and takes new stock items (outgoing rows looked up by barcode). The two carts are netted,
 * less a discount, into a balance shown in IQD, USD or EUR. Every cart, price, discount or
 * currency change goes through RecalculateSettlement, which also resets the paid amount to the
 * full balance. Saving sends either a create or an update command through MediatR, depending on
 * whether a stored receipt was pulled in for editing, then clears the editor. A paged,
 * date-filtered list of stored receipts can be reloaded, edited, deleted or printed in bulk.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using ZalvoFen.Application.Features.Inventory;
using ZalvoFen.Application.Features.Sales.Queries;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Wpf.Services;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Windows.Threading;

namespace ZalvoFen.Wpf.ViewModels;

public partial class TradeInSettlementViewModel : ObservableValidator, IDisposable, 
    IRecipient<PriceUpdateMessage>, IRecipient<CartUpdatedMessage>
{
    /// <summary>
    /// Rows per page of the receipt list shown on screen; it is also the divisor used to derive
    /// TotalPages.
    /// </summary>
    private const int PageSize = 10;
    /// <summary>
    /// Row limit for the all-receipts report query, which always asks for page 1, so at most this
    /// many receipts are printed.
    /// </summary>
    private const int AllInvoicesReportPageSize = 1000;

    private readonly CartTransferService _cartTransferService;
    private readonly ZalvoFen.Application.Common.Interfaces.IScaleService _scaleService;
    private readonly MediatR.IMediator _mediator;
    private readonly LocalLiveGoldPriceService _priceService;
    private readonly IPrintService _printService;
    private readonly ZalvoFen.Domain.Repositories.IUnitOfWork _unitOfWork;
    private readonly IRegisterSessionService _registerSession;
    private readonly ZalvoFen.Application.Common.Interfaces.ITelegramBotService _telegramBotService;
    private readonly ZalvoFen.Application.Common.Interfaces.ICurrentUserService _currentUserService;
    private readonly ZalvoFen.Application.Common.Interfaces.IUserSession? _userSession;
    /// <summary>
    /// Set once by Dispose; price messages arriving afterwards are ignored.
    /// </summary>
    private bool _disposed = false;

    // Incoming Scrap (Buy Gold for Trade)
    [ObservableProperty]
    private ObservableCollection<ScrapItemViewModel> _incomingScrapCart = new ObservableCollection<ScrapItemViewModel>();

    // Outgoing New Products (Sold New Items)
    [ObservableProperty]
    private ObservableCollection<CartItemViewModel> _outgoingPurchasesCart = new ObservableCollection<CartItemViewModel>();

    // Settlement Calculations
    [ObservableProperty]
    private decimal _totalScrapValue;

    /// <summary>
    /// Sum of the outgoing rows' Total, rounded to 2 places; it is also the upper bound that the
    /// discount is checked against on save.
    /// </summary>
    [ObservableProperty]
    private decimal _totalPurchasesValue;

    /// <summary>
    /// Required and Range are checked only when ValidateAllProperties runs on save; any change also
    /// triggers a full recalculation through OnSettlementDiscountChanged.
    /// </summary>
    [ObservableProperty]
    [Required]
    [Range(0, double.MaxValue, ErrorMessage = "الخصم غير صالح")]
    private decimal _settlementDiscount;

    /// <summary>
    /// Held in IQD; the Display* properties carry the converted figures for the chosen currency.
    /// </summary>
    [ObservableProperty]
    private decimal _netBalance; // + means the store owes the customer, - means the customer owes the store

    [ObservableProperty]
    private string _netBalanceText = "الصافي بعد تبديل الذهب";

    [ObservableProperty]
    private string _netBalanceColor = "#D4AF37"; // GoldMain

    // Filtering properties
    [ObservableProperty]
    private DateTime? _filterStartDate;

    [ObservableProperty]
    private DateTime? _filterEndDate;

    [ObservableProperty]
    private decimal _totalFilteredScrapWeight;

    [ObservableProperty]
    private decimal _totalFilteredScrapValue;

    [ObservableProperty]
    private int _totalInvoicesCount;

    [ObservableProperty]
    private ObservableCollection<TradeInReceiptDto> _tradeInInvoices = new ObservableCollection<TradeInReceiptDto>();

    // Pagination properties
    [ObservableProperty]
    private int _currentPage = 1;

    [ObservableProperty]
    private int _totalPages = 1;

    public IAsyncRelayCommand LoadInvoicesCommand { get; }
    public IAsyncRelayCommand FilterInvoicesCommand { get; }
    public IAsyncRelayCommand ResetFilterCommand { get; }
    public IAsyncRelayCommand PrintAllInvoicesCommand { get; }
    public IAsyncRelayCommand NextPageCommand { get; }
    public IAsyncRelayCommand PreviousPageCommand { get; }
    public IAsyncRelayCommand<Guid> EditInvoiceCommand { get; }
    public IAsyncRelayCommand<TradeInReceiptDto> DeleteInvoiceCommand { get; }
    // State tracking for editing
    private Guid? _editingReceiptId = null;

    // Customer Info
    [ObservableProperty]
    private Guid? _customerId;

    [ObservableProperty]
    private string _customerName = "زبون نقدي";

    [ObservableProperty]
    private string _customerPhone = string.Empty;

    // Input Fields
    [ObservableProperty]
    private string _barcodeInput = string.Empty;

    [ObservableProperty]
    private string _settlementCurrency = "IQD";

    [ObservableProperty]
    private string _paymentMethod = "نقدي";

    [ObservableProperty]
    [Required]
    [Range(0, double.MaxValue, ErrorMessage = "المبلغ غير صالح")]
    private decimal _amountPaid;

    /// <summary>
    /// Only nonzero when the customer owes the store. For example, NetBalance -250,000 with
    /// AmountPaid 200,000 gives 50,000, and an overpayment clamps to 0 rather than going negative.
    /// </summary>
    public decimal RemainingDebt => NetBalance < 0 
        ? Math.Max(0, Math.Abs(NetBalance) - AmountPaid) 
        : 0;

    /// <summary>
    /// Derived from RemainingDebt and raised together with it, from OnAmountPaidChanged and from
    /// RecalculateSettlement.
    /// </summary>
    public bool HasRemainingDebt => RemainingDebt > 0;

    [ObservableProperty]
    private decimal _customPurchaseGramPrice;

    [ObservableProperty]
    private int _selectedKarat = 21;

    public ICommand FillAmountPaidCommand { get; }

    /// <summary>
    /// Discount and currency changes both feed the net balance and the display conversion, so each
    /// triggers a full recalculation.
    /// </summary>
    partial void OnSettlementDiscountChanged(decimal value) => RecalculateSettlement();
    partial void OnSettlementCurrencyChanged(string value) => RecalculateSettlement();
    partial void OnCustomPurchaseGramPriceChanged(decimal value) => UpdateScrapPricesWithCustomPrice();

    /// <summary>
    /// RemainingDebt and HasRemainingDebt are computed and have no backing fields, so their change
    /// events must be raised by hand whenever AmountPaid moves.
    /// </summary>
    partial void OnAmountPaidChanged(decimal value)
    {
        OnPropertyChanged(nameof(RemainingDebt));
        OnPropertyChanged(nameof(HasRemainingDebt));
    }

    /// <summary>
    /// Keeps the entered gram price equivalent when the karat selector moves. The old price is
    /// scaled back to 21K, then forward to the new karat. For example, 100,000 at 21K switched to
    /// 18K gives 100,000 × 18/21 = 85,714.28, rounded to 85,714.
    /// </summary>
    partial void OnSelectedKaratChanged(int oldValue, int newValue)
    {
        // Karats other than 24, 22, 21 and 18 are treated as 21K, so the price is carried over
        // unchanged.
        decimal pricePerActual = CustomPurchaseGramPrice;
        decimal pricePer21 = pricePerActual;
        switch (oldValue)
        {
            case 24: pricePer21 = pricePerActual / (24m / 21m); break;
            case 22: pricePer21 = pricePerActual / (22m / 21m); break;
            case 21: pricePer21 = pricePerActual; break;
            case 18: pricePer21 = pricePerActual / (18m / 21m); break;
            default: pricePer21 = pricePerActual; break;
        }

        // Same ratio table as the reverse step above; switching 21K to 24K turns 100,000 into
        // 114,285.71, which rounds to 114,286.
        decimal newActualPrice = newValue switch
        {
            24 => pricePer21 * (24m / 21m),
            22 => pricePer21 * (22m / 21m),
            21 => pricePer21,
            18 => pricePer21 * (18m / 21m),
            _ => pricePer21
        };

        // Writing the backing field directly skips OnCustomPurchaseGramPriceChanged. Existing
        // scrap rows are therefore not repriced; since the 21K-equivalent price is the same,
        // repricing would give the same values apart from rounding.
        OnPropertyChanging(nameof(CustomPurchaseGramPrice));
        // Rounds to whole units, so switching back and forth between karats can drift by a unit.
        _customPurchaseGramPrice = Math.Round(newActualPrice, 0);
        OnPropertyChanged(nameof(CustomPurchaseGramPrice));
    }

    // Input fields for adding a scrap row
    [ObservableProperty]
    private string _inputWeight = "";

    [ObservableProperty]
    private bool _inputIsAddToBulk;

    [ObservableProperty]
    private int _inputPiecesCount = 1;

    [ObservableProperty]
    private GoldItem? _inputSelectedBulkItem; // If merging into existing silver/gold tray

    [ObservableProperty]
    private ObservableCollection<GoldItem> _globalAvailableBulkItems = new ObservableCollection<GoldItem>(); // List of silver/gold bulk items available for merging

    // Exchange Rates & Operations
    private decimal _usdExchangeRate = 1500m;
    /// <summary>
    /// Fallback IQD rates used until LoadSettingsInternalAsync replaces them with the positive
    /// rates from system settings.
    /// </summary>
    private decimal _eurExchangeRate = 1600m;
    
    [ObservableProperty]
    private string _displayCurrencyName = "د.ع";

    [ObservableProperty]
    private decimal _displayNetBalance;

    [ObservableProperty]
    private decimal _displayTotalScrapValue;

    [ObservableProperty]
    private decimal _displayTotalPurchasesValue;

    /// <summary>
    /// The user session is optional and is only read when the cashier name is resolved on save.
    /// Commands are built before initialization starts, so the view can bind to them at once.
    /// </summary>
    public TradeInSettlementViewModel(
        MediatR.IMediator mediator,
        LocalLiveGoldPriceService priceService,
        IPrintService printService,
        ZalvoFen.Domain.Repositories.IUnitOfWork unitOfWork,
        IRegisterSessionService registerSession,
        ZalvoFen.Application.Common.Interfaces.ITelegramBotService telegramBotService,
        CartTransferService cartTransferService,
        ZalvoFen.Application.Common.Interfaces.IScaleService scaleService,
        ZalvoFen.Application.Common.Interfaces.ICurrentUserService currentUserService,
        ZalvoFen.Application.Common.Interfaces.IUserSession? userSession = null)
    {
        _mediator = mediator;
        _priceService = priceService;
        _printService = printService;
        _unitOfWork = unitOfWork;
        _registerSession = registerSession;
        _telegramBotService = telegramBotService;
        _cartTransferService = cartTransferService;
        _scaleService = scaleService;
        _currentUserService = currentUserService;
        _userSession = userSession;

        // Fills the paid field with the full net balance regardless of its sign, so the same
        // button covers paying out and collecting.
        FillAmountPaidCommand = new RelayCommand(() => AmountPaid = Math.Abs(NetBalance));

        // Registers for both PriceUpdateMessage and CartUpdatedMessage, through the two Receive
        // methods below.
        WeakReferenceMessenger.Default.RegisterAll(this);

        LoadInvoicesCommand = new AsyncRelayCommand(LoadInvoicesAsync);
        FilterInvoicesCommand = new AsyncRelayCommand(FilterInvoicesAsync);
        ResetFilterCommand = new AsyncRelayCommand(ResetFilterAsync);
        PrintAllInvoicesCommand = new AsyncRelayCommand(PrintAllInvoicesAsync);
        NextPageCommand = new AsyncRelayCommand(NextPageAsync);
        PreviousPageCommand = new AsyncRelayCommand(PreviousPageAsync);
        EditInvoiceCommand = new AsyncRelayCommand<Guid>(EditInvoiceAsync);
        DeleteInvoiceCommand = new AsyncRelayCommand<TradeInReceiptDto>(DeleteInvoiceAsync);

        // Initialization is fire-and-forget from the constructor. A fault is only written to the
        // trade-in log file, so a failed load leaves the screen with default rates and prices
        // rather than throwing.
        _ = InitializeAsync().ContinueWith(t =>
        {
            if (t.IsFaulted && t.Exception != null)
            {
                ZalvoFen.Wpf.Helpers.ApplicationDataPaths.AppendLog("tradein_error.txt", $"InitializeAsync Error: {t.Exception.InnerException?.Message}\n");
            }
        }, TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Gates bulk-tray creation and saving the settlement on the current user being an admin.
    /// </summary>
    private bool CanExecuteAdmin() => _currentUserService.IsAdmin;

    /// <summary>
    /// Load order matters. Settings come first so the exchange rates are in place before any
    /// recalculation. The 21K price is then seeded before the invoice list loads, and any
    /// transferred cart is appended last.
    /// </summary>
    private async Task InitializeAsync()
    {
        await LoadSettingsInternalAsync();
        await LoadBulkItemsInternalAsync();
        // Set through the backing field, which avoids the change hook that would reprice scrap
        // rows; the scrap cart is empty at this point anyway.
        _customPurchaseGramPrice = await _priceService.GetCurrentPricePerGramAsync(21);
        OnPropertyChanged(nameof(CustomPurchaseGramPrice));
        await UpdatePricesAsync();
        await LoadInvoicesAsync();

        // Takes over a cart handed in from another screen through the shared CartTransferService.
        if (_cartTransferService.PendingTransfer != null && _cartTransferService.PendingTransfer.Count > 0)
        {
            foreach (var item in _cartTransferService.PendingTransfer)
            {
                OutgoingPurchasesCart.Add(item);
            }
            // Clearing the payload after copying keeps the same items from being added again by a
            // later instance of this screen.
            _cartTransferService.PendingTransfer = null; // Consume the payload
            RecalculateSettlement();
        }
    }

    /// <summary>
    /// Replaces the list of bulk trays offered for merging scrap. Rows already added keep the copy
    /// of the list they were given when created.
    /// </summary>
    private async Task LoadBulkItemsInternalAsync()
    {
        // Asks the inventory query only for bulk items.
        var items = await _mediator.Send(new GetFilteredInventoryQuery { IncludeOnlyBulk = true });
        GlobalAvailableBulkItems.Clear();
        foreach (var item in items)
        {
            GlobalAvailableBulkItems.Add(item);
        }
    }

    /// <summary>
    /// Only recalculates from the rows already in the carts; it does not reload prices.
    /// </summary>
    public void Receive(CartUpdatedMessage message)
    {
        RecalculateSettlement();
    }

    /// <summary>
    /// Runs the refresh on the UI dispatcher, so bound collections are changed on the UI thread
    /// whatever thread publishes the message. Errors inside are logged rather than rethrown.
    /// </summary>
    public void Receive(PriceUpdateMessage message)
    {
        if (_disposed) return;
        
        // Reads Application.Current, so this handler depends on a running WPF application.
        var dispatcher = System.Windows.Application.Current.Dispatcher;
        dispatcher.InvokeAsync(async () =>
        {
            try
            {
                await UpdatePricesAsync();
                await LoadInvoicesAsync();
            }
            catch (Exception ex)
            {
                ZalvoFen.Wpf.Helpers.ApplicationDataPaths.AppendLog("tradein_error.txt", $"HandlePriceUpdate Error: {ex.Message}\n");
            }
        });
    }

    /// <summary>
    /// Reprices outgoing rows from the live price service. Scrap rows are left alone because their
    /// price comes from the manually entered gram price.
    /// </summary>
    private async Task UpdatePricesAsync()
    {
        // A receipt pulled in for editing keeps the totals it was saved with, so live price
        // changes must not overwrite them.
        if (_editingReceiptId.HasValue) return; // Skip prices update when editing historic receipts

        foreach (var item in OutgoingPurchasesCart)
        {
            // Called without configured labor, matching the way rows are priced when added by
            // barcode.
            item.UpdatePrice(_priceService, null, false, new(), applyConfiguredLabor: false);
        }
        RecalculateSettlement();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Opens a modal customer picker and copies name, id and phone only when a customer was chosen;
    /// cancelling keeps the current customer.
    /// </summary>
    [RelayCommand]
    private void SelectCustomer()
    {
        var vm = new CustomerSelectionViewModel(_unitOfWork, new MessageBoxService());

        // Open Selection Dialog
        var dialog = new ZalvoFen.Wpf.Views.CustomerSelectionDialog
        {
            DataContext = vm
        };

        dialog.ShowDialog();

        // Name, id and phone are all overwritten together, so the fields stay consistent with one
        // ledger entry.
        if (vm.SelectedCustomer != null)
        {
            CustomerName = vm.SelectedCustomer.CustomerName;
            CustomerId = vm.SelectedCustomer.Id;
            CustomerPhone = vm.SelectedCustomer.PhoneNumber;
        }
    }

    /// <summary>
    /// Reprices every scrap row from the entered gram price. The price is normalized to 21K using
    /// SelectedKarat, then scaled to each row's own karat. For example, 120,000 at 24K becomes
    /// 105,000 per 21K gram; an 18K row then gets 90,000, and a 10.5 g row totals 945,000.
    /// </summary>
    private void UpdateScrapPricesWithCustomPrice()
    {
        if (IncomingScrapCart == null) return;
        
        // Unknown karats fall through to the 21K equivalent, as in OnSelectedKaratChanged.
        decimal pricePer21 = SelectedKarat switch
        {
            24 => CustomPurchaseGramPrice / (24m / 21m),
            22 => CustomPurchaseGramPrice / (22m / 21m),
            21 => CustomPurchaseGramPrice,
            18 => CustomPurchaseGramPrice / (18m / 21m),
            _ => CustomPurchaseGramPrice
        };

        foreach (var scrap in IncomingScrapCart)
        {
            // Each row can have a karat different from the current selector, so its price is
            // scaled individually.
            decimal scrapPrice = scrap.Karat switch
            {
                24 => pricePer21 * (24m / 21m),
                22 => pricePer21 * (22m / 21m),
                21 => pricePer21,
                18 => pricePer21 * (18m / 21m),
                _ => pricePer21
            };
            
            // Per-gram price and row total are both rounded to whole units. The total uses the
            // rounded per-gram price, not the unrounded one.
            scrap.PricePerGram = Math.Round(scrapPrice, 0);
            scrap.TotalValue = Math.Round(scrap.Weight * scrap.PricePerGram, 0);
        }
        
        RecalculateSettlement();
    }

    /// <summary>
    /// Adds one scrap row from the input fields. Rows are created at the currently selected karat
    /// with the entered price, then recalculated into the totals.
    /// </summary>
    [RelayCommand]
    private async Task AddScrapItemAsync()
    {
        // String input for Incoming Weight (Gold Scrap)
        if (!TradeInWeightInputParser.TryParse(
                InputWeight,
                System.Globalization.CultureInfo.GetCultureInfo("en-US"),
                out decimal weight))
        {
            MessageBox.Show("أدخل وزناً أكبر من صفر وبحد أقصى منزلتين عشريتين، مثل 10.54 غم. استخدم النقطة أو الفاصلة العشرية.",
                "وزن غير صالح",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The bulk-merge choice and piece count come from the input panel at add time. Each row
        // gets its own copy of the bulk tray list.
        var item = new ScrapItemViewModel
        {
            Karat = SelectedKarat,
            Weight = weight,
            AvailableBulkItems = new ObservableCollection<GoldItem>(GlobalAvailableBulkItems),
            IsAddToBulk = InputIsAddToBulk,
            PiecesCount = InputPiecesCount,
            SelectedBulkItem = InputSelectedBulkItem
        };
        
        // Set initial PricePerGram from the price entered for the selected karat
        // The row's karat equals SelectedKarat, so the entered price is used as is, with no
        // conversion.
        item.PricePerGram = Math.Round(CustomPurchaseGramPrice, 0);
        // Example: 10.54 g at 95,000 per gram gives 1,001,300.
        item.TotalValue = Math.Round(item.Weight * item.PricePerGram, 0);

        IncomingScrapCart.Add(item);
        RecalculateSettlement();
        
        // Clear state completely
        InputWeight = "";
        // Only weight and piece count are reset. Karat, bulk choice and selected tray stay as they
        // are for the next row.
        InputPiecesCount = 1;
    }

    /// <summary>
    /// Removes a scrap row passed from the view; any other parameter type is ignored.
    /// </summary>
    [RelayCommand]
    private void RemoveScrapItem(object? parameter)
    {
        if (parameter is ScrapItemViewModel item)
        {
            IncomingScrapCart.Remove(item);
            RecalculateSettlement();
        }
    }

    /// <summary>
    /// Creates an empty bulk tray (zero weight and pieces) at the selected karat, named with the
    /// karat and the month and day. It then selects it as the merge target for new scrap rows.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    private async Task CreateNewBulkItemAsync()
    {
        // Two trays created for the same karat on the same day get the same name.
        var trayName = $"صينية {SelectedKarat}K - {DateTime.Now:MMdd}";
        var purity = ZalvoFen.Domain.Common.GoldHelper.GetPurity(SelectedKarat);
        var cmd = new CreateGoldItemCommand(
            Barcode: string.Empty, 
            ProductName: trayName, 
            ItemType: "سبيكة / كسر ذهب", 
            Karat: SelectedKarat, 
            Purity: purity, 
            GrossWeight: 0, 
            NetWeight: 0, 
            LaborCost: 0, 
            StoneCost: 0, 
            ProfitMargin: 0, 
            PurchaseGoldRate: 0, 
            SupplierName: "TradeIn", 
            IsBulkItem: true, 
            PieceCount: 0, 
            TrayType: "صينية", 
            GoldSource: "مشتريات من مورد (جديد)"
        );
        
        // The command returns the new barcode as a string.
        var newBarcode = await _mediator.Send(cmd);
        // An empty barcode from the create command means nothing was created, and the selection is left
        // unchanged.
        if (!string.IsNullOrEmpty(newBarcode))
        {
            await LoadBulkItemsInternalAsync();
            // The new tray is located by name after reloading. If several trays share the name,
            // the first one in list order is selected.
            var created = GlobalAvailableBulkItems.FirstOrDefault(x => x.ProductName == trayName);
            if (created != null)
            {
                InputSelectedBulkItem = created;
                InputIsAddToBulk = true;
            }
        }
    }

    /// <summary>
    /// Adds an outgoing item by barcode. Bulk trays go through a pieces-and-weight dialog and
    /// several stock checks before the row is priced at the live rate and added.
    /// </summary>
    [RelayCommand]
    private async Task AddNewPurchaseAsync()
    {
        // An empty barcode field does nothing, with no message.
        if (string.IsNullOrEmpty(BarcodeInput)) return;
        try
        {
            var query = new GetItemByBarcodeQuery(BarcodeInput);
            var item = await _mediator.Send(query);
            
            // Items marked Sold cannot be sold again. A barcode that is not found
            // falls into the same message.
            if (item != null && item.LocationStatus != ZalvoFen.Domain.Enums.LocationStatus.Sold)
            {
                // Non-bulk items are always sold as one piece at their full net weight.
                int soldQty = 1;
                decimal soldWeight = item.NetWeight;

                // For a bulk tray the dialog decides how many pieces and how many grams leave the
                // tray.
                if (item.IsBulkItem)
                {
                    // Open Bulk Dialog
                    var dialog = new ZalvoFen.Wpf.Views.BulkItemDialog(item.PieceCount);
                    dialog.ShowDialog();
                    
                    // Cancelling the dialog clears the barcode so the next scan starts fresh.
                    if (!dialog.IsConfirmed)
                    {
                        BarcodeInput = string.Empty;
                        return;
                    }

                    soldQty = dialog.PiecesSold;
                    soldWeight = dialog.WeightSold;

                    // Check OutgoingPurchasesCart for quantity already taken
                    var soldDraftPieces = OutgoingPurchasesCart
                        .Where(x => x.ItemId == item.Id)
                        .Sum(x => x.PiecesSold);
                    
                    // Rows already in the cart for the same tray count against its stock. This
                    // lets one tray be scanned several times without selling more than it holds.
                    var soldDraftWeight = OutgoingPurchasesCart
                        .Where(x => x.ItemId == item.Id)
                        .Sum(x => x.Weight);

                    // Piece and weight limits are checked separately; exceeding either rejects the
                    // row.
                    if (soldQty + soldDraftPieces > item.PieceCount)
                    {
                        MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
                        return;
                    }

                    if (soldWeight + soldDraftWeight > item.NetWeight)
                    {
                        MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
                        return;
                    }

                    // Safety Lock: Check remaining stock
                    decimal remainingWeight = item.NetWeight - soldDraftWeight;
                    // These remaining figures are what the tray would still hold after the rows
                    // already in the cart.
                    int remainingPieces = item.PieceCount - soldDraftPieces;

                    // Selling every remaining piece must also take the remaining weight within 0.5
                    // g. For example, 15 pieces left holding 75 g, sold as 15 pieces at 60 g, is
                    // blocked, because 15 g would stay with zero pieces.
                    if (soldQty == remainingPieces && Math.Abs(soldWeight - remainingWeight) > 0.5m)
                    {
                        MessageBox.Show($"خطأ جسيم: أنت تحاول بيع كامل القطع المتبقية في الصينية بوزن يختلف عن الوزن الكلي المتبقي!\n\n" +
                                        $"الوزن المتبقي للصينية في المخزن: {remainingWeight} غرام.\n" +
                                        $"الوزن الذي تحاول بيعه: {soldWeight} غرام.\n\n" +
                                        $"هذا سيؤدي إلى ضياع الوزن المتبقي! يرجى إدخال العدد الصحيح للقطع المباعة، أو تعديل وزن الصينية من إدارة المخزن إذا كان هناك خطأ قديم.",
                                        "حماية المخزون", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // The reverse case: taking all remaining weight within 0.5 g while leaving
                    // pieces behind is blocked, since those pieces would stay at zero weight.
                    if (Math.Abs(soldWeight - remainingWeight) <= 0.5m && soldQty < remainingPieces)
                    {
                        MessageBox.Show($"خطأ جسيم: أنت تحاول بيع كامل وزن الصينية المتبقي لكنك لم تقم بإدخال العدد الكلي للقطع!\n\n" +
                                        $"الوزن المتبقي للصينية: {remainingWeight} غرام.\n" +
                                        $"القطع المتبقية في المخزن: {remainingPieces} قطعة.\n" +
                                        $"العدد الذي تحاول بيعه: {soldQty} قطعة.\n\n" +
                                        $"هذا سيؤدي إلى ترك قطع في المخزن بوزن صفر! يرجى التأكد من العدد والوزن المدخلين.",
                                        "حماية المخزون", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // Smart Proportion Warning: Weight/Quantity ratio
                    decimal avgGramPerPiece = item.PieceCount > 0 ? item.NetWeight / item.PieceCount : 0;
                    // The average uses the tray's full stock, not what remains after cart rows.
                    decimal expectedWeight = soldQty * avgGramPerPiece;
                    
                    // Warns when the entered weight is more than 70% away from the expected
                    // weight. For example, a 100 g, 20-piece tray averages 5 g; 2 pieces at 20 g
                    // is 100% off and asks for confirmation. Trays with no pieces or no weight
                    // skip the check.
                    if (expectedWeight > 0 && (Math.Abs(soldWeight - expectedWeight) / expectedWeight) > 0.70m)
                    {
                        var proportionMsgResult = MessageBox.Show($"تحذير: الوزن المدخل ({soldWeight} غرام) يختلف بشكل غير منطقي عن متوسط الوزن المتوقع ({expectedWeight:N2} غرام) للعدد المختار.\n\n" +
                                        $"هل أدخلت (العدد) و (الوزن) بشكل متعاكس أو خاطئ بالخطأ؟ المتابعة قد تسبب خللاً في جرد الصينية!\n\nهل تريد المتابعة رغم ذلك؟",
                                        "تحذير وزن غير منطقي", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                        
                        if (proportionMsgResult != MessageBoxResult.Yes)
                        {
                            return;
                        }
                    }
                }

                // Weight is the sold portion, so a bulk row is priced on the grams actually taken,
                // not the whole tray.
                var purchase = new CartItemViewModel
                {
                    ItemId = item.Id,
                    IsBulkItem = item.IsBulkItem,
                    PiecesSold = soldQty,
                    Barcode = item.Barcode,
                    ItemType = item.ItemType,
                    Karat = item.Karat,
                    Weight = soldWeight,
                    LaborCost = item.LaborCost,
                    StoneCost = item.StoneCost
                };
                // Priced from the live gold rate without configured labor.
                await purchase.UpdatePrice(_priceService, null, false, new(), applyConfiguredLabor: false);
                
                OutgoingPurchasesCart.Add(purchase);
                RecalculateSettlement();
                BarcodeInput = string.Empty;
            }
            else
            {
                // Covers both a barcode that is not found and an item already marked sold.
                MessageBox.Show("الصنف غير متوفر أو تم بيعه.");
            }
        }
        catch (Exception)
        {
            MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
        }
    }

    /// <summary>
    /// Removes an outgoing row passed from the view; any other parameter type is ignored.
    /// </summary>
    [RelayCommand]
    private void RemovePurchaseItem(object? parameter)
    {
        if (parameter is CartItemViewModel item)
        {
            OutgoingPurchasesCart.Remove(item);
            RecalculateSettlement();
        }
    }

    /// <summary>
    /// Reads the USD and EUR rates from system settings, keeping the fallback rate when a setting
    /// is zero or negative. Failures are only logged, which leaves the previous rates in place.
    /// </summary>
    private async Task LoadSettingsInternalAsync()
    {
        try
        {
            var settingsDto = await _mediator.Send(new ZalvoFen.Application.Features.Settings.GetSystemSettingsQuery());
            // Example: a stored rate of 0 becomes 1500; a stored 1480 is used as is.
            _usdExchangeRate = settingsDto.UsdToIqdRate > 0 ? settingsDto.UsdToIqdRate : 1500m;
            _eurExchangeRate = settingsDto.EurToIqdRate > 0 ? settingsDto.EurToIqdRate : 1600m;
            RecalculateSettlement();
        }
        catch (Exception ex)
        {
            ZalvoFen.Wpf.Helpers.ApplicationDataPaths.AppendLog("tradein_error.txt", $"LoadSettings Error: {ex.Message}\n");
        }
    }

    /// <summary>
    /// Loads the current page of receipts with the date filter, along with the filtered totals.
    /// Errors are shown to the user rather than rethrown.
    /// </summary>
    private async Task LoadInvoicesAsync()
    {
        try
        {
            // A null start or end date is passed through as is, so the query decides what an open
            // bound means.
            var query = new ZalvoFen.Application.Features.Sales.Queries.GetTradeInReceiptsQuery(CurrentPage, PageSize, FilterStartDate, FilterEndDate);
            var pagedResult = await _mediator.Send(query);

            // The collection is replaced rather than refilled, so the view rebinds to the new
            // page.
            TradeInInvoices = new ObservableCollection<TradeInReceiptDto>(pagedResult.Items);
            // Example: 23 receipts at 10 per page gives 3 pages. Zero receipts gives 0, which is
            // raised to 1 below so the pager never shows page 0.
            TotalPages = (int)Math.Ceiling(pagedResult.TotalCount / (double)PageSize);
            if (TotalPages == 0) TotalPages = 1;
            TotalInvoicesCount = pagedResult.TotalCount;
            TotalFilteredScrapWeight = pagedResult.TotalScrapWeight;
            TotalFilteredScrapValue = pagedResult.TotalScrapValue;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ZalvoFen.Wpf.Helpers.UserErrorMessages.From(ex, "TradeIn.LoadInvoices"));
        }
    }

    /// <summary>
    /// A new filter always starts from page 1, since the old page number may not exist in the
    /// filtered result.
    /// </summary>
    private async Task FilterInvoicesAsync()
    {
        CurrentPage = 1;
        await LoadInvoicesAsync();
    }

    /// <summary>
    /// Clears both dates and reloads page 1 unfiltered.
    /// </summary>
    private async Task ResetFilterAsync()
    {
        FilterStartDate = null;
        FilterEndDate = null;
        CurrentPage = 1;
        await LoadInvoicesAsync();
    }

    /// <summary>
    /// Prints a report of all receipts in the current date range, up to the report page size. Store
    /// details come from system settings.
    /// </summary>
    private async Task PrintAllInvoicesAsync()
    {
        try
        {
            // The trailing true flag is passed only on this report query; the on-screen list query
            // never sets it.
            var pagedResult = await _mediator.Send(new ZalvoFen.Application.Features.Sales.Queries.GetTradeInReceiptsQuery(1, AllInvoicesReportPageSize, FilterStartDate, FilterEndDate, true));
            if (pagedResult.Items == null || pagedResult.Items.Count == 0)
            {
                MessageBox.Show("لا توجد فواتير للطباعة في الفترة المحددة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Any store field missing from settings is printed as a default name or as blank text.
            var settingsDto = await _mediator.Send(new ZalvoFen.Application.Features.Settings.GetSystemSettingsQuery());

            _printService.PrintTradeInInvoicesReport(
                pagedResult.Items,
                FilterStartDate,
                FilterEndDate,
                pagedResult.TotalScrapWeight,
                pagedResult.TotalScrapValue,
                settingsDto?.StoreName ?? "متجر النموذج",
                settingsDto?.ContactPhone ?? "",
                settingsDto?.StoreAddress ?? "",
                settingsDto?.StoreLogoBase64 ?? "",
                pagedResult.TotalAmountPaid
            );
        }
        catch (Exception ex)
        {
            MessageBox.Show(ZalvoFen.Wpf.Helpers.UserErrorMessages.From(ex, "TradeIn.PrintAllInvoices"), "خطأ في الطباعة", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Does nothing on the last page, so no load is issued past the end.
    /// </summary>
    private async Task NextPageAsync()
    {
        if (CurrentPage < TotalPages)
        {
            CurrentPage++;
            await LoadInvoicesAsync();
        }
    }

    /// <summary>
    /// Does nothing on page 1.
    /// </summary>
    private async Task PreviousPageAsync()
    {
        if (CurrentPage > 1)
        {
            CurrentPage--;
            await LoadInvoicesAsync();
        }
    }

    /// <summary>
    /// Pulls a stored receipt into the two carts for editing. Incoming lines become scrap rows and
    /// outgoing lines become purchase rows carrying their stored totals. Saving then sends an
    /// update instead of a new trade-in.
    /// </summary>
    private async Task EditInvoiceAsync(Guid receiptId)
    {
        try
        {
            var dto = await _mediator.Send(new ZalvoFen.Application.Features.Sales.Queries.GetTradeInReceiptDetailsQuery(receiptId));
            if (dto == null) return;

            // From here until save or delete, live price refreshes are skipped and saving sends
            // the update command for this receipt.
            _editingReceiptId = dto.Id;
            CustomerName = dto.CustomerName ?? "";
            CustomerId = dto.CustomerId;

            IncomingScrapCart.Clear();
            OutgoingPurchasesCart.Clear();

            // The stored per-gram price is rebuilt as value divided by weight, e.g. 950,000 over
            // 10 g gives 95,000. Zero-weight lines get 0. Bulk target and piece count are not
            // restored.
            foreach (var incomingItem in dto.Items.Where(i => i.IsIncoming))
            {
                IncomingScrapCart.Add(new ScrapItemViewModel
                {
                    Karat = incomingItem.Karat,
                    Weight = incomingItem.Weight,
                    PricePerGram = incomingItem.Weight > 0 ? incomingItem.Value / incomingItem.Weight : 0,
                    PiecesCount = 1
                });
            }

            // A missing stock item id becomes Guid.Empty; each outgoing line is loaded as one
            // piece.
            foreach (var outgoingItem in dto.Items.Where(i => !i.IsIncoming))
            {
                var vm = new CartItemViewModel
                {
                    ItemId = outgoingItem.GoldItemId ?? Guid.Empty,
                    ItemType = outgoingItem.ItemDescription,
                    Weight = outgoingItem.Weight,
                    Karat = outgoingItem.Karat,
                    IsBulkItem = outgoingItem.IsBulkItem,
                    PiecesSold = 1
                };
                // Keeps the stored line value instead of repricing from the current rate.
                vm.SetTotalSilently(outgoingItem.Value);
                OutgoingPurchasesCart.Add(vm);
            }

            // Totals are recomputed from the loaded rows before the discount is cleared.
            RecalculateSettlement();
            // Setting the discount to 0 triggers another recalculation only when the value
            // actually changes.
            SettlementDiscount = 0;
            // Set after the recalculations so the paid amount matches the loaded balance.
            AmountPaid = Math.Abs(NetBalance);
            
            MessageBox.Show("تم سحب الفاتورة إلى الواجهة للتعديل. يرجى مراجعة البيانات ثم الضغط على (حفظ عملية تبديل الذهب) لحفظ التعديلات.", "تعديل", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ZalvoFen.Wpf.Helpers.UserErrorMessages.From(ex, "TradeIn.OpenInvoice"));
        }
    }

    /// <summary>
    /// Asks for confirmation, then deletes the receipt through the delete command. If that receipt
    /// is open in the editor, the editor is reset too.
    /// </summary>
    private async Task DeleteInvoiceAsync(TradeInReceiptDto dto)
    {
        if (dto == null) return;
        if (MessageBox.Show($"هل أنت متأكد من حذف فاتورة شراء الكسر رقم ({dto.ReceiptNumber})؟\n\nسيتم إلغاء أثرها المحاسبي ومخزون الكسر والنقدية بالكامل وفق الأصول.", 
            "تأكيد حذف الفاتورة", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        try
        {
            // Runs before any local state changes, so a failed delete leaves the editor and list
            // untouched.
            await _mediator.Send(new ZalvoFen.Application.Features.Sales.DeleteTradeInReceiptCommand(dto.Id));
            
            // If the deleted receipt was open in the editor, clear editor
            if (_editingReceiptId == dto.Id)
            {
                // Without this reset a later save would try to update a receipt that no longer
                // exists.
                _editingReceiptId = null;
                CustomerName = "زبون نقدي";
                CustomerId = null;
                IncomingScrapCart.Clear();
                OutgoingPurchasesCart.Clear();
                AmountPaid = 0;
                RecalculateSettlement();
            }

            // Reloads the current page, which may now be empty if its last receipt was deleted.
            await LoadInvoicesAsync();
            MessageBox.Show($"تم حذف فاتورة شراء الكسر رقم ({dto.ReceiptNumber}) بنجاح وعكس قيودها.", "تم الحذف", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Shows the raw exception message, unlike the other handlers here, which go through
            // UserErrorMessages.
            MessageBox.Show(ex.Message, "تعذر حذف الفاتورة", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Recomputes totals, the net balance, its label and colour, and the converted display figures.
    /// It also resets AmountPaid to the full balance, so a partial payment must be entered after
    /// the last cart, discount or currency change. Example: scrap 500,000, purchases 800,000,
    /// discount 50,000 gives 500,000 − 750,000 = −250,000, so the customer owes 250,000.
    /// </summary>
    private void RecalculateSettlement()
    {
        // Rounded to 2 places with midpoint away from zero; the same rounding is used for the net
        // and converted figures.
        TotalScrapValue = Math.Round(IncomingScrapCart.Sum(x => x.TotalValue), 2, MidpointRounding.AwayFromZero);
        TotalPurchasesValue = Math.Round(OutgoingPurchasesCart.Sum(x => x.Total), 2, MidpointRounding.AwayFromZero);
        
        // Final Net Balance = (TotalScrapValue) - (TotalPurchasesValue - Discount)
        // Positive => Store owes Customer
        // Negative => Customer owes Store
        NetBalance = Math.Round(TotalScrapValue - (TotalPurchasesValue - SettlementDiscount), 2, MidpointRounding.AwayFromZero);
        // Overwrites any amount typed by the user; the change hook then refreshes RemainingDebt.
        AmountPaid = Math.Abs(NetBalance);

        // The sign selects the label and colour: positive means the store pays the customer,
        // negative means the customer pays, and zero is an even swap.
        if (NetBalance > 0)
        {
            NetBalanceText = "المطلوب دفعه للعميل";
            NetBalanceColor = "#D4AF37"; // GoldMain
        }
        else if (NetBalance < 0)
        {
            NetBalanceText = "المبلغ المطلوب من العميل";
            NetBalanceColor = "#DC143C"; // Crimson
        }
        else
        {
            NetBalanceText = "التبديل متعادل (0)";
            NetBalanceColor = "#FFFFFF";
        }
        
        // CURRENCY CONVERSION
        if (SettlementCurrency == "USD" && _usdExchangeRate > 0)
        {
            // Example: −300,000 IQD at a USD rate of 1500 displays as −200.00. The stored IQD
            // figures are left unchanged.
            DisplayNetBalance = Math.Round(NetBalance / _usdExchangeRate, 2, MidpointRounding.AwayFromZero);
            DisplayTotalScrapValue = Math.Round(TotalScrapValue / _usdExchangeRate, 2, MidpointRounding.AwayFromZero);
            DisplayTotalPurchasesValue = Math.Round(TotalPurchasesValue / _usdExchangeRate, 2, MidpointRounding.AwayFromZero);
            DisplayCurrencyName = "دولار امريكي";
        }
        else if (SettlementCurrency == "EUR" && _eurExchangeRate > 0)
        {
            DisplayNetBalance = Math.Round(NetBalance / _eurExchangeRate, 2, MidpointRounding.AwayFromZero);
            DisplayTotalScrapValue = Math.Round(TotalScrapValue / _eurExchangeRate, 2, MidpointRounding.AwayFromZero);
            DisplayTotalPurchasesValue = Math.Round(TotalPurchasesValue / _eurExchangeRate, 2, MidpointRounding.AwayFromZero);
            DisplayCurrencyName = "يورو";
        }
        else
        {
            // IQD, or a foreign currency whose rate is not positive, shows the IQD figures
            // unconverted.
            DisplayNetBalance = NetBalance;
            DisplayTotalScrapValue = TotalScrapValue;
            DisplayTotalPurchasesValue = TotalPurchasesValue;
            DisplayCurrencyName = "د.ع";
        }

        // Raised after AmountPaid and NetBalance have both settled, so debt indicators read the
        // final values.
        OnPropertyChanged(nameof(RemainingDebt));
        OnPropertyChanged(nameof(HasRemainingDebt));
    }

    /// <summary>
    /// Validates the settlement, resolves the customer, confirms with the user, then saves. It
    /// creates a new trade-in or updates the receipt being edited, sends a Telegram notice,
    /// optionally prints, and resets the editor for the next customer.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    private async Task ExecuteSettlementAsync()
    {
        // validate
        ValidateAllProperties();
        // Validation covers the annotated properties, SettlementDiscount and AmountPaid, whose
        // ranges forbid negatives.
        if (HasErrors)
        {
            MessageBox.Show("يرجى التأكد من جميع المدخلات وإصلاح الأخطاء المحددة.", "بيانات غير صالحة", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Validation: Discount can't be larger than total outgoing purchases
        if (SettlementDiscount > TotalPurchasesValue)
        {
            // Blocks a discount above the outgoing total, so the discount can never turn the
            // purchases into a credit on its own.
            MessageBox.Show("لا يمكن أن يكون الخصم أكبر من إجمالي قيمة المشتريات.", "تنبيه محاسبي", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Validation: Empty carts
        if ((IncomingScrapCart.Count == 0 && OutgoingPurchasesCart.Count == 0) || _registerSession.BlockIfClosed())
        {
            // Returns silently when both carts are empty, or when the register session check
            // reports the register as closed.
            return;
        }

        // Customer Validation
        var customer = await _unitOfWork.Repository<ZalvoFen.Domain.Entities.CustomerLedger>().Query()
            .FirstOrDefaultAsync(l => l.CustomerName == CustomerName);

        // Paying by any method other than cash, or paying less than the full balance, needs an
        // existing customer ledger entry. The entry is matched exactly by the displayed customer
        // name.
        if (PaymentMethod != "نقدي" || AmountPaid < Math.Abs(NetBalance))
        {
            if (customer == null)
            {
                MessageBox.Show("يجب تسجيل اسم العميل (في حال البيع الآجل أو الذمم) بشكل صحيح لاختياره من القائمة.", "تنبيه: حساب العميل غير موجود", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        // A matched ledger entry replaces any customer id picked earlier.
        if (customer != null)
        {
            CustomerId = customer.Id;
        }

        // Confirmation
        var confirm = MessageBox.Show($"هل أنت متأكد من حفظ عملية تبديل الذهب؟", "تأكيد التبديل", MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Nothing is sent unless the user confirms.
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            // Map to Application Commands
            var scrapItems = IncomingScrapCart.Select(x => 
                new ZalvoFen.Application.Features.Sales.IncomingScrapItem(
                    x.Karat, 
                    ZalvoFen.Domain.Common.GoldHelper.GetPurity(x.Karat), 
                    x.Weight, 
                    x.PricePerGram, 
                    x.IsAddToBulk && x.SelectedBulkItem != null ? x.SelectedBulkItem.Id : null,
                    x.PiecesCount)).ToList();

            // Outgoing rows carry their current Total, which for edited receipts is the stored
            // value set silently on load.
            var newItems = OutgoingPurchasesCart.Select(x => 
                new ZalvoFen.Application.Features.Sales.OutgoingNewItem(
                    x.ItemId, 
                    x.Total,
                    x.IsBulkItem,
                    x.PiecesSold,
                    x.Weight,
                    x.LaborAndStones
                )).ToList();

            // CURRENCY FOR CUSTOMER LEDGER
            var settings = await _mediator.Send(new ZalvoFen.Application.Features.Settings.GetSystemSettingsQuery());
            // Settings are read again here, so the ledger note uses the stored rate, with the same
            // fallback rule as LoadSettingsInternalAsync.
            var usdRate = settings.UsdToIqdRate > 0 ? settings.UsdToIqdRate : 1500m;
            
            // For foreign-currency settlements the converted balance is appended to the name sent
            // with the command. Example: −300,000 at 1500 appends USD: −200.00.
            var finalCustomerName = CustomerName;
            if (SettlementCurrency == "USD" && NetBalance != 0)
            {
                var netUsd = NetBalance / usdRate;
                finalCustomerName = $"{CustomerName} (USD: {netUsd:N2})";
            }
            else if (SettlementCurrency == "EUR" && NetBalance != 0)
            {
                var eurRate = settings.EurToIqdRate > 0 ? settings.EurToIqdRate : 1600m;
                var netEur = NetBalance / eurRate;
                finalCustomerName = $"{CustomerName} (EUR: {netEur:N2})";
            }

            // Uses the current user's name unless it is blank or the generic manager name. It then
            // tries the session username under the same rule, and falls back to "admin".
            var cashierUsername = (!string.IsNullOrWhiteSpace(_currentUserService?.UserName) && _currentUserService.UserName != "المدير") 
                ? _currentUserService.UserName 
                : (!string.IsNullOrWhiteSpace(_userSession?.Username) && _userSession.Username != "المدير" ? _userSession.Username : "admin");

            string receiptId;
            // The editing id decides between updating the pulled receipt and creating a new one.
            // The amount sent is −NetBalance, so a positive value means the customer owes the
            // store.
            if (_editingReceiptId.HasValue)
            {
                var updateCmd = new ZalvoFen.Application.Features.Sales.UpdateTradeInCommand
                {
                    OldReceiptId = _editingReceiptId.Value,
                    ScrapItems = scrapItems,
                    NewItems = newItems,
                    NetSettlementAmount = -NetBalance,
                    CustomerId = CustomerId,
                    CustomerName = finalCustomerName,
                    CustomerPhone = CustomerPhone,
                    PaymentMethod = PaymentMethod,
                    AmountPaid = AmountPaid,
                    CashierUsername = cashierUsername
                };
                receiptId = await _mediator.Send(updateCmd);
            }
            else
            {
                // Only the new trade-in command receives the display currency name and the
                // converted balance.
                var command = new ZalvoFen.Application.Features.Sales.ProcessTradeInCommand(
                    scrapItems,
                    newItems,
                    -NetBalance,
                    finalCustomerName,
                    CustomerPhone,
                    PaymentMethod,
                    AmountPaid,
                    DisplayCurrencyName,
                    DisplayNetBalance,
                    CustomerId,
                    cashierUsername
                );
                receiptId = await _mediator.Send(command);
            }

            // Send Telegram alert
            var tradeInTelegramMessage = $"🔄 <b>عملية تبديل ذهب جديدة</b>\nالزبون: <b>{System.Net.WebUtility.HtmlEncode(finalCustomerName)}</b>\nإجمالي شراء الكسر: <code>{DisplayTotalScrapValue:N0} {DisplayCurrencyName}</code>\nإجمالي المبيعات الجديدة: <code>{DisplayTotalPurchasesValue:N0} {DisplayCurrencyName}</code>\nالرصيد الصافي: <code>{DisplayNetBalance:N0} {DisplayCurrencyName}</code>\nالمبلغ المدفوع: <code>{AmountPaid:N0} {DisplayCurrencyName}</code>";
            // A failed Telegram send is swallowed, so a settlement that was already saved is never
            // reported as failed because of the notice.
            try { await _telegramBotService.SendMessageAsync(tradeInTelegramMessage); } catch (Exception) { }

            var successMessage = $"تم حفظ عملية تبديل الذهب بنجاح.\nرقم السند: {receiptId}\n\nهل تريد طباعة سند الاستبدال؟";
            
            var result = System.Windows.MessageBox.Show(successMessage, "نجاح العملية", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
            // Printing happens before the carts are cleared, since the receipt is built from the
            // current rows and display totals.
            if (result == System.Windows.MessageBoxResult.Yes)
            {
                // Calculate foreign currency discount equivalent
                var foreignDiscount = SettlementDiscount;
                // In IQD the discount and rate pass through unchanged. Otherwise the discount is
                // converted with Math.Round's default midpoint rounding, and the rate used is
                // passed along.
                var exchangeRate = 1m;
                if (SettlementCurrency == "USD")
                {
                    foreignDiscount = Math.Round(SettlementDiscount / _usdExchangeRate, 2);
                    exchangeRate = _usdExchangeRate;
                }
                else if (SettlementCurrency == "EUR")
                {
                    foreignDiscount = Math.Round(SettlementDiscount / _eurExchangeRate, 2);
                    exchangeRate = _eurExchangeRate;
                }

                // The printed customer name is the plain name, without the currency note added for
                // the ledger.
                _printService.PrintTradeInReceipt(
                    receiptId.ToString(),
                    CustomerName,
                    CustomerPhone,
                    IncomingScrapCart.ToList(),
                    OutgoingPurchasesCart.ToList(),
                    DisplayTotalScrapValue,
                    DisplayTotalPurchasesValue,
                    foreignDiscount,
                    DisplayNetBalance,
                    settings.StoreName,
                    settings.StoreAddress,
                    settings.ContactPhone,
                    settings.TaxNumber,
                    settings.InvoiceNote,
                    DisplayCurrencyName,
                    exchangeRate,
                    settings.StoreLogoBase64
                );
            }

            // Clean up
            IncomingScrapCart.Clear();
            // Both carts are cleared before the discount and paid amount are reset.
            OutgoingPurchasesCart.Clear();
            // Resetting the discount triggers a recalculation on the now empty carts if the value
            // changes.
            SettlementDiscount = 0;
            AmountPaid = 0;
            _editingReceiptId = null;
            // The list reload is not awaited, so the editor resets immediately while the list
            // refreshes in the background.
            _ = LoadInvoicesAsync();

            CustomerName = "زبون نقدي";
            CustomerPhone = string.Empty;
            CustomerId = null;
            // Back to IQD for the next settlement; the final recalculation below runs regardless
            // of whether this changed anything.
            SettlementCurrency = "IQD";
            // Ensures all totals, display figures and labels read zero for the next customer.
            RecalculateSettlement();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ZalvoFen.Wpf.Helpers.UserErrorMessages.From(ex, "TradeIn.Execute"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Unregisters the price message, starts the scale disconnect without awaiting it, and marks
    /// the instance disposed. Repeat calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            // Only PriceUpdateMessage is unregistered here; the registration for
            // CartUpdatedMessage is left as it is.
            WeakReferenceMessenger.Default.Unregister<PriceUpdateMessage>(this);
            _scaleService?.DisconnectAsync();
            _disposed = true;
        }
    }
}
