/*
 * Drives a WPF screen for recording gold purchases from suppliers. Items typed into the entry
 * fields move into the Items basket through AddItem. RecalculateTotals and ApplyRequiredAmounts
 * then derive pure-gold weight and the IQD and USD money due after offsetting the supplier's
 * balance, and they auto-fill the paid amounts until the user overrides them. Gold-account deals
 * carry no gold value and track pure gold due, while cash deals price items with a per-gram rate
 * that is fetched asynchronously. Saved invoices can be reloaded for editing, printed or deleted,
 * and saving sends a create or update command, notifies, optionally prints, then resets and
 * reloads.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoFen.Application.Features.Purchases;
using ZalvoFen.Application.Features.Suppliers;
using ZalvoFen.Application.Features.Settings;
using ZalvoFen.Application.Common.Interfaces;
using MediatR;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using System.ComponentModel;
using System.Windows.Data;
using ZalvoFen.Wpf.Services;
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Wpf.ViewModels;

public partial class PurchaseEntryViewModel : ObservableValidator
{
    /// <summary>
    /// Every query and command goes through the mediator: settings, suppliers, invoice lists, a
    /// single invoice by id or number, and create, update and delete.
    /// </summary>
    private readonly IMediator _mediator;
    private readonly IRegisterSessionService _registerSession;
    /// <summary>
    /// Used with two overloads: the full invoice DTO when it can be fetched, and a flat argument
    /// list built from the screen's current state as the fallback after saving.
    /// </summary>
    private readonly ISupplierPrintService _printService;
    /// <summary>
    /// Only reached through TrySendTelegramAsync, so a failed notification never reaches the save
    /// flow.
    /// </summary>
    private readonly ITelegramBotService _telegramBotService;
    /// <summary>
    /// Its IsAdmin flag is the CanExecute condition for the edit, print, delete and save commands.
    /// </summary>
    private readonly ICurrentUserService _currentUserService;
    /// <summary>
    /// Returns a price per gram for a karat. RefreshPricePerGramAsync treats it as an IQD figure
    /// and divides it by _usdToIqdRate when the invoice is in USD.
    /// </summary>
    private readonly IGoldPriceService _goldPriceService;
    
    /// <summary>
    /// Replaced as a whole by InitializeAsync, which also runs after every save, so supplier
    /// balances shown here are refreshed after each invoice.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<SupplierDto> _suppliers = new();

    /// <summary>
    /// The selected supplier's balances feed SupplierOwesUs*, SupplierBalanceText and OffsetPure,
    /// which in turn set the required payments.
    /// </summary>
    [ObservableProperty]
    private SupplierDto? _selectedSupplier;

    /// <summary>
    /// A different supplier changes how much of the invoice is covered by existing credit, so the
    /// required amounts and every dependent total are recomputed at once.
    /// </summary>
    partial void OnSelectedSupplierChanged(SupplierDto? value)
    {
        ApplyRequiredAmounts();
    }

    /// <summary>
    /// Loaded from an invoice being edited and reset to zero for new ones. At save time it is sent
    /// as the price per gram only when the basket's total weight is zero.
    /// </summary>
    [ObservableProperty]
    private decimal _goldRate;

    /// <summary>
    /// Either "IQD" or "USD". The gold value of a cash deal is due in this currency, while labour
    /// and expenses keep their own currencies.
    /// </summary>
    [ObservableProperty]
    private string _invoiceCurrency = "IQD";

    /// <summary>
    /// Switching currency moves GoldValueDue between InvoiceDueIQD and InvoiceDueUSD and changes
    /// how the fetched price is converted, so both the amounts and the price are refreshed.
    /// </summary>
    partial void OnInvoiceCurrencyChanged(string value)
    {
        ApplyRequiredAmounts();
        // The returned Task is not awaited, so the price arrives later. The version counter inside
        // the method discards it if a newer request has started in the meantime.
        RefreshPricePerGramAsync();
    }

    /// <summary>
    /// Cash paid in dinars. The [Required] and [Range] attributes are checked by
    /// ValidateAllProperties in AddItem and SavePurchaseAsync. It is auto-filled by
    /// ApplyRequiredAmounts while it still equals the last auto-filled value.
    /// </summary>
    [ObservableProperty]
    [Required]
    [Range(0, double.MaxValue)]
    [NotifyPropertyChangedFor(nameof(RemainingAmountIQD))]
    [NotifyPropertyChangedFor(nameof(SupplierRemainingDebtIQD))]
    [NotifyPropertyChangedFor(nameof(TotalCashOutflowIQD))]
    [NotifyPropertyChangedFor(nameof(IsCashPaymentVisible))]
    [NotifyPropertyChangedFor(nameof(CashColumnWidth))]
    private decimal _paidAmountIQD;

    /// <summary>
    /// Cash paid in dollars; it follows the same auto-fill and validation rules as PaidAmountIQD.
    /// </summary>
    [ObservableProperty]
    [Required]
    [Range(0, double.MaxValue)]
    [NotifyPropertyChangedFor(nameof(RemainingAmountUSD))]
    [NotifyPropertyChangedFor(nameof(SupplierRemainingDebtUSD))]
    [NotifyPropertyChangedFor(nameof(TotalCashOutflowUSD))]
    [NotifyPropertyChangedFor(nameof(IsCashPaymentVisible))]
    [NotifyPropertyChangedFor(nameof(CashColumnWidth))]
    private decimal _paidAmountUSD;

    /// <summary>
    /// Weight of gold handed to the supplier in kind, measured at PaidGoldKarat. In gold-account
    /// deals it reduces DuePureGold24K; in cash deals it adds to OffsetPure.
    /// </summary>
    [ObservableProperty]
    [Required]
    [Range(0, double.MaxValue)]
    [NotifyPropertyChangedFor(nameof(PaidPureGoldWeight))]
    [NotifyPropertyChangedFor(nameof(DuePureGold24K))]
    [NotifyPropertyChangedFor(nameof(DueGold21KEquivalent))]
    [NotifyPropertyChangedFor(nameof(IsGoldPaymentVisible))]
    [NotifyPropertyChangedFor(nameof(GoldColumnWidth))]
    private decimal _paidAmountGold;

    /// <summary>
    /// Paid gold changes PaidPureGoldWeight, which feeds OffsetPure and therefore GoldValueDue in
    /// cash deals, so the money side is recomputed too.
    /// </summary>
    partial void OnPaidAmountGoldChanged(decimal value)
    {
        ApplyRequiredAmounts();
    }

    [ObservableProperty]
    private string _notes = string.Empty;
    
    // Item Entry Properties
    [ObservableProperty]
    private string _itemType = "سبيكة (Ingot)";

    /// <summary>
    /// Karat of the item being entered. It sets the purity used by PureWeight and the karat sent to
    /// the price service.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PureWeight))]
    private int _karat = 21; // Default

    /// <summary>
    /// Each karat change starts a new price fetch. Any fetch still running for the previous karat
    /// is discarded by the version check.
    /// </summary>
    partial void OnKaratChanged(int value)
    {
        RefreshPricePerGramAsync();
    }

    /// <summary>
    /// Gross weight of the entry row. It drives PureWeight, per-gram labour and the computed
    /// Amount.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveLabor))]
    [NotifyPropertyChangedFor(nameof(PureWeight))]
    private decimal _weight;

    /// <summary>
    /// Amount is always derived as price times weight, so editing the weight reprices the row. In
    /// gold-account deals PricePerGram is zero, so Amount becomes zero.
    /// </summary>
    partial void OnWeightChanged(decimal value)
    {
        RecalculateAmount();
    }

    /// <summary>
    /// Gold value of the entry row. AddItem stores it only for cash deals and stores zero for
    /// gold-account deals.
    /// </summary>
    [ObservableProperty]
    private decimal _amount;
    
    /// <summary>
    /// Currency of the row's labour. TotalLaborIQD and TotalLaborUSD split items by it, and an
    /// empty value counts as IQD.
    /// </summary>
    [ObservableProperty]
    private string _laborCurrency = "IQD";

    /* ─────────────────────────────────────────────────────────────
     * نوع الأجرة على مستوى الصنف.
     *
     * الحقل الجديد هو المصدر الوحيد للحقيقة. الخاصيتان المنطقيتان
     * (IsPerPieceLabor / IsFixedLabor) أصبحتا مشتقتين منه ليبقى رمز
     * الـXAML القديم صالحاً بلا تغيير.
     * ───────────────────────────────────────────────────────────── */
    public const string LaborTypeFixed = "أجرة ثابتة";
    /// <summary>
    /// With the per-piece type, EffectiveLabor is PieceCount × PieceLaborCost, and AddItem keeps
    /// PieceLaborCost on the item.
    /// </summary>
    public const string LaborTypePerPiece = "أجرة بالقطعة";
    /// <summary>
    /// With the per-gram type, the rate is multiplied by Weight when the item is added. The item is
    /// stored as a non-per-piece total, so EditItem later restores it as a fixed labour cost.
    /// </summary>
    public const string LaborTypePerGram = "أجرة الغرام";
    /* "إجمالية موزعة" ليست قيمة يُحفظ بها صنف: هي فعل يوزع إجمالياً
       على الأصناف. من يقصدها يستخدم ApplyUniformLaborCommand مباشرة
       بدل تعيين LaborType. */
    public const string LaborTypeDistributed = "أجرة إجمالية موزعة";

    /// <summary>
    /// Backing field for LaborType, starting at the fixed type. ResetToNewMode puts it back there,
    /// while ResetItemEntry leaves it as it is.
    /// </summary>
    private string _laborType = LaborTypeFixed;
    /// <summary>
    /// Hand-written so one change can raise every derived flag and EffectiveLabor. A null or empty
    /// value is ignored, so a binding that clears its selection leaves the current type in place.
    /// </summary>
    public string LaborType
    {
        get => _laborType;
        set
        {
            if (string.IsNullOrEmpty(value) || _laborType == value) return;
            _laborType = value;
            OnPropertyChanged(nameof(LaborType));
            OnPropertyChanged(nameof(IsPerPieceLabor));
            OnPropertyChanged(nameof(IsPerGramLabor));
            OnPropertyChanged(nameof(IsFixedLabor));
            OnPropertyChanged(nameof(EffectiveLabor));
        }
    }

    /// <summary>
    /// True only for the fixed type. Any unrecognised type is also priced like fixed by
    /// EffectiveLabor's default branch, but this flag is false for it.
    /// </summary>
    public bool IsFixedLabor => LaborType == LaborTypeFixed;

    /// <summary>
    /// Setting true selects per-piece and setting false selects fixed. Unchecking a per-gram row
    /// through this flag therefore turns it into fixed labour, not back into per-gram.
    /// </summary>
    public bool IsPerPieceLabor
    {
        get => LaborType == LaborTypePerPiece;
        set => LaborType = value ? LaborTypePerPiece : LaborTypeFixed;
    }

    /// <summary>
    /// Defaults to 1. AddItem stores a non-positive count as 1, and the uniform-labour distribution
    /// treats non-positive counts as 1 piece.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveLabor))]
    private int _pieceCount = 1;

    /// <summary>
    /// Cost of one piece, used only when LaborType is per-piece.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveLabor))]
    private decimal _pieceLaborCost;

    /// <summary>
    /// Total labour for the fixed type. EffectiveLabor also falls back to it for any type other
    /// than per-piece or per-gram.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveLabor))]
    private decimal _laborCost;

    /// <summary>
    /// أجرة الغرام الواحد؛ تُضرب في الوزن عند نوع "أجرة الغرام".
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveLabor))]
    private decimal _gramLaborCost;

    /// <summary>
    /// Read-only. Per-gram is selected only through LaborType, unlike per-piece, which also has a
    /// settable flag.
    /// </summary>
    public bool IsPerGramLabor => LaborType == LaborTypePerGram;

    /// <summary>
    /// Example: per-piece with 3 pieces at 5,000 gives 15,000. Per-gram with 4.25 g at 2.5 gives
    /// 10.625, rounded to three decimals. Any other type returns LaborCost unchanged.
    /// </summary>
    public decimal EffectiveLabor => LaborType switch
    {
        LaborTypePerPiece => PieceCount * PieceLaborCost,
        LaborTypePerGram => Math.Round(Weight * GramLaborCost, 3),
        _ => LaborCost
    };

    /// <summary>
    /// Pure (24K-equivalent) weight of the entry row. It is zero when weight or karat is
    /// non-positive, and a karat unknown to TryGetPurity falls back to a purity of 875m.
    /// </summary>
    public decimal PureWeight => Weight <= 0m || Karat <= 0
        ? 0m
        : GoldHelper.To24kEquivalent(Weight, GoldHelper.TryGetPurity(Karat, out var purity) ? purity : 875m);

    /// <summary>
    /// Price of one gram in the invoice currency. It is zero in gold-account deals and is set by
    /// the price refresh or restored by EditItem.
    /// </summary>
    [ObservableProperty]
    private decimal _pricePerGram;

    /// <summary>
    /// The row's Amount always follows price × weight, so a new price reprices the row immediately.
    /// </summary>
    partial void OnPricePerGramChanged(decimal value)
    {
        RecalculateAmount();
    }

    /// <summary>
    /// Internal codes stored on the invoice. The two Text constants below are what the selector
    /// shows, and SelectedDealType translates between the two forms.
    /// </summary>
    public const string DealTypeGoldAccount = "GoldAccount";
    public const string DealTypeCash = "Cash";
    public const string DealTypeGoldAccountText = "شراء على حساب الذهب";
    public const string DealTypeCashText = "شراء نقدي";

    /// <summary>
    /// Display texts for the deal selector, bound through SelectedDealType rather than DealType.
    /// </summary>
    public List<string> DealTypes { get; } = new() { DealTypeGoldAccountText, DealTypeCashText };

    /// <summary>
    /// Per-item labour choices. The distributed type is left out because it is applied through
    /// ApplyUniformLaborCommand, not stored on a row.
    /// </summary>
    public List<string> LaborTypes { get; } = new() { LaborTypeFixed, LaborTypePerPiece, LaborTypePerGram };

    /// <summary>
    /// Fixed catalogue of item type labels; ItemType starts at the first entry.
    /// </summary>
    public List<string> ItemTypes { get; } =
        new() { "سبيكة (Ingot)", "خاتم (Ring)", "قلادة (Necklace)", "سوار (Bracelet)", "طقم" };

    /// <summary>
    /// Karats offered in the selector. AddItem still rejects any karat for which
    /// GoldHelper.TryGetPurity fails.
    /// </summary>
    public List<int> Karats { get; } = new() { 24, 22, 21, 18 };

    /// <summary>
    /// Currencies offered for labour; TotalLabor* splits on exactly these two strings.
    /// </summary>
    public List<string> LaborCurrencies { get; } = new() { "IQD", "USD" };

    /// <summary>
    /// Karat of the gold paid in kind. It is converted to pure weight for PaidPureGoldWeight and
    /// resets to 21 for a new invoice.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PaidPureGoldWeight))]
    [NotifyPropertyChangedFor(nameof(DuePureGold24K))]
    [NotifyPropertyChangedFor(nameof(DueGold21KEquivalent))]
    private int _paidGoldKarat = 21; // To track what karat was brought as payment

    /// <summary>
    /// A different karat changes the pure weight of the gold paid, which can change OffsetPure and
    /// the money due.
    /// </summary>
    partial void OnPaidGoldKaratChanged(int value)
    {
        ApplyRequiredAmounts();
    }

    /// <summary>
    /// Filtered view over RecentPurchases. It is replaced by LoadRecentPurchasesAsync and stays
    /// null until the first load finishes.
    /// </summary>
    public ICollectionView RecentPurchasesView
    {
        get => _recentPurchasesView;
        set => SetProperty(ref _recentPurchasesView, value);
    }
    /// <summary>
    /// Starts null despite the annotation, which is why the filter hook calls Refresh through a
    /// null-conditional.
    /// </summary>
    private ICollectionView _recentPurchasesView = null!;

    /// <summary>
    /// Loaded once from system settings in InitializeAsync. While it is zero, a USD invoice gets a
    /// price per gram of zero.
    /// </summary>
    private decimal _usdToIqdRate;
    // Serialises the asynchronous price refresh so a slow response for an older
    // karat can never overwrite the price of the karat chosen afterwards.
    private int _priceRequestVersion;

    /// <summary>
    /// Backing field for DealType. New invoices start as gold-account deals.
    /// </summary>
    private string _dealType = DealTypeGoldAccount;
    /// <summary>
    /// Switching the deal type rewrites dependent state before notifying. Gold-account deals zero
    /// every item's gold value, cash deals trigger a price fetch, and payment options that already
    /// hold amounts are revealed so no amount is hidden.
    /// </summary>
    public string DealType
    {
        get => _dealType;
        set
        {
            // Setting the same deal type does nothing, so nothing is zeroed or refetched.
            // EditPurchaseAsync relies on this and sets the payment flags itself afterwards.
            if (_dealType == value) return;
            _dealType = value;

            // Cash already entered stays visible after switching to a gold-account deal, because
            // the flag is set without asking for confirmation.
            if (_dealType == DealTypeGoldAccount)
            {
                if (PaidAmountIQD > 0m || PaidAmountUSD > 0m)
                {
                    _enableCashPaymentInGoldDeal = true;
                    OnPropertyChanged(nameof(EnableCashPaymentInGoldDeal));
                }

                // شراء على حساب الذهب: لا قيمة نقدية للذهب في الأصناف.
                PricePerGram = 0m;
                // The entry row's value is cleared along with the basket's values, because a
                // gold-account deal records no money for the gold itself.
                Amount = 0m;
                // Only items that still carry a value are replaced, and each keeps its selection
                // state.
                for (int i = 0; i < Items.Count; i++)
                {
                    var item = Items[i];
                    if (item.Amount != 0m)
                    {
                        // Items are rebuilt rather than edited in place. Assigning Items[i] raises
                        // a Replace change, so bound rows redraw with the zero amount.
                        Items[i] = new PurchaseItemInput(
                            item.ItemType, item.Karat, item.Purity, item.Weight, 0m,
                            item.LaborCost, item.LaborCurrency, item.IsPerPieceLabor, item.PieceCount, item.PieceLaborCost)
                        { IsSelected = item.IsSelected };
                    }
                }
            }
            else if (_dealType == DealTypeCash && PaidAmountGold > 0m)
            {
                // Switching to cash with gold already paid keeps the gold field visible instead of
                // hiding a recorded payment.
                _enableGoldPaymentInCashDeal = true;
                OnPropertyChanged(nameof(EnableGoldPaymentInCashDeal));
            }

            // A cash deal prices its items, so switching to it fetches the price per gram.
            if (_dealType == DealTypeCash)
                RefreshPricePerGramAsync();

            // Notifications are raised only after the amounts and flags above have changed, so
            // bindings read the final state.
            OnPropertyChanged(nameof(DealType));
            OnPropertyChanged(nameof(SelectedDealType));
            OnPropertyChanged(nameof(IsGoldAccountDeal));
            OnPropertyChanged(nameof(IsCashDeal));
            OnPropertyChanged(nameof(ShowGoldDealCashOption));
            OnPropertyChanged(nameof(IsCashPaymentVisible));
            OnPropertyChanged(nameof(IsGoldPaymentVisible));
            OnPropertyChanged(nameof(CashColumnWidth));
            OnPropertyChanged(nameof(GoldColumnWidth));
            // Recomputes TotalAmount from the updated items, which is zero for gold-account deals,
            // and then the required payments.
            RecalculateTotals();
        }
    }

    /// <summary>
    /// Any text other than the cash text maps to the gold-account deal, so an unexpected value
    /// selects gold-account.
    /// </summary>
    public string SelectedDealType
    {
        get => _dealType == DealTypeCash ? DealTypeCashText : DealTypeGoldAccountText;
        set => DealType = value == DealTypeCashText ? DealTypeCash : DealTypeGoldAccount;
    }

    /// <summary>
    /// Most money properties branch on this flag, because gold-account deals carry no gold value.
    /// </summary>
    public bool IsGoldAccountDeal => DealType == DealTypeGoldAccount;

    /// <summary>
    /// Cash deals price items, and only they use OffsetPure and GoldValueDue.
    /// </summary>
    public bool IsCashDeal => DealType == DealTypeCash;

    /// <summary>
    /// Constant false, so the option bound to it never shows.
    /// </summary>
    public bool ShowGoldDealCashOption => false;

    /// <summary>
    /// Created lazily on first access to LaborPayment, and created only once.
    /// </summary>
    private ZalvoFen.Wpf.Helpers.LaborPaymentSelection? _laborPayment;
    /// <summary>
    /// The lazy getter subscribes once to the selection's paid-IQD and paid-USD changes.
    /// RecalculateTotals pushes the labour totals into it and ResetToNewMode resets it.
    /// </summary>
    public ZalvoFen.Wpf.Helpers.LaborPaymentSelection LaborPayment
    {
        get
        {
            if (_laborPayment == null)
            {
                _laborPayment = new ZalvoFen.Wpf.Helpers.LaborPaymentSelection();
                _laborPayment.PropertyChanged += (_, e) =>
                {
                    // Only changes to the two paid amounts affect this view model's cash and debt
                    // figures; other properties of the selection are ignored.
                    if (e.PropertyName != "PaidIQD" && e.PropertyName != "PaidUSD") return;
                    OnPropertyChanged(nameof(TotalCashOutflowIQD));
                    OnPropertyChanged(nameof(TotalCashOutflowUSD));
                    OnPropertyChanged(nameof(SupplierRemainingDebtIQD));
                    OnPropertyChanged(nameof(SupplierRemainingDebtUSD));
                    OnPropertyChanged(nameof(RemainingAmountIQD));
                    OnPropertyChanged(nameof(RemainingAmountUSD));
                };
            }
            return _laborPayment;
        }
    }

    /// <summary>
    /// The basket of items for the invoice. It is mutated in place by AddItem, RemoveItem,
    /// EditItem, the deal switch and uniform labour, and RecalculateTotals must run after each
    /// change.
    /// </summary>
    [ObservableProperty] private ObservableCollection<PurchaseItemInput> _items = new();
    
    /// <summary>
    /// Replaced wholesale by LoadRecentPurchasesAsync rather than updated item by item.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<PurchaseInvoiceDto> _recentPurchases = new();

    /// <summary>
    /// Free-text search applied by FilterRecentPurchases.
    /// </summary>
    [ObservableProperty]
    private string _recentPurchasesFilterText = string.Empty;

    // For sorting/search
    partial void OnRecentPurchasesFilterTextChanged(string value)
    {
        // The filter predicate reads this text, so the view only needs to re-run it.
        RecentPurchasesView?.Refresh();
    }

    /// <summary>
    /// Sum of gross item weights, kept by RecalculateTotals.
    /// </summary>
    [ObservableProperty]
    private decimal _totalWeight;

    /// <summary>
    /// Sum of item gold values in the invoice currency, without labour or expenses. It is zero in
    /// gold-account deals.
    /// </summary>
    [ObservableProperty]
    private decimal _totalAmount;

    /// <summary>
    /// Set to zero wherever it is assigned in this class, so the currency not chosen reads zero in
    /// the two properties below.
    /// </summary>
    [ObservableProperty]
    private decimal _secondaryAmount;

    /// <summary>
    /// Example: a USD invoice with TotalAmount 2,000 gives TotalAmountIQD 0 and TotalAmountUSD
    /// 2,000.
    /// </summary>
    public decimal TotalAmountIQD => InvoiceCurrency == "IQD" ? TotalAmount : SecondaryAmount;

    public decimal TotalAmountUSD => InvoiceCurrency == "USD" ? TotalAmount : SecondaryAmount;

    /// <summary>
    /// All three invoice commands are gated on CanExecuteAdmin when they are created.
    /// </summary>
    public IAsyncRelayCommand<PurchaseInvoiceDto> EditPurchaseCommand { get; }

    public IAsyncRelayCommand<PurchaseInvoiceDto> PrintPurchaseCommand { get; }

    public IAsyncRelayCommand<PurchaseInvoiceDto> DeletePurchaseCommand { get; }

    /// <summary>
    /// Resets the screen only after confirmation whenever there is unsaved input.
    /// </summary>
    public IRelayCommand NewPurchaseCommand { get; }

    /// <summary>
    /// Created on first access; loads a basket row back into the entry fields.
    /// </summary>
    private RelayCommand<PurchaseItemInput>? _editItemCommand;
    public IRelayCommand<PurchaseItemInput> EditItemCommand =>
        _editItemCommand ??= new RelayCommand<PurchaseItemInput>(EditItem);

    /// <summary>
    /// Stores the services, creates the commands, hooks the basket's change event and starts
    /// loading data without waiting for it.
    /// </summary>
    public PurchaseEntryViewModel(
        IMediator mediator,
        IRegisterSessionService registerSession,
        ISupplierPrintService printService,
        ITelegramBotService telegramBotService,
        ICurrentUserService currentUserService,
        IGoldPriceService goldPriceService)
    {
        _mediator = mediator;
        _registerSession = registerSession;
        _printService = printService;
        _telegramBotService = telegramBotService;
        _currentUserService = currentUserService;
        _goldPriceService = goldPriceService;

        // The command parameter is ignored by the CanExecute check; only the user's admin flag
        // matters.
        EditPurchaseCommand = new AsyncRelayCommand<PurchaseInvoiceDto>(EditPurchaseAsync, _ => CanExecuteAdmin());
        PrintPurchaseCommand = new AsyncRelayCommand<PurchaseInvoiceDto>(PrintPurchaseAsync, _ => CanExecuteAdmin());
        DeletePurchaseCommand = new AsyncRelayCommand<PurchaseInvoiceDto>(DeletePurchaseAsync, _ => CanExecuteAdmin());
        NewPurchaseCommand = new RelayCommand(StartNewPurchase);

        // The currency lock depends on whether the basket is empty, so every add, remove or clear
        // re-evaluates it.
        _items.CollectionChanged += (_, _) => OnPropertyChanged(nameof(CanChangeInvoiceCurrency));

        // Not awaited, so the constructor returns before settings, suppliers and recent invoices
        // arrive. Load errors are shown by InitializeAsync's own catch.
        InitializeAsync();
    }

    /// <summary>
    /// Evaluated when the commands query CanExecute.
    /// </summary>
    private bool CanExecuteAdmin() => _currentUserService.IsAdmin;

    /// <summary>
    /// Static, so it applies to every instance. When it is set, it replaces the Yes/No MessageBox
    /// and is called with the title first and the message second.
    /// </summary>
    public static Func<string, string, bool>? ConfirmationHandler { get; set; }

    /// <summary>
    /// Returns true only for an explicit Yes, or whatever the injected handler returns.
    /// </summary>
    private static bool Confirm(string message, string title)
    {
        // The arguments are swapped relative to this method's own parameters, to match the
        // handler's (title, message) order.
        if (ConfirmationHandler != null) return ConfirmationHandler(title, message);
        return MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Tracks whether cash fields are shown in a gold-account deal. The DealType setter and
    /// EditPurchaseAsync also set it directly, bypassing the confirmation in the property setter.
    /// </summary>
    private bool _enableCashPaymentInGoldDeal;
    /// <summary>
    /// Same role as the cash flag, for gold payment in a cash deal.
    /// </summary>
    private bool _enableGoldPaymentInCashDeal;
    /// <summary>
    /// Turning the option off while cash is recorded asks before zeroing both paid amounts.
    /// Answering No leaves the flag on and re-raises the change so the bound control shows it as
    /// still on.
    /// </summary>
    public bool EnableCashPaymentInGoldDeal { 
        get => _enableCashPaymentInGoldDeal;
        set {
            if (_enableCashPaymentInGoldDeal != value) {
                if (!value) {
                    // The message names whichever currencies actually hold amounts: both, only
                    // dinars, or only dollars.
                    bool hasPaidIQD = PaidAmountIQD > 0m;
                    bool hasPaidUSD = PaidAmountUSD > 0m;
                    if (hasPaidIQD || hasPaidUSD) {
                        string amtInfo = hasPaidIQD && hasPaidUSD 
                            ? $"{PaidAmountIQD:N0} د.ع و {PaidAmountUSD:N2} $" 
                            : (hasPaidIQD ? $"{PaidAmountIQD:N0} د.ع" : $"{PaidAmountUSD:N2} $");
                        if (!Confirm($"توجد مبالغ مدفوعة نقدياً مسجلة ({amtInfo}).\nهل تريد تصفيرها وإخفاء حقول الدفع النقدي؟\n(اختيار 'لا' سيبقي المبالغ ظاهرة)", "تأكيد إخفاء الدفع النقدي")) {
                            OnPropertyChanged(nameof(EnableCashPaymentInGoldDeal));
                            return;
                        }
                        // Both currencies are zeroed together even when only one held a value.
                        PaidAmountIQD = 0m;
                        PaidAmountUSD = 0m;
                    }
                }
                _enableCashPaymentInGoldDeal = value;
                OnPropertyChanged(nameof(EnableCashPaymentInGoldDeal));
                OnPropertyChanged(nameof(IsCashPaymentVisible));
                OnPropertyChanged(nameof(CashColumnWidth));
            }
        }
    }

    /// <summary>
    /// Mirrors the cash option. Turning it off with gold recorded asks before zeroing
    /// PaidAmountGold, and answering No keeps the flag on and re-raises the change.
    /// </summary>
    public bool EnableGoldPaymentInCashDeal {
        get => _enableGoldPaymentInCashDeal;
        set {
            if (_enableGoldPaymentInCashDeal != value) {
                if (!value && PaidAmountGold > 0m) {
                    if (!Confirm($"يوجد تسديد ذهب مسجل بقيمة ({PaidAmountGold:N3} غرام عيار {PaidGoldKarat}).\nهل تريد تصفيره وإخفاء حقل تسديد الذهب؟\n(اختيار 'لا' سيبقي المبلغ ظاهراً)", "تأكيد إخفاء تسديد الذهب")) {
                        OnPropertyChanged(nameof(EnableGoldPaymentInCashDeal));
                        return;
                    }
                    PaidAmountGold = 0m;
                }
                _enableGoldPaymentInCashDeal = value;
                OnPropertyChanged(nameof(EnableGoldPaymentInCashDeal));
                OnPropertyChanged(nameof(IsGoldPaymentVisible));
                OnPropertyChanged(nameof(GoldColumnWidth));
            }
        }
    }

    // Cash entry is always open.
    public bool IsCashPaymentVisible => true;
    /// <summary>
    /// Gold payment is shown for every gold-account deal, when explicitly enabled in a cash deal,
    /// or whenever gold has already been entered.
    /// </summary>
    public bool IsGoldPaymentVisible => IsGoldAccountDeal || _enableGoldPaymentInCashDeal || PaidAmountGold > 0m;

    /// <summary>
    /// Because IsCashPaymentVisible is constantly true, this is always a star-sized column.
    /// </summary>
    public GridLength CashColumnWidth =>
        IsCashPaymentVisible ? new GridLength(1, GridUnitType.Star) : new GridLength(0);

    /// <summary>
    /// Collapses the gold column to zero width whenever gold payment is not visible.
    /// </summary>
    public GridLength GoldColumnWidth =>
        IsGoldPaymentVisible ? new GridLength(1, GridUnitType.Star) : new GridLength(0);

    /// <summary>
    /// Whether the uniform-labour panel is open; it is toggled by ToggleUniformLaborCommand.
    /// </summary>
    private bool _isUniformLaborVisible;
    private RelayCommand? _toggleUniformLaborCommand;

    /// <summary>
    /// Sums each item's own pure weight, so every row uses the purity of its karat.
    /// </summary>
    public decimal TotalPureWeight => Items.Sum(i => i.PureWeight);

    /// <summary>
    /// Raises a change only when the value actually differs.
    /// </summary>
    public bool IsUniformLaborVisible
    {
        get => _isUniformLaborVisible;
        set { if (_isUniformLaborVisible != value) { _isUniformLaborVisible = value; OnPropertyChanged(nameof(IsUniformLaborVisible)); } }
    }

    public IRelayCommand ToggleUniformLaborCommand => 
        _toggleUniformLaborCommand ??= new RelayCommand(() => { IsUniformLaborVisible = !IsUniformLaborVisible; });

    // Distribution modes not already covered by the per-item LaborType.
    public List<string> UniformLaborTypes { get; } = new() { LaborTypePerGram, LaborTypePerPiece, LaborTypeDistributed };

    /// <summary>
    /// The distribution mode used by ApplyUniformLabor; it starts as per-gram.
    /// </summary>
    [ObservableProperty] private string _selectedUniformLaborType = LaborTypePerGram;
    /// <summary>
    /// Must be above zero, or ApplyUniformLabor stops with a warning.
    /// </summary>
    [ObservableProperty] private decimal _uniformLaborCost = decimal.Zero;
    /// <summary>
    /// Written onto every updated item as its labour currency, replacing whatever currency the item
    /// had.
    /// </summary>
    [ObservableProperty] private string _uniformLaborCurrency = "USD";

    private RelayCommand? _applyUniformLaborCommand;
    /// <summary>
    /// Created lazily; runs ApplyUniformLabor.
    /// </summary>
    public IRelayCommand ApplyUniformLaborCommand => _applyUniformLaborCommand ??= new RelayCommand(ApplyUniformLabor);

    /// <summary>
    /// قناة رسائل تنبيه منفصلة عن الأسئلة.
    /// </summary>
    public static Action<string, string>? MessageNotificationHandler { get; set; }

    /// <summary>
    /// Routes through the static handler when one is set, calling it as (title, message), in which
    /// case the icon is not used. Otherwise it shows a MessageBox with an OK button.
    /// </summary>
    private static void ShowNotification(string message, string title, MessageBoxImage icon = MessageBoxImage.Information)
    {
        if (MessageNotificationHandler != null)
        {
            MessageNotificationHandler(title, message);
        }
        else
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, icon);
        }
    }

    /// <summary>
    /// Applies one labour setting to the selected items, or to all items when none are selected.
    /// Per-piece and per-gram multiply the cost per item. The distributed mode splits one total
    /// across the items in proportion to their piece counts and corrects rounding so the shares add
    /// back to the total exactly.
    /// </summary>
    private void ApplyUniformLabor()
    {
        // An empty basket or a non-positive cost ends the method with a warning and leaves the
        // items unchanged.
        if (Items.Count == 0)
        {
            ShowNotification("لا توجد أصناف في الفاتورة لتطبيق الأجرة الموحدة عليها.", "تنبيه", MessageBoxImage.Warning);
            return;
        }

        if (UniformLaborCost <= 0)
        {
            ShowNotification("يرجى إدخال قيمة أجرة صالحة أكبر من صفر.", "تنبيه", MessageBoxImage.Warning);
            return;
        }

        // The selection is copied into a list first, because the items are later replaced inside
        // Items while this list is still being iterated.
        var itemsToUpdate = Items.Where(i => i.IsSelected).ToList();
        if (itemsToUpdate.Count == 0)
        {
            // With nothing ticked, the labour goes onto every row.
            itemsToUpdate = Items.ToList(); // Fallback: apply to all if none selected
        }

        // Distributed mode uses a largest-remainder split. Example: 1,000 IQD over pieces 1, 1 and
        // 1 gives three shares of 333.33, each rounded to 333 for a sum of 999. The missing 1 IQD
        // then goes to one item, giving 334, 333 and 333.
        if (SelectedUniformLaborType == LaborTypeDistributed)
        {
            // 1. Total pieces among selected items
            int totalPieces = 0;
            foreach (var item in itemsToUpdate)
            {
                // Rows with zero or negative pieces count as one piece, both here and in the share
                // loop, so the weights stay consistent.
                totalPieces += item.PieceCount > 0 ? item.PieceCount : 1;
            }

            if (totalPieces == 0)
            {
                ShowNotification("عدد القطع للأصناف المحددة غير صالح للتوزيع.", "تنبيه", MessageBoxImage.Warning);
                return;
            }

            // Precision Logic:
            // If the currency is IQD and the total cost has no fractional part, round to 0 decimal places! 
            bool isWholeIqd = UniformLaborCurrency == "IQD" && Math.Floor(UniformLaborCost) == UniformLaborCost;
            // Whole-dinar totals are split into whole dinars, while anything else, including
            // fractional IQD and every USD total, is split into cents.
            int decimals = isWholeIqd ? 0 : 2;
            decimal smallestUnit = isWholeIqd ? 1m : 0.01m;

            // Calculate individual item costs with correct rounding
            var distributedCosts = new decimal[itemsToUpdate.Count];
            decimal runningSum = 0m;
            var shareRemainders = new (int Index, decimal Remainder)[itemsToUpdate.Count];

            for (int i = 0; i < itemsToUpdate.Count; i++)
            {
                var item = itemsToUpdate[i];
                int itemPieces = item.PieceCount > 0 ? item.PieceCount : 1;
                // Example: 100 USD over items with 1 and 3 pieces gives exact shares of 25 and 75.
                // Banker's rounding (ToEven) is then applied, so an exact half such as 12.5 rounds
                // to 12.
                decimal exactShare = UniformLaborCost * ((decimal)itemPieces / totalPieces);
                
                // Enforce exact rounding (IQD: whole units, USD: 2 decimal places)
                decimal roundedShare = Math.Round(exactShare, decimals, MidpointRounding.ToEven);
                
                distributedCosts[i] = roundedShare;
                runningSum += roundedShare;
                // The discarded fraction is kept with the item's index so the correction below can
                // find the items that lost the most.
                shareRemainders[i] = (i, exactShare - roundedShare);
            }

            // Fix the rounding remainder so the sum is EXACTLY the original cost
            decimal diff = UniformLaborCost - runningSum;
            // diff is what rounding lost (positive) or gained (negative). It is corrected one
            // smallest unit at a time.
            if (diff != 0m)
            {
                // Example: a diff of 0.02 USD with a unit of 0.01 gives 2 steps of +0.01.
                int steps = (int)Math.Round(Math.Abs(diff) / smallestUnit);
                decimal step = Math.Sign(diff) * smallestUnit;
                
                // When money is missing, the items whose shares were rounded down the most receive
                // it first. When there is excess, the items rounded up the most give it back
                // first.
                if (diff > 0)
                {
                    // Distribute remainder to items with the largest fractional discarded values
                    Array.Sort(shareRemainders, (a, b) => b.Remainder.CompareTo(a.Remainder));
                }
                else
                {
                    // Distribute remainder to items with the smallest/negative fractional discarded values
                    Array.Sort(shareRemainders, (a, b) => a.Remainder.CompareTo(b.Remainder));
                }

                // At most one unit per item. The loop is also capped by the item count so it
                // cannot run past the remainder array.
                for (int s = 0; s < steps && s < itemsToUpdate.Count; s++)
                {
                    int targetIdx = shareRemainders[s].Index;
                    // The correction is written by the original index, so it lines up with
                    // itemsToUpdate, not with the sorted order.
                    distributedCosts[targetIdx] += step;
                }
            }

            // Apply back to UI instances
            for (int i = 0; i < itemsToUpdate.Count; i++)
            {
                // Each item gets its distributed total as its labour. The per-piece share is
                // rounded to three decimals, and the item is marked as non-per-piece so the total,
                // not piece × share, is what counts.
                var item = itemsToUpdate[i];
                int itemPieces = item.PieceCount > 0 ? item.PieceCount : 1;
                decimal totalItemLabor = distributedCosts[i];
                decimal computedPieceCost = Math.Round(totalItemLabor / itemPieces, 3);

                // Replaces the item at its current position. An item no longer in Items is
                // skipped.
                int idx = Items.IndexOf(item);
                if (idx >= 0)
                {
                    // The item's labour is its distributed total; the per-piece
                    // share is kept alongside it for reference.
                    var newItem = new PurchaseItemInput(
                        item.ItemType, item.Karat, item.Purity, item.Weight, item.Amount,
                        totalItemLabor, UniformLaborCurrency, false, item.PieceCount, computedPieceCost)
                    { IsSelected = item.IsSelected };

                    Items[idx] = newItem;
                }
            }
        }
        else
        {
            // Fixed types: '/g' multiplies by weight per item; per piece is a
            // flat cost per piece.
            // Build a FRESH item rather than mutating the one we are iterating.
            foreach (var item in itemsToUpdate)
            {
                // Non-distributed modes. Per-piece stores the cost per piece and multiplies it by
                // the piece count, with non-positive counts treated as 1. Any other mode is
                // treated as per-gram.
                bool isPerPiece;
                decimal pieceCostVal;
                decimal effectiveLabor;
                if (SelectedUniformLaborType == LaborTypePerPiece)
                {
                    isPerPiece = true;
                    pieceCostVal = UniformLaborCost;
                    effectiveLabor = (item.PieceCount > 0 ? item.PieceCount : 1) * UniformLaborCost;
                }
                else // per gram
                {
                    isPerPiece = false;
                    pieceCostVal = decimal.Zero;
                    // Example: 12.5 g at 3 per gram gives 37.5. The per-piece cost is zeroed
                    // because the labour is a weight total.
                    effectiveLabor = Math.Round(item.Weight * UniformLaborCost, 3);
                }

                // The same replace-in-place as the distributed branch, preserving each row's
                // selection state.
                int idx = Items.IndexOf(item);
                if (idx >= 0)
                {
                    var newItem = new PurchaseItemInput(
                        item.ItemType, item.Karat, item.Purity, item.Weight, item.Amount,
                        effectiveLabor, UniformLaborCurrency, isPerPiece, item.PieceCount, pieceCostVal)
                    { IsSelected = item.IsSelected };
                    Items[idx] = newItem;
                }
            }
        }

        // Totals are recomputed before the success message, so the screen already shows the new
        // labour when the message appears.
        RecalculateTotals();
        ShowNotification($"تم تطبيق الأجرة الموحدة ({SelectedUniformLaborType}) على ({itemsToUpdate.Count}) صنفاً بنجاح.", "تم التطبيق", MessageBoxImage.Information);
    }

    // Purchase-time shop expenses (shipping/customs/tax/other).
    [ObservableProperty] private string _selectedExpenseType = "شحن ونقل";
    /// <summary>
    /// Default expense names offered to the user. Any name is still checked against the account
    /// routing in AddExpense.
    /// </summary>
    public List<string> ExpenseTypes { get; } =
        new() { "شحن ونقل", "جمارك", "ضرائب", "تأمين", "أخرى" };
    [ObservableProperty] private string _expenseDescription = string.Empty;
    [ObservableProperty] private decimal _expenseAmount;
    /// <summary>
    /// Expenses with this currency go into TotalExpensesUSD; IQD or empty go into TotalExpensesIQD.
    /// </summary>
    [ObservableProperty] private string _expenseCurrency = "USD";

    /// <summary>
    /// Shop expenses recorded with the purchase. They raise the cash outflow but are not part of
    /// the amount due to the supplier.
    /// </summary>
    public ObservableCollection<PurchaseExpenseInput> Expenses { get; } = new();

    private RelayCommand? _addExpenseCommand;
    public IRelayCommand AddExpenseCommand => _addExpenseCommand ??= new RelayCommand(AddExpense);

    private RelayCommand<PurchaseExpenseInput>? _removeExpenseCommand;
    public IRelayCommand<PurchaseExpenseInput> RemoveExpenseCommand =>
        _removeExpenseCommand ??= new RelayCommand<PurchaseExpenseInput>(RemoveExpense);

    /// <summary>
    /// Validates in order: a positive amount, a non-blank type, and a type that routes to the
    /// operating-expenses account. It then truncates the type to 100 characters and the description
    /// to 255, adds the expense and clears the amount and description.
    /// </summary>
    private void AddExpense()
    {
        if (ExpenseAmount <= 0)
        {
            MessageBox.Show("يرجى إدخال مبلغ صحيح للمصروف.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The type may be typed by hand, so it is trimmed and a null becomes empty before the
        // checks.
        string resolvedType = (SelectedExpenseType ?? string.Empty).Trim();
        if (resolvedType.Length == 0)
        {
            ShowNotification("يرجى اختيار نوع المصروف أو كتابة اسمه.", "تنبيه", MessageBoxImage.Warning);
            return;
        }
        // يُقبل فقط الاسم الذي يُوجَّه إلى حساب المصاريف العام؛ غيره قسم محجوز.
        if (ZalvoFen.Application.Features.Accounting.ExpenseAccountRouting.ResolveAccountCode(resolvedType) != ZalvoFen.Application.Features.Accounting.AccountCodes.OperatingExpenses)
        {
            // A name that routes to any other account code is rejected instead of being posted
            // there.
            ShowNotification($"لا يمكن استخدام الاسم \"{resolvedType}\" لمصاريف الشراء لأنه قسم محجوز. اختر اسماً آخر.", "تنبيه", MessageBoxImage.Warning);
            return;
        }
        // Truncation happens after the routing check, so the name that was checked can differ from
        // the stored one when it is longer than 100 characters.
        if (resolvedType.Length > 100)
        {
            resolvedType = resolvedType.Substring(0, 100);
        }
        // A blank description falls back to the expense type.
        string resolvedDescription = !string.IsNullOrWhiteSpace(ExpenseDescription)
            ? ExpenseDescription.Trim()
            : resolvedType;
        if (resolvedDescription.Length > 255)
        {
            resolvedDescription = resolvedDescription.Substring(0, 255);
        }

        // Every expense added here is recorded as a shop expense with no recipient party.
        var expense = new PurchaseExpenseInput(
            ExpenseType: resolvedType,
            Description: resolvedDescription,
            Amount: ExpenseAmount,
            Currency: ExpenseCurrency,
            PaidToParty: string.Empty,
            PaymentMethod: "ShopExpense");
        // The selected type is left as it is, so several expenses of one type can be entered in a
        // row.
        Expenses.Add(expense);
        ExpenseAmount = 0m;
        ExpenseDescription = string.Empty;
        RecalculateTotals();
    }

    /// <summary>
    /// A null parameter is ignored; otherwise the expense is removed and the totals refreshed.
    /// </summary>
    private void RemoveExpense(PurchaseExpenseInput? exp)
    {
        if (exp != null)
        {
            Expenses.Remove(exp);
            RecalculateTotals();
        }
    }

    /// <summary>إجمالي قيمة الذهب المشترى بدون التكاليف (للعرض).</summary>
    public decimal TotalGoldValue => Items.Sum(i => IsGoldAccountDeal ? 0m : i.Amount);

    /// <summary>
    /// Gold value shown under the invoice's own currency, with zero under the other.
    /// </summary>
    public decimal TotalGoldValueIQD => InvoiceCurrency == "IQD" ? TotalGoldValue : 0m;

    public decimal TotalGoldValueUSD => InvoiceCurrency == "USD" ? TotalGoldValue : 0m;

    /// <summary>
    /// Expenses with an empty currency are counted as IQD.
    /// </summary>
    public decimal TotalExpensesIQD =>
        Expenses.Where(e => e.Currency == "IQD" || string.IsNullOrEmpty(e.Currency)).Sum(e => e.Amount);

    /// <summary>
    /// Only an exact "USD" match counts here.
    /// </summary>
    public decimal TotalExpensesUSD =>
        Expenses.Where(e => e.Currency == "USD").Sum(e => e.Amount);

    /// <summary>
    /// Sums each row's EffectiveLabor, split by its labour currency, with an empty currency counted
    /// as IQD.
    /// </summary>
    public decimal TotalLaborIQD => Items.Where(i => i.LaborCurrency == "IQD" || string.IsNullOrEmpty(i.LaborCurrency)).Sum(i => i.EffectiveLabor);
    public decimal TotalLaborUSD => Items.Where(i => i.LaborCurrency == "USD").Sum(i => i.EffectiveLabor);

    /// <summary>
    /// Charges are labour only; shop expenses are kept separate in TotalExpenses*.
    /// </summary>
    public decimal TotalChargesIQD => TotalLaborIQD;
    public decimal TotalChargesUSD => TotalLaborUSD;

    /// <summary>ذهب خالص (24K) للمورد علينا... بل له علينا عكساً: ما على المورد لنا من الذهب.</summary>
    public decimal SupplierOwesUsPure =>
        SelectedSupplier is null
            ? 0m
            : Math.Max(0m, -SelectedSupplier.BalanceGold24K);

    /// <summary>ذمة المورد لنا بالدينار.</summary>
    public decimal SupplierOwesUsIQD =>
        SelectedSupplier is null || IsEditing
            ? 0m
            : Math.Max(0m, -SelectedSupplier.BalanceIQD);

    /// <summary>ذمة المورد لنا بالدولار.</summary>
    public decimal SupplierOwesUsUSD =>
        SelectedSupplier is null || IsEditing
            ? 0m
            : Math.Max(0m, -SelectedSupplier.BalanceUSD);

    /// <summary>
    /// ذمم المورد بالأرصدة الثلاثة (ذهب، دينار، دولار) للعرض في الواجهة.
    /// </summary>
    public string SupplierBalanceText
    {
        // A positive balance is read as money or gold owed by us to the supplier, and a negative
        // one as owed by the supplier to us. Example: BalanceIQD −250,000 shows the amount 250,000
        // with the "on him, for us" label.
        get
        {
            // With no supplier chosen, a prompt is shown in place of the balances.
            if (SelectedSupplier is null) return "اختر المورد لعرض ذمته.";

            string Side(decimal weOwe) => weOwe > 0 ? "له (علينا)" : "عليه (لنا)";

            var parts = new List<string>();

            // The gold line uses BalanceGold and labels it as 21 karat, while the offset
            // calculation uses BalanceGold24K.
            decimal gold = SelectedSupplier.BalanceGold;
            parts.Add(gold == 0 ? "ذهب: 0" : $"ذهب: {Math.Abs(gold):N3} غ (21) {Side(gold)}");

            decimal iqd = SelectedSupplier.BalanceIQD;
            parts.Add(iqd == 0 ? "دينار: 0" : $"دينار: {Math.Abs(iqd):N0} {Side(iqd)}");

            decimal usd = SelectedSupplier.BalanceUSD;
            parts.Add(usd == 0 ? "دولار: 0" : $"دولار: {Math.Abs(usd):N2} $ {Side(usd)}");

            // The three balances always appear together, with a zero shown as plain 0.
            return string.Join("   |   ", parts);
        }
    }

    /// <summary>
    /// المقاصة: ذهب خالص يُغطّى من ذمة المورد والذهب المدفوع بدل دفع ثمنه.
    /// في التعديل تُؤخذ قيمة الفاتورة المحفوظة.
    /// </summary>
    public decimal OffsetPure => IsCashDeal
        ? Math.Min(
            TotalPureWeight,
            IsEditing && _editingOffsetPure.HasValue
                ? _editingOffsetPure.Value
                : Math.Round(SupplierOwesUsPure + PaidPureGoldWeight, 3))
        : 0m;

    /// <summary>
    /// Converts pure weight to the 21-karat figure by × 1000 / 875. Example: 0.875 g pure shows as
    /// 1.000 g. It is empty when there is no offset.
    /// </summary>
    public string OffsetText => OffsetPure > 0m
        ? $"مقاصة: {OffsetPure:N3} غ خالص ({OffsetPure * 1000m / 875m:N3} غ عيار 21) من ذمة المورد — لا يُدفع ثمنها"
        : string.Empty;

    // ==========================================
    // Invoice money — the dual-currency model
    //   قيمة ذهب الفاتورة + الأجور = المستحق
    //   — ما يغطيه رصيد المورد يُخصم (بالعملة المسجلة)
    //   — الباقي يُدفع نقداً بنفس العملة
    // ==========================================

    // Cash-deal gold value, reduced by the share covered through the offset.
    public decimal GoldValueDue
    {
        // In a cash deal, the gold value is reduced by the share of pure weight that is offset.
        // Example: TotalAmount 1,000,000 IQD, 10 g pure and 2 g offset give 800,000, which
        // RoundDue then adjusts for IQD.
        get
        {
            // The zero-weight guard avoids dividing by zero on an empty basket.
            if (IsCashDeal && TotalPureWeight > 0m)
            {
                return RoundDue(Math.Round(
                    TotalAmount * (TotalPureWeight - OffsetPure) / TotalPureWeight, 2));
            }

            // Gold-account deals and empty baskets have no gold value due.
            return 0m;
        }
    }

    /// <summary>
    /// بالدولار تبقى القيمة كما هي؛ بالدينار تُقرَّب عبر IqdCashGoldDue.
    /// </summary>
    private decimal RoundDue(decimal goldPrice) =>
        InvoiceCurrency == "USD" ? goldPrice : ZalvoFen.Domain.Common.GoldHelper.IqdCashGoldDue(goldPrice, TotalLaborIQD);

    // Invoice value + labour. Supplier credit offsets money; it does not
    // change the invoice value in dual-currency invoices.
    public decimal InvoiceDueIQD => (InvoiceCurrency == "USD" ? 0m : GoldValueDue) + TotalLaborIQD;
    /// <summary>
    /// The gold value is due only in the invoice currency, while labour is due in each item's own
    /// currency. Example: a USD invoice with 500 USD gold and 60,000 IQD labour gives 60,000 IQD
    /// and 500 USD.
    /// </summary>
    public decimal InvoiceDueUSD => (InvoiceCurrency == "USD" ? GoldValueDue : 0m) + TotalLaborUSD;

    /// <summary>
    /// Supplier credit in the same currency reduces what must be paid now, never below zero.
    /// Example: 300,000 due with 400,000 credit gives 0 required.
    /// </summary>
    public decimal RequiredIQD => Math.Max(0m, InvoiceDueIQD - SupplierOwesUsIQD);
    public decimal RequiredUSD => Math.Max(0m, InvoiceDueUSD - SupplierOwesUsUSD);

    /// <summary>
    /// The last values written into the paid fields by auto-fill. When a paid field still equals
    /// its value, the user has not changed it, so it may follow the requirement.
    /// </summary>
    private decimal _lastAutoPaidIQD;
    private decimal _lastAutoPaidUSD;
    /// <summary>
    /// The offset stored on the invoice being edited. OffsetPure uses it, capped by the current
    /// pure weight, instead of recomputing it from balances.
    /// </summary>
    private decimal? _editingOffsetPure;

    /// <summary>
    /// يملأ المدفوع تلقائياً بالمطلوب ما دام الحقل لم يمسه المستخدم،
    /// ويبث كل ما يعتمد عليه.
    /// </summary>
    private void ApplyRequiredAmounts()
    {
        // Example: required moves from 500,000 to 600,000. If PaidAmountIQD still shows the
        // earlier 500,000 it becomes 600,000; if the user typed 450,000 it stays at 450,000.
        var requiredIQD = RequiredIQD;
        var requiredUSD = RequiredUSD;
        if (PaidAmountIQD == _lastAutoPaidIQD) PaidAmountIQD = requiredIQD;
        if (PaidAmountUSD == _lastAutoPaidUSD) PaidAmountUSD = requiredUSD;
        // Recorded after the comparison, so the next call compares against the value just
        // auto-filled.
        _lastAutoPaidIQD = requiredIQD;
        _lastAutoPaidUSD = requiredUSD;

        // Raises every property that depends on balances, offset and payments in one pass, because
        // most of them are computed and have no change notification of their own.
        foreach (var p in new[]
        {
            nameof(SupplierBalanceText), nameof(OffsetPure), nameof(OffsetText),
            nameof(GoldValueDue), nameof(InvoiceDueIQD), nameof(InvoiceDueUSD),
            nameof(RequiredIQD), nameof(RequiredUSD),
            nameof(TotalCashOutflowIQD), nameof(TotalCashOutflowUSD),
            nameof(SupplierRemainingDebtIQD), nameof(SupplierRemainingDebtUSD),
            nameof(TotalInvoiceMoneyDueIQD), nameof(TotalInvoiceMoneyDueUSD),
            nameof(RemainingAmountIQD), nameof(RemainingAmountUSD),
        })
            OnPropertyChanged(p);
    }

    /// <summary>تحذير للمبلغ المدفوع بأقل أو أكثر من المطلوب بالعملة المسجلة.</summary>
    public List<string> PaymentDifferenceWarnings()
    {
        // Compares each currency separately, so one invoice can produce two warnings, for example
        // underpaid in IQD and overpaid in USD.
        var warnings = new List<string>();
        // A negative difference warns that the rest will become our debt to the supplier, and a
        // positive one that the excess becomes the supplier's debt to us. Equal amounts produce no
        // warning.
        void Check(decimal paid, decimal required, string currency, string format)
        {
            decimal diff = paid - required;
            if (diff < 0m)
                warnings.Add($"المبلغ المدفوع ({currency}) أقل من المطلوب بـ {(-diff).ToString(format)}، والباقي سيصبح ذمة عليك للمورد.");
            else if (diff > 0m)
                warnings.Add($"المبلغ المدفوع ({currency}) أكثر من المطلوب بـ {diff.ToString(format)}، والزائد سيصبح ذمة على المورد لك.");
        }
        // Dinars are formatted with no decimals and dollars with two, matching how the paid fields
        // are shown.
        Check(PaidAmountIQD, RequiredIQD, "دينار", "N0");
        Check(PaidAmountUSD, RequiredUSD, "دولار", "N2");
        return warnings;
    }

    // ==========================================
    // Computed Properties
    // ==========================================

    public decimal TotalCashOutflowIQD => PaidAmountIQD + TotalExpensesIQD;
    /// <summary>
    /// Cash leaving the shop in each currency is the payment plus shop expenses in that currency.
    /// </summary>
    public decimal TotalCashOutflowUSD => PaidAmountUSD + TotalExpensesUSD;

    /// <summary>
    /// الذهب الخالص (24K) المكافئ للذهب المدفوع عيناً.
    /// </summary>
    public decimal PaidPureGoldWeight => PaidAmountGold <= 0m
        ? 0m
        : GoldHelper.To24kEquivalent(PaidAmountGold, GoldHelper.TryGetPurity(PaidGoldKarat, out var p) ? p : 875m);

    /// <summary>المستحق = الوزن الخالص للفاتورة − ما سُدِّد عيناً.</summary>
    public decimal DuePureGold24K => IsGoldAccountDeal
        ? Math.Max(0, TotalPureWeight - PaidPureGoldWeight)
        : 0m;

    /// <summary>
    /// Expresses the pure gold due at 21 karat by dividing by 0.875, rounded to three decimals.
    /// Example: 8.75 g pure gives 10.000 g. It is zero when nothing is due.
    /// </summary>
    public decimal DueGold21KEquivalent => DuePureGold24K <= 0m
        ? 0m
        : Math.Round(DuePureGold24K / 0.875m, 3);
    /// <summary>
    /// Same as InvoiceDueIQD; kept as a separate name for bindings.
    /// </summary>
    public decimal TotalInvoiceMoneyDueIQD => InvoiceDueIQD;

    public decimal TotalInvoiceMoneyDueUSD => InvoiceDueUSD;

    /// <summary>
    /// Not clamped, so overpayment shows as a negative remaining debt.
    /// </summary>
    public decimal SupplierRemainingDebtIQD => InvoiceDueIQD - PaidAmountIQD;
    public decimal SupplierRemainingDebtUSD => InvoiceDueUSD - PaidAmountUSD;

    /// <summary>
    /// Mirrors the supplier debt under the names used by the bindings.
    /// </summary>
    public decimal RemainingAmountIQD => SupplierRemainingDebtIQD;
    public decimal RemainingAmountUSD => SupplierRemainingDebtUSD;

    // ==========================================
    // Methods
    // ==========================================

    public void RecalculateTotals()
    {
        // Central recomputation after any basket, expense or deal change. It sums weight and gold
        // value, passes the labour totals to LaborPayment, raises every total, and calls
        // ApplyRequiredAmounts last, because that method reads these totals.
        TotalWeight = Items.Sum(i => i.Weight);
        // قيمة الذهب وحدها؛ الأجور تُجمع في TotalChargesIQD/USD
        decimal invoiceValue = 0;
        foreach (var i in Items)
        {
            // Items keep their stored Amount, but gold-account deals count them as zero here.
            invoiceValue += IsGoldAccountDeal ? 0m : i.Amount;
        }
        TotalAmount = invoiceValue;
        // Only the invoice currency carries the gold value.
        SecondaryAmount = 0m; // mono-currency now — no other currency exists

        // Keeps the labour payment selection in step with the current labour totals in both
        // currencies.
        LaborPayment.SetTotals(TotalChargesIQD, TotalChargesUSD);

        OnPropertyChanged(nameof(TotalWeight));
        OnPropertyChanged(nameof(TotalPureWeight));
        OnPropertyChanged(nameof(TotalAmount));
        OnPropertyChanged(nameof(SecondaryAmount));
        OnPropertyChanged(nameof(TotalAmountIQD));
        OnPropertyChanged(nameof(TotalAmountUSD));
        OnPropertyChanged(nameof(TotalGoldValue));
        OnPropertyChanged(nameof(TotalGoldValueIQD));
        OnPropertyChanged(nameof(TotalGoldValueUSD));
        OnPropertyChanged(nameof(TotalExpensesIQD));
        OnPropertyChanged(nameof(TotalExpensesUSD));
        OnPropertyChanged(nameof(TotalChargesIQD));
        OnPropertyChanged(nameof(TotalChargesUSD));
        OnPropertyChanged(nameof(TotalLaborIQD));
        OnPropertyChanged(nameof(TotalLaborUSD));
        OnPropertyChanged(nameof(TotalCashOutflowIQD));
        OnPropertyChanged(nameof(TotalCashOutflowUSD));
        OnPropertyChanged(nameof(SupplierRemainingDebtIQD));
        OnPropertyChanged(nameof(SupplierRemainingDebtUSD));
        OnPropertyChanged(nameof(PaidPureGoldWeight));
        OnPropertyChanged(nameof(DuePureGold24K));
        OnPropertyChanged(nameof(DueGold21KEquivalent));
        OnPropertyChanged(nameof(TotalInvoiceMoneyDueIQD));
        OnPropertyChanged(nameof(TotalInvoiceMoneyDueUSD));
        OnPropertyChanged(nameof(RemainingAmountIQD));
        OnPropertyChanged(nameof(RemainingAmountUSD));
        // Runs last so the auto-filled payments reflect the totals computed above.
        ApplyRequiredAmounts();
    }

    /// <summary>
    /// Hand-written property that runs OnSelectedRecentPurchaseChanged after the change
    /// notifications.
    /// </summary>
    public PurchaseInvoiceDto? SelectedRecentPurchase
    {
        get => _selectedRecentPurchase;
        set
        {
            if (!EqualityComparer<PurchaseInvoiceDto?>.Default.Equals(_selectedRecentPurchase, value))
            {
                OnPropertyChanging(nameof(SelectedRecentPurchase));
                _selectedRecentPurchase = value;
                OnPropertyChanged(nameof(SelectedRecentPurchase));
                OnSelectedRecentPurchaseChanged(value);
            }
        }
    }
    private PurchaseInvoiceDto? _selectedRecentPurchase;

    private void OnSelectedRecentPurchaseChanged(PurchaseInvoiceDto? value)
    {
    }

    /// <summary>
    /// Edit mode changes the save button text and which command SavePurchaseAsync sends. It also
    /// zeroes SupplierOwesUsIQD/USD and makes OffsetPure use the stored offset.
    /// </summary>
    public bool IsEditing
    {
        get => _isEditing;
        set
        {
            if (!EqualityComparer<bool>.Default.Equals(_isEditing, value))
            {
                OnPropertyChanging(nameof(IsEditing));
                _isEditing = value;
                OnPropertyChanged(nameof(IsEditing));
                OnPropertyChanged(nameof(SaveButtonText));
            }
        }
    }
    private bool _isEditing;

    /// <summary>
    /// The label switches between updating the loaded invoice and saving a new one.
    /// </summary>
    public string SaveButtonText => IsEditing ? "تحديث الفاتورة" : "حفظ فاتورة المشتريات";

    /// <summary>
    /// العملة غير قابلة للتبديل بعد إضافة أول صنف.
    /// </summary>
    public bool CanChangeInvoiceCurrency => Items.Count == 0;

    /// <summary>
    /// Id of the invoice loaded for editing. It is cleared by ResetToNewMode and compared by
    /// DeletePurchaseAsync.
    /// </summary>
    private Guid? _editingInvoiceId = null;

    /// <summary>
    /// Loads the full invoice and rebuilds the whole screen from it. Scalar fields and the deal
    /// type are set first, then the basket is replaced, and LoadChargesForEdit runs last to restore
    /// expenses and the displayed paid amounts.
    /// </summary>
    private async Task EditPurchaseAsync(PurchaseInvoiceDto? target)
    {
         if (target == null)
        {
            MessageBox.Show("يرجى اختيار فاتورة للتعديل.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Load full invoice details
            var invoice = await _mediator.Send(new GetPurchaseInvoiceByIdQuery(target.Id));
            // A missing invoice stops the load before anything on screen is touched.
            if (invoice == null)
            {
                MessageBox.Show("الفاتورة غير موجودة.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Populate UI
            IsEditing = true;
            // Edit mode is switched on before the other fields are set, so supplier-credit
            // properties already read zero during the load.
            _editingInvoiceId = invoice.Id;

            // Matched by supplier name. When no loaded supplier has that name, none is selected.
            SelectedSupplier = Suppliers.FirstOrDefault(s => s.Name == invoice.SupplierName);
            
            InvoiceCurrency = invoice.InvoiceCurrency;
            GoldRate = invoice.GoldRate;
            Notes = invoice.Notes;
            PaidAmountIQD = invoice.PaidAmountIQD;
            PaidAmountUSD = invoice.PaidAmountUSD;
            // Uses the gold paid at purchase time when the invoice stores it, and otherwise its
            // paid gold amount.
            PaidAmountGold = (invoice.PurchaseTimePaidGold.HasValue ? invoice.PurchaseTimePaidGold.GetValueOrDefault() : invoice.PaidAmountGold);
            PaidGoldKarat = invoice.PaidGoldKarat;

            // An invoice with no stored deal type is treated as a gold-account deal.
            DealType = !string.IsNullOrEmpty(invoice.DealType) ? invoice.DealType : DealTypeGoldAccount;
            SelectedDealType = DealType == DealTypeCash ? DealTypeCashText : DealTypeGoldAccountText;

            // These flags are set explicitly because the DealType setter returns early when the
            // type did not change.
            if (DealType == DealTypeGoldAccount)
            {
                if (PaidAmountIQD > 0m || PaidAmountUSD > 0m) 
                {
                    _enableCashPaymentInGoldDeal = true;
                    OnPropertyChanged(nameof(EnableCashPaymentInGoldDeal));
                }
            }

            if (DealType == DealTypeCash && PaidAmountGold > 0m)
            {
                _enableGoldPaymentInCashDeal = true;
                OnPropertyChanged(nameof(EnableGoldPaymentInCashDeal));
            }

            // Visibility is re-raised once after both flags are settled.
            OnPropertyChanged(nameof(IsCashPaymentVisible));
            OnPropertyChanged(nameof(IsGoldPaymentVisible));
            OnPropertyChanged(nameof(CashColumnWidth));
            OnPropertyChanged(nameof(GoldColumnWidth));

            // Clears the entry row, which also starts a price refresh for the current karat.
            ResetItemEntry(); // Clear entry box
            // The old basket is cleared only after the deal type is set. When the type changed,
            // the DealType setter has already run over the previous basket, and those items are
            // discarded here.
            Items.Clear();
            
            foreach (var item in invoice.Items)
            {
                // Derive Purity from Karat
                // item.Karat (e.g. 21) -> Purity (0.875)
                var purity = ZalvoFen.Domain.Common.GoldHelper.GetPurity(item.Karat);
                    
                // Rebuilt from the stored values, including the stored purity and labour, so saved
                // figures are not recomputed.
                var entry = new PurchaseItemInput(
                    item.ItemType, 
                    item.Karat, 
                    item.Purity, 
                    item.Weight, 
                    item.Amount,
                    item.LaborCost,
                    item.LaborCurrency,
                    item.IsPerPieceLabor,
                    item.PieceCount,
                    item.PieceLaborCost
                );
                
                Items.Add(entry);
            }
            
            // Set Charges
            LoadChargesForEdit(invoice);
            // Raised after the basket and charges are restored.
            OnPropertyChanged(nameof(ShowGoldDealCashOption));
            
            // Shown only after a load that completed without an exception.
            MessageBox.Show($"تم تحميل الفاتورة {invoice.InvoiceNumber} للتعديل.", "تعديل", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Converts the exception into a user-facing message, using the context key for this
            // operation.
            MessageBox.Show(ZalvoFen.Wpf.Helpers.UserErrorMessages.From(ex, "PurchaseEntry.LoadInvoice"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Public so it can be called with any loaded invoice. It rebuilds the expense list, sets the
    /// stored offset and computes the paid amounts to display. The -1 sentinel stops
    /// RecalculateTotals from overwriting them.
    /// </summary>
    public void LoadChargesForEdit(PurchaseInvoiceDto invoice)
    {
        // We just populate the Expenses list which tracks other charges.
        Expenses.Clear();
        if (invoice.Expenses != null)
        {
            foreach (var exp in invoice.Expenses)
            {
                Expenses.Add(new PurchaseExpenseInput(
                    exp.ExpenseType,
                    exp.Description,
                    exp.Amount,
                    exp.Currency,
                    exp.PaidToParty,
                    "ShopExpense"));
            }
        }

        // المدفوع المعروض = المدفوع المحفوظ، مضافاً إليه ما دُفع من الأجور
        // إن لم تكن الفاتورة مسددة.
        _editingOffsetPure = invoice.GoldOffsetPure;
        // Starts from the payment saved on the invoice.
        decimal displayIQD = invoice.PaidAmountIQD;
        decimal displayUSD = invoice.PaidAmountUSD;
        // Labour already paid is added back only for invoices that are not settled, and is capped
        // at the current labour total. Example: saved 500,000 IQD, 80,000 labour paid and 60,000
        // current labour give 560,000.
        if (!invoice.IsAmountSettled)
        {
            displayIQD += Math.Min(invoice.EffectiveLaborPaidIQD, TotalLaborIQD);
            displayUSD += Math.Min(invoice.EffectiveLaborPaidUSD, TotalLaborUSD);
        }
        // −1 can never equal a paid amount kept at zero or above, so the ApplyRequiredAmounts
        // inside RecalculateTotals leaves the paid fields alone.
        _lastAutoPaidIQD = _lastAutoPaidUSD = -1m;
        RecalculateTotals();
        // Written after the totals so the display values, not the required amounts, end up in the
        // fields.
        PaidAmountIQD = displayIQD;
        PaidAmountUSD = displayUSD;
        // Auto-fill resumes only if a display value happens to equal the new requirement;
        // otherwise the loaded payment is kept.
        ApplyRequiredAmounts();
    }

    /// <summary>
    /// Fetches the full invoice by id, because the list row may not carry items, and prints it with
    /// the current system settings.
    /// </summary>
    private async Task PrintPurchaseAsync(PurchaseInvoiceDto? target)
    {
        if (target == null)
        {
            MessageBox.Show("يرجى اختيار فاتورة للطباعة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // We need full details with items
            var invoice = await _mediator.Send(new GetPurchaseInvoiceByIdQuery(target.Id));
            if (invoice == null) 
            {
                 MessageBox.Show("الفاتورة غير موجودة.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                 return;
            }

            // Settings are read at print time, so the current store details go onto the printout.
            var settings = await _mediator.Send(new GetSystemSettingsQuery());
            _printService.PrintPurchaseInvoice(invoice, settings);
        }
        catch (Exception ex)
        {
             MessageBox.Show(ZalvoFen.Wpf.Helpers.UserErrorMessages.From(ex, "PurchaseEntry.Print"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Loads with all three filter arguments null, then rebinds the default view. The view is
    /// recreated for each new collection, so the filter is attached again every time.
    /// </summary>
    private async Task LoadRecentPurchasesAsync()
    {
        var list = await _mediator.Send(new GetPurchaseInvoicesQuery(null, null, null));
        RecentPurchases = new ObservableCollection<PurchaseInvoiceDto>(list);
        
        RecentPurchasesView = CollectionViewSource.GetDefaultView(RecentPurchases);
        RecentPurchasesView.Filter = FilterRecentPurchases;
    }

    /// <summary>
    /// Asks through MessageBox directly, so ConfirmationHandler is not consulted. It then deletes,
    /// clears the screen if the deleted invoice was being edited, and reloads the list.
    /// </summary>
    private async Task DeletePurchaseAsync(PurchaseInvoiceDto? target)
    {
        if (target == null)
        {
            MessageBox.Show("يرجى اختيار فاتورة للحذف.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var result = MessageBox.Show(
            $"هل أنت متأكد من حذف فاتورة الشراء رقم ({target.InvoiceNumber})؟\n\nسيتم إلغاء أثرها المحاسبي والمخزني بالكامل وفق الأصول.",
            "تأكيد حذف الفاتورة",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result == MessageBoxResult.Yes)
        {
            try
            {
                await _mediator.Send(new DeletePurchaseInvoiceCommand(target.Id));

                // لو كنا في نمط التعديل على نفس الفاتورة، نغسل الواجهة بالكامل.
                if (IsEditing && _editingInvoiceId == target.Id)
                {
                    // Leaves edit mode so a later save cannot target the deleted invoice.
                    ResetToNewMode();
                }

                // Reloaded after the deletion so the list no longer shows the deleted invoice.
                await LoadRecentPurchasesAsync();

                MessageBox.Show($"تم حذف فاتورة الشراء رقم ({target.InvoiceNumber}) بنجاح وعكس قيودها.", "تم الحذف", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Shows the exception's own message rather than the UserErrorMessages text used
                // elsewhere.
                MessageBox.Show(ex.Message, "تعذر حذف الفاتورة", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// يمسح حالة التعديل نهائياً: السلة، المدفوع، المورد، العملة، الملاحظات،
    /// المصاريف، وأي خيارات دفع ظاهرة. يُستدعى من "فاتورة جديدة" ومن الحفظ
    /// الناجح والحذف كي لا تتسرب قيم فاتورة سابقة إلى فاتورة جديدة.
    /// </summary>
    private void ResetToNewMode()
    {
        // Edit mode is cleared first, so the property changes below run as if for a new invoice.
        IsEditing = false;
        _editingInvoiceId = null;
        SelectedRecentPurchase = null;

        // The basket is cleared before the totals are zeroed and their currency views re-raised by
        // hand.
        Items.Clear();
        TotalWeight = 0;
        TotalAmount = 0;
        SecondaryAmount = 0;
        OnPropertyChanged(nameof(TotalAmountIQD));
        OnPropertyChanged(nameof(TotalAmountUSD));

        Notes = string.Empty;
        // Setting IQD runs the currency hook, which recomputes the required amounts and starts a
        // price refresh.
        InvoiceCurrency = "IQD";

        PaidAmountIQD = 0;
        PaidAmountUSD = 0;

        PaidAmountGold = 0;
        PaidGoldKarat = 21;

        SelectedSupplier = null;
        GoldRate = 0;
        LaborCurrency = "IQD";
        LaborType = LaborTypeFixed;

        // Runs after the paid amounts are zeroed, so the setter finds nothing to reveal. The flags
        // are still cleared right after in case the deal type did not change.
        DealType = DealTypeGoldAccount; // الشراء على حساب الذهب افتراضياً.
        _enableCashPaymentInGoldDeal = false;
        _enableGoldPaymentInCashDeal = false;
        OnPropertyChanged(nameof(EnableCashPaymentInGoldDeal));
        OnPropertyChanged(nameof(EnableGoldPaymentInCashDeal));
        OnPropertyChanged(nameof(IsCashPaymentVisible));
        OnPropertyChanged(nameof(IsGoldPaymentVisible));
        OnPropertyChanged(nameof(CashColumnWidth));
        OnPropertyChanged(nameof(GoldColumnWidth));

        Expenses.Clear();
        // Clears the labour payment selection together with the rest of the payment state.
        LaborPayment.Reset();
        _editingOffsetPure = null;
        // The field and its tracker are zeroed together, so the next ApplyRequiredAmounts treats
        // the paid fields as untouched and fills them.
        _lastAutoPaidIQD = PaidAmountIQD = 0m;
        _lastAutoPaidUSD = PaidAmountUSD = 0m;
        ApplyRequiredAmounts();
        OnPropertyChanged(nameof(ShowGoldDealCashOption));
        
        // Only the cost is cleared; the uniform-labour mode and currency are kept.
        UniformLaborCost = 0;

        ResetItemEntry();
        // Drops validation errors left from the previous invoice.
        ClearErrors();
    }

    /// <summary>
    /// Clears only the typed values. Item type, karat, labour type and labour currency are kept for
    /// the next row.
    /// </summary>
    private void ResetItemEntry()
    {
        Weight = 0;
        Amount = 0; // Reset the hidden amount property
        LaborCost = 0; // Reset the manual labour cost entry
        PieceCount = 1;
        PieceLaborCost = 0;
        // GramLaborCost is cleared too, so per-gram rows start from zero.
        GramLaborCost = 0;
        // Don't reset Type/Karat hugely, but Weight is key
        RefreshPricePerGramAsync();
    }

    /// <summary>
    /// Fetches the current price for Karat and converts it to dollars for USD invoices. Each call
    /// takes a new version number, and a response is dropped if a newer call has started since.
    /// Example: karat 21 gets version 5 and karat 18 gets 6, so the reply for 5 arriving later is
    /// ignored.
    /// </summary>
    private async Task RefreshPricePerGramAsync()
    {
        // Gold-account deals have no price per gram, so no request is made.
        if (IsGoldAccountDeal)
        {
            PricePerGram = 0;
            return;
        }

        if (_goldPriceService == null) return;

        // A newer karat selection invalidates a still-running refresh for an older one.
        var version = ++_priceRequestVersion;

        try
        {
            // The version has already been captured, so anything that bumps the counter during
            // this await makes the result stale.
            var providerPrice = await _goldPriceService.GetCurrentPricePerGramAsync(Karat);

            // A stale result is dropped, so only the latest request can set the price.
            if (version != _priceRequestVersion) return;

            decimal displayPrice = providerPrice;
            // Example: 150,000 IQD per gram at a rate of 1,500 gives 100.00 USD. With no rate
            // loaded the price becomes zero.
            if (InvoiceCurrency == "USD")
                displayPrice = _usdToIqdRate > 0 ? Math.Round(providerPrice / _usdToIqdRate, 2) : 0;

            PricePerGram = displayPrice;
        }
        catch
        {
            // Ignore if pricing service fails
        }
    }

    /// <summary>
    /// Example: 4.5 g at 120,000 per gram gives 540,000. If either value is zero or negative, the
    /// amount is zero.
    /// </summary>
    private void RecalculateAmount()
    {
        Amount = Weight > 0 && PricePerGram > 0
            ? Math.Round(PricePerGram * Weight, 3)
            : 0;
    }

    /// <summary>
    /// Loads the exchange rate before fetching the price, so the USD conversion uses it, then loads
    /// suppliers and recent invoices. It also runs after each save to refresh supplier balances.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            var settings = await _mediator.Send(new GetSystemSettingsQuery());
            // Missing settings leave the rate at zero.
            _usdToIqdRate = settings?.UsdToIqdRate ?? 0m;
            await RefreshPricePerGramAsync();

            var suppliers = await _mediator.Send(new GetAllSuppliersQuery(null));
            Suppliers = new ObservableCollection<SupplierDto>(suppliers);

            await LoadRecentPurchasesAsync();
        }
        catch (Exception ex)
        {
             MessageBox.Show(ZalvoFen.Wpf.Helpers.UserErrorMessages.From(ex, null), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Generates AddItemCommand. It validates the entry row and moves it into the basket with its
    /// labour resolved to one total, then recomputes the totals and clears the row.
    /// </summary>
    [RelayCommand]
    private void AddItem()
    {
        // Checks the annotated properties; in this class only the three paid amounts carry
        // validation attributes.
        ValidateAllProperties();
        if (HasErrors)
        {
            MessageBox.Show("يرجى التأكد من إدخال قيم صحيحة للوزن والمبلغ.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (Weight <= 0)
        {
            MessageBox.Show("يرجى إدخال وزن أكبر من صفر.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Only cash deals use the price and amount, so only they check them for negatives.
        if (IsCashDeal)
        {
            if (Amount < decimal.Zero || PricePerGram < decimal.Zero)
            {
                MessageBox.Show("يرجى إدخال قيم صالحة لسعر الغرام والمبلغ في الشراء النقدي.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        // A zero piece count passes here and is stored as 1 below.
        if (PieceLaborCost < decimal.Zero || LaborCost < decimal.Zero || GramLaborCost < decimal.Zero || PieceCount < 0)
        {
            MessageBox.Show("يرجى إدخال قيم صالحة لتكاليف الأجور.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Ensure Purity is correct based on Karat selection (irrespective of Type)
        if (!GoldHelper.TryGetPurity(Karat, out decimal purity))
        {
             // An unknown karat stops the add instead of falling back to a default purity.
             MessageBox.Show("يرجى اختيار عيار صحيح.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
             return;
        }

        decimal effectiveLabor = EffectiveLabor;
        // Only per-piece rows keep a per-piece cost. Per-gram labour is stored as a plain total,
        // with the per-piece flag false.
        bool isPerPiece = IsPerPieceLabor;
        decimal pieceCost = isPerPiece ? PieceLaborCost : decimal.Zero;

        // Capture Amount from Input (Gold Value). In gold-account deals the gold value is always zero.
        decimal assignedValue = IsGoldAccountDeal ? 0m : Amount;

        // The stored labour is EffectiveLabor, so the item no longer depends on the row's labour
        // type.
        Items.Add(new PurchaseItemInput(
            ItemType, 
            Karat,
            purity,
            Weight, 
            assignedValue, // Gold Value
            effectiveLabor, // Labor
            LaborCurrency,
            isPerPiece,
            PieceCount > 0 ? PieceCount : 1,
            pieceCost
        ));
        
        RecalculateTotals();
        // The row is cleared after the totals are recomputed, so the totals already include the
        // new item.
        ResetItemEntry();
    }

    /// <summary>
    /// Moves a basket row back into the entry fields for editing. The row is removed from the
    /// basket and comes back only when the user adds it again.
    /// </summary>
    private void EditItem(PurchaseItemInput? item)
    {
        // Ignores rows that are not in this basket.
        if (item == null || !Items.Contains(item)) return;

        // A row restored for editing while the user is mid-way through the
        // "next" row they were typing would silently discard that draft.
        if (Weight > 0 &&
            !Confirm(
                "يوجد صنف قيد الإدخال لم يُضف إلى السلة، سيُستبدل بالصنف المختار للتعديل.\n\n" +
                "هل تريد المتابعة؟",
                "تعديل صنف"))
        {
            return;
        }

        // Removed before the fields are filled, so the totals below exclude it.
        Items.Remove(item);
        
        ItemType = item.ItemType;
        Karat = item.Karat;
        // Setting Karat may have started a price fetch. Bumping the version makes that fetch's
        // result stale, so the row keeps its own price instead of the market price.
        _priceRequestVersion++; // never let an older pending refresh land on a restored row
        LaborCurrency = item.LaborCurrency;
        GramLaborCost = 0m;

        // Per-piece rows restore their count and per-piece cost. All other rows, including
        // per-gram ones, come back as fixed labour with their stored total.
        if (item.IsPerPieceLabor)
        {
            LaborType = LaborTypePerPiece;
            LaborCost = 0;
            PieceCount = item.PieceCount;
            PieceLaborCost = item.PieceLaborCost;
        }
        else
        {
            LaborType = LaborTypeFixed;
            PieceCount = 1;
            PieceLaborCost = 0;
            // أجرة الصنف محفوظة مجموعاً فتُحمَّل أجرةً ثابتة.
            LaborCost = item.LaborCost;
        }
        
        // Setting the weight reprices with whatever price is current; the lines below then set the
        // row's own price and amount.
        Weight = item.Weight;
        
        // Sync inputs
        PricePerGram = item.Weight > 0 ? Math.Round(item.Amount / item.Weight, 2) : 0;
        Amount = item.Amount;
        
        // Recomputed because the row has left the basket.
        RecalculateTotals();
    }

    /// <summary>
    /// هل توجد بيانات إدخال حالية: سلة قيد البناء، مصاريف، صنف مكتوب،
    /// مورد أو ملاحظات، أو وضع تعديل على فاتورة قائمة.
    /// </summary>
    private bool HasUnsavedData =>
        Items.Count > 0 ||
        Expenses.Count > 0 ||
        IsEditing ||
        Weight > 0 ||
        SelectedSupplier is not null ||
        !string.IsNullOrWhiteSpace(Notes);

    /// <summary>
    /// Asks before discarding anything; an empty screen resets without asking.
    /// </summary>
    private void StartNewPurchase()
    {
        // فاتورة جديدة فقط بطلب صريح.
        if (HasUnsavedData &&
            !Confirm(
                "توجد بيانات في الفاتورة الحالية لم تُحفظ وستُفقد.\n\n" +
                "هل تريد تجاهلها وبدء فاتورة جديدة؟",
                "فاتورة جديدة"))
        {
            return;
        }

        ResetToNewMode();
    }

    /// <summary>
    /// Generates RemoveItemCommand; a null parameter is ignored.
    /// </summary>
    [RelayCommand]
    private void RemoveItem(PurchaseItemInput? item)
    {
        if (item != null)
        {
            Items.Remove(item);
            RecalculateTotals();
        }
    }

    /// <summary>
    /// Matches the invoice number, supplier name or currency case-insensitively, or the formatted
    /// total or weight as plain text. Example: "1,250" matches a total of 1250 when N0 formatting
    /// uses a comma as group separator.
    /// </summary>
    private bool FilterRecentPurchases(object obj)
    {
        // Anything that is not an invoice DTO is hidden.
        if (obj is not PurchaseInvoiceDto invoice) return false;
        if (string.IsNullOrWhiteSpace(RecentPurchasesFilterText)) return true;

        var filter = RecentPurchasesFilterText.Trim();
        return invoice.InvoiceNumber?.Contains(filter, StringComparison.OrdinalIgnoreCase) == true ||
               invoice.SupplierName?.Contains(filter, StringComparison.OrdinalIgnoreCase) == true ||
               invoice.InvoiceCurrency?.Contains(filter, StringComparison.OrdinalIgnoreCase) == true ||
               invoice.TotalAmount.ToString("N0").Contains(filter) ||
               invoice.TotalWeight.ToString("N3").Contains(filter);
    }

    /// <summary>
    /// Generates SavePurchaseCommand, enabled only for admins. It validates, asks about payment
    /// differences, then sends an update for an invoice in edit mode or a create otherwise. It then
    /// notifies, offers to print, resets the screen and reloads all data.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    private async Task SavePurchaseAsync()
    {
        // Each check returns before anything is sent, so a failed check leaves the screen as it
        // was.
        ValidateAllProperties();
        if (HasErrors)
        {
            MessageBox.Show("يرجى التأكد من جميع المدخلات وإصلاح الأخطاء المحددة.", "بيانات غير صالحة", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        if (SelectedSupplier == null)
        {
            MessageBox.Show("يرجى اختيار مورد أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (Items.Count == 0)
        {
            MessageBox.Show("يرجى إضافة عناصر للفاتورة أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // حماية من فارق المدفوع عن المطلوب: بدونها تُسجل الفاتورة بذمة
        // مفاجئة بلا أي تحذير.
        var differenceWarnings = PaymentDifferenceWarnings();
        // Any difference between paid and required money needs explicit confirmation before it is
        // saved as a balance.
        if (differenceWarnings.Count > 0 &&
            !Confirm(
                string.Join("\n", differenceWarnings) + "\n\nهل تريد المتابعة؟",
                "المبلغ المدفوع"))
        {
            return;
        }

        try
        {
            // Fetched before saving and reused for the printout.
            var settings = await _mediator.Send(new GetSystemSettingsQuery());

            // Inputs from weight
            var inputs = new List<PurchaseItemInput>();
            // Items are rebuilt for the command with purity taken from GetPurity, their stored
            // labour, and the gold value zeroed for gold-account deals.
            foreach (var item in Items)
            {
                decimal purity = GoldHelper.GetPurity(item.Karat);

                // Use the saved Amount (gold value).
                // Do not overwrite with Rate * Weight, to avoid double inclusion of labor.
                // On a gold-account deal the gold value is zero.
                decimal itemAmount = IsGoldAccountDeal ? 0m : item.Amount;

                inputs.Add(new PurchaseItemInput(item.ItemType, item.Karat, purity, item.Weight, itemAmount, item.LaborCost, item.LaborCurrency, item.IsPerPieceLabor, item.PieceCount, item.PieceLaborCost));
            }

            // In a cash deal, the price sent is the average value per gram over the basket.
            // Example: 540,000 + 360,000 over 7.5 g gives 120,000.
            decimal totalWeight = Items.Sum(i => i.Weight);
            // Gold-account deals carry no gold price per gram.
            decimal calculatedPricePerGram = IsGoldAccountDeal
                ? 0m
                : (totalWeight > 0
                    ? Math.Round(Items.Sum(i => i.Amount) / totalWeight, 3)
                    : GoldRate);
            
            // Prepare Shop Expenses (purchase-time charges not tied to a gold item).
            var expenses = Expenses.ToList();
            // The paid amounts settle the labour together with the gold value (RequiredIQD/USD
            // include it), so no labour is sent as paid apart from them.

            string invoiceNumber;
            // The stored invoice id selects an update. Both commands send zero separate labour
            // payment and no manual offset.
            if (IsEditing && _editingInvoiceId.HasValue)
            {
                var command = new UpdatePurchaseInvoiceCommand(
                    _editingInvoiceId.Value,
                    SelectedSupplier.Id,
                    SelectedSupplier.Name,
                    InvoiceCurrency,
                    calculatedPricePerGram,
                Notes,
                inputs,
                PaidAmountIQD,
                PaidAmountUSD,
                PaidAmountGold,
                PaidGoldKarat,
                DealType,
                expenses,
                LaborPaidIQD: 0m,
                LaborPaidUSD: 0m,
                ManualOffsetPure: null
            );

                // Returns the invoice number, which is used for the printout lookup.
                invoiceNumber = await _mediator.Send(command);
                // The message uses HTML-style bold and code tags, and it is built from the
                // screen's totals before the reset.
                var updMsg = $"✅ <b>تم تحديث فاتورة شراء</b>\nالمورد: <b>{SelectedSupplier.Name}</b>\nنوع التعامل: <b>{SelectedDealType}</b>\nإجمالي الوزن القائم: <code>{TotalWeight:N3}g</code>\nالذهب الخالص (24K): <code>{TotalPureWeight:N3}g</code>\nالإجمالي: <code>{TotalAmount:N2} {InvoiceCurrency}</code>\nالمدفوع: <code>{PaidAmountIQD:N0} د.ع</code> | <code>{PaidAmountUSD:N2} $</code> | <code>{PaidAmountGold:N3}g ({PaidGoldKarat}K)</code>";
                await TrySendTelegramAsync(updMsg);

                MessageBox.Show("تم تحديث الفاتورة بنجاح.", "تحديث", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                var command = new CreatePurchaseInvoiceCommand(
                    SelectedSupplier.Id,
                    SelectedSupplier.Name,
                    InvoiceCurrency,
                    calculatedPricePerGram,
                    Notes,
                    inputs,
                    PaidAmountIQD,
                    PaidAmountUSD,
                    PaidAmountGold,
                    PaidGoldKarat,
                    DealType,
                    expenses,
                    LaborPaidIQD: 0m,
                    LaborPaidUSD: 0m,
                    ManualOffsetPure: null
                );

                invoiceNumber = await _mediator.Send(command);
                var createMsg = $"✅ <b>تم تسجيل فاتورة شراء جديدة</b>\nالمورد: <b>{SelectedSupplier.Name}</b>\nنوع التعامل: <b>{SelectedDealType}</b>\nإجمالي الوزن القائم: <code>{TotalWeight:N3}g</code>\nالذهب الخالص (24K): <code>{TotalPureWeight:N3}g</code>\nالإجمالي: <code>{TotalAmount:N2} {InvoiceCurrency}</code>\nالمدفوع: <code>{PaidAmountIQD:N0} د.ع</code> | <code>{PaidAmountUSD:N2} $</code> | <code>{PaidAmountGold:N3}g ({PaidGoldKarat}K)</code>";
                await TrySendTelegramAsync(createMsg);
            }

            // Printing is offered only after a successful save, and the answer does not affect the
            // save.
            var result = MessageBox.Show("تم حفظ الفاتورة بنجاح. هل تريد طباعة الفاتورة؟", "تأكيد الطباعة", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                // Fetch details to print (since Create returns only the invoice number)
                try {
                   // Fetched by number because the commands return only the number.
                   var createdInvoice = await _mediator.Send(new GetPurchaseInvoiceByNumberQuery(invoiceNumber));
                   if (createdInvoice != null)
                   {
                       _printService.PrintPurchaseInvoice(createdInvoice, settings);
                   }
                   else
                   {
                        // Fallback if fetch fails - basic print
                        _printService.PrintPurchaseInvoice(
                            invoiceNumber, 
                            SelectedSupplier.Name, 
                            DateTime.Now, 
                            TotalWeight, 
                            TotalAmount, 
                            PaidAmountIQD, 
                            PaidAmountUSD, 
                            PaidAmountGold, 
                            settings.StoreName ?? "اسم المتجر الافتراضي",
                            settings.ContactPhone ?? "---",
                            InvoiceCurrency,
                            settings.StoreLogoBase64
                        );
                   }
                }
                catch(Exception ex)
                {
                    // A print failure is reported separately and does not block the reset and
                    // reload below.
                    MessageBox.Show(ZalvoFen.Wpf.Helpers.UserErrorMessages.From(ex, "PurchaseEntry.Print"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            // Clears edit mode and all inputs so nothing from this invoice carries into the next
            // one.
            ResetToNewMode();

            // Reloads settings, suppliers and the recent list, so the new balances and the saved
            // invoice appear.
            await InitializeAsync();
        }
        catch (Exception ex)
        {
            // Covers failures in the save itself; nothing below the failing step runs.
            MessageBox.Show(ZalvoFen.Wpf.Helpers.UserErrorMessages.From(ex, null), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// إشعار خارجي بعد النجاح — لا يمنع العملية الرئيسية عند الفشل.
    /// </summary>
    private async Task TrySendTelegramAsync(string text)
    {
        // Any exception from the notification is swallowed, because the invoice is already saved
        // when this runs.
        try
        {
            await _telegramBotService.SendMessageAsync(text);
        }
        catch
        {
            // الإشعار لا يمنع العملية المحفوظة أصلاً.
        }
    }
}
