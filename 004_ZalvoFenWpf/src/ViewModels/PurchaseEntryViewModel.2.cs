/*
 * Drives the purchase-invoice entry screen. The user picks a supplier and a deal type, builds a
 * list of gold items with their labor, adds expenses and records payments in IQD, USD and gold.
 * The screen can save a new invoice, or reload a past invoice and update it, then offers to print.
 * Most changes to an input raise change notifications for the totals, debt and visibility
 * properties that depend on it, and RecalculateTotals refreshes them all. Deal type drives most of
 * the behaviour: a gold-account deal forces all cash amounts to zero, while a cash deal prices
 * items from a live per-gram price. The live price comes from RefreshPricePerGramAsync, which uses
 * a version counter so that only the newest request's result is kept.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MediatR;
using ZalvoFen.Application.Features.Suppliers;
using ZalvoFen.Application.Features.Purchases;
using ZalvoFen.Application.Features.Settings;
using ZalvoFen.Domain.Common;
using ZalvoFen.Wpf.Services;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Wpf.ViewModels
{
    public partial class PurchaseEntryViewModel : ObservableValidator
    {
        /// <summary>
        /// Supplied once by the constructor and never reassigned. The mediator carries every query
        /// and command for settings, suppliers and purchase invoices.
        /// </summary>
        private readonly IMediator _mediator;
        private readonly IRegisterSessionService _registerSession;
        private readonly ISupplierPrintService _printService;
        private readonly ITelegramBotService _telegramBotService;
        private readonly ICurrentUserService _currentUserService;
        private readonly IGoldPriceService _goldPriceService;

        /// <summary>
        /// Replaced with a new collection on each InitializeAsync, so a save or a reload refreshes
        /// the supplier picker.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<SupplierDto> _suppliers = new();

        [ObservableProperty]
        private SupplierDto? _selectedSupplier;

        /// <summary>
        /// Used only when reloading an invoice for edit and as the fallback average price in
        /// SavePurchaseAsync when the total item weight is zero.
        /// </summary>
        [ObservableProperty]
        private decimal _goldRate;

        /// <summary>
        /// Holds the currency code "IQD" or "USD". It decides which of the IQD/USD total properties
        /// shows TotalAmount, and how RefreshPricePerGramAsync converts the live price.
        /// </summary>
        [ObservableProperty]
        private string _invoiceCurrency = "IQD";

        /// <summary>
        /// Changing the currency re-fetches the per-gram price without waiting, because a USD
        /// invoice needs the price divided by the stored USD-to-IQD rate.
        /// </summary>
        partial void OnInvoiceCurrencyChanged(string value)
        {
            _ = RefreshPricePerGramAsync();
        }

        // عملة مستقلة لسجل المشتريات النقدي — لا علاقة لها بإعدادات المتجر
        // (الأجور تحدد عملتها من حقل الأجور نفسه، والتوريد الذهبي يُؤخذ من حساب الذهب)
        [ObservableProperty]
        [Required, Range(0, double.MaxValue)]
        private decimal _paidAmountIQD;

        /// <summary>
        /// The Range attribute makes ValidateAllProperties report an error on a negative value,
        /// which blocks both AddItem and SavePurchaseAsync.
        /// </summary>
        [ObservableProperty]
        [Required, Range(0, double.MaxValue)]
        private decimal _paidAmountUSD;

        [ObservableProperty]
        [Required, Range(0, double.MaxValue)]
        private decimal _paidAmountGold;

        /// <summary>
        /// The cash columns stay visible while any cash amount is above zero, even with the enable
        /// flag off, so visibility and width must be re-raised here.
        /// </summary>
        partial void OnPaidAmountIQDChanged(decimal value)
        {
            OnPropertyChanged(nameof(RemainingAmountIQD));
            OnPropertyChanged(nameof(IsCashPaymentVisible));
            OnPropertyChanged(nameof(CashColumnWidth));
        }

        partial void OnPaidAmountUSDChanged(decimal value)
        {
            OnPropertyChanged(nameof(RemainingAmountUSD));
            OnPropertyChanged(nameof(IsCashPaymentVisible));
            OnPropertyChanged(nameof(CashColumnWidth));
        }

        /// <summary>
        /// A gold payment changes the pure-gold balance still due, so both due figures are
        /// re-raised along with the gold column's visibility.
        /// </summary>
        partial void OnPaidAmountGoldChanged(decimal value)
        {
            OnPropertyChanged(nameof(PaidPureGoldWeight));
            OnPropertyChanged(nameof(DuePureGold24K));
            OnPropertyChanged(nameof(DueGold21KEquivalent));
            OnPropertyChanged(nameof(IsGoldPaymentVisible));
            OnPropertyChanged(nameof(GoldColumnWidth));
        }

        // عيار دفعة الذهب: يُحوَّل وزنها إلى مكافئ الذهب الخالص (24K)
        public int PaidGoldKarat
        {
            get => _paidGoldKarat;
            // A hand-written setter, because a change of karat changes the 24K equivalent of the
            // gold payment and therefore both due-gold figures.
            set
            {
                if (_paidGoldKarat != value)
                {
                    _paidGoldKarat = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(PaidPureGoldWeight));
                    OnPropertyChanged(nameof(DuePureGold24K));
                    OnPropertyChanged(nameof(DueGold21KEquivalent));
                }
            }
        }

        [ObservableProperty]
        private string _notes = string.Empty;

        /// <summary>
        /// The default matches the first entry of ItemTypes, so the picker opens on a valid choice.
        /// </summary>
        [ObservableProperty]
        private string _itemType = "سبيكة (Ingot)";

        /// <summary>
        /// These literals equal DealTypeGoldAccountText and DealTypeCashText, which the
        /// SelectedDealType binding maps back to the codes stored in _dealType.
        /// </summary>
        public List<string> DealTypes { get; } = new()
        {
            "شراء على حساب الذهب",
            "شراء نقدي"
        };

        /// <summary>
        /// The distributed type is left out here because it only applies through ApplyUniformLabor,
        /// which spreads one total across several items.
        /// </summary>
        public List<string> LaborTypes { get; } = new()
        {
            LaborTypeFixed,
            LaborTypePerPiece,
            LaborTypePerGram
        };

        public List<string> ItemTypes { get; } = new()
        {
            "سبيكة (Ingot)",
            "خاتم (Ring)",
            "قلادة (Necklace)",
            "سوار (Bracelet)",
            "طقم"
        };

        /// <summary>
        /// Only these karats are offered. AddItem still checks the chosen value with
        /// GoldHelper.TryGetPurity before accepting an item.
        /// </summary>
        public List<int> Karats { get; } = new() { 24, 22, 21, 18 };

        public List<string> LaborCurrencies { get; } = new() { "IQD", "USD" };

        /// <summary>
        /// Stores the internal code "GoldAccount" or "Cash", not the Arabic display text.
        /// SelectedDealType converts between the two.
        /// </summary>
        private string _dealType = "GoldAccount";

        [ObservableProperty]
        private int _karat = 21;

        /// <summary>
        /// The karat sets the purity used by PureWeight, and it is also passed to the gold-price
        /// service, so the price is fetched again.
        /// </summary>
        partial void OnKaratChanged(int value)
        {
            OnPropertyChanged(nameof(PureWeight));
            _ = RefreshPricePerGramAsync();
        }

        [ObservableProperty]
        private decimal _weight;

        /// <summary>
        /// Weight feeds three derived values: the cash amount (price × weight), per-gram labor and
        /// the pure-gold weight.
        /// </summary>
        partial void OnWeightChanged(decimal value)
        {
            RecalculateAmount();
            OnPropertyChanged(nameof(EffectiveLabor));
            OnPropertyChanged(nameof(PureWeight));
        }

        [ObservableProperty]
        private decimal _amount;

        [ObservableProperty]
        private string _laborCurrency = "IQD";

        /// <summary>
        /// Starts as the fixed type. LaborType writes to it directly and ignores null or empty
        /// input.
        /// </summary>
        private string _laborType = LaborTypeFixed;

        // أنواع الأجور
        public const string LaborTypeFixed = "أجرة ثابتة";
        public const string LaborTypePerPiece = "أجرة بالقطعة";
        public const string LaborTypePerGram = "أجرة الغرام";
        /// <summary>
        /// Appears only in UniformLaborTypes. EffectiveLabor has no branch for it, so a LaborType
        /// set to this value would fall through to LaborCost.
        /// </summary>
        public const string LaborTypeDistributed = "أجرة إجمالية موزعة";

        /// <summary>
        /// Read by EffectiveLabor for the fixed type and for any type without its own branch.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EffectiveLabor))]
        private decimal _laborCost;
        
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EffectiveLabor))]
        private decimal _pieceLaborCost;
        
        /// <summary>
        /// Written only through GramLaborCost, which also re-raises EffectiveLabor.
        /// </summary>
        private decimal _gramLaborCost;
        
        /// <summary>
        /// Written only through PricePerGram, whose setter also recomputes Amount.
        /// </summary>
        private decimal _pricePerGram;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EffectiveLabor))]
        private int _pieceCount = 1;

        /// <summary>
        /// Loaded from system settings in InitializeAsync. When it is zero,
        /// RefreshPricePerGramAsync prices USD invoices at 0 instead of dividing.
        /// </summary>
        private decimal _usdToIqdRate;

        /// <summary>
        /// Incremented by each RefreshPricePerGramAsync call. A call whose number is no longer the
        /// latest throws its result away, so an older reply that arrives late cannot overwrite a
        /// newer one.
        /// </summary>
        private int _priceRequestVersion;

        /// <summary>
        /// The labor total for the item currently being entered, read by AddItem when it builds the
        /// item.
        /// </summary>
        public decimal EffectiveLabor
        {
            get
            {
                // Example: per piece with 3 pieces at 5000 gives 15000. Per gram with 12.5 g at
                // 2.25 gives 28.125 after rounding to 3 places. Any other type returns LaborCost
                // as typed.
                return LaborType switch
                {
                    LaborTypePerPiece => PieceCount * PieceLaborCost,
                    LaborTypePerGram => Math.Round(Weight * GramLaborCost, 3),
                    _ => LaborCost
                };
            }
        }

        public string LaborType
        {
            get => _laborType;
            set
            {
                // Null or empty input is ignored, so a binding that clears the selection keeps the
                // last valid labor type.
                if (string.IsNullOrEmpty(value) || _laborType == value)
                    return;

                _laborType = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsPerPieceLabor));
                OnPropertyChanged(nameof(IsPerGramLabor));
                OnPropertyChanged(nameof(IsFixedLabor));
                OnPropertyChanged(nameof(EffectiveLabor));
            }
        }

        /// <summary>
        /// A checkbox-style view of the labor type. Setting it to false always selects the fixed
        /// type, even if per-gram labor was active before.
        /// </summary>
        public bool IsPerPieceLabor
        {
            get => LaborType == LaborTypePerPiece;
            set => LaborType = value ? LaborTypePerPiece : LaborTypeFixed;
        }

        public bool IsFixedLabor => LaborType == LaborTypeFixed;
        public bool IsPerGramLabor => LaborType == LaborTypePerGram;

        /// <summary>
        /// A hand-written property, because a change here must also re-raise EffectiveLabor.
        /// </summary>
        public decimal GramLaborCost
        {
            get => _gramLaborCost;
            set
            {
                if (_gramLaborCost != value)
                {
                    _gramLaborCost = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(EffectiveLabor));
                }
            }
        }

        /// <summary>
        /// Setting the price recomputes Amount straight away. A gold-account deal therefore zeroes
        /// Amount just by setting this to 0.
        /// </summary>
        public decimal PricePerGram
        {
            get => _pricePerGram;
            set
            {
                if (_pricePerGram != value)
                {
                    _pricePerGram = value;
                    OnPropertyChanged();
                    RecalculateAmount();
                }
            }
        }

        /// <summary>
        /// Defaults to 21, the same karat ResetToNewMode restores.
        /// </summary>
        private int _paidGoldKarat = 21;

        /// <summary>
        /// This collection is only cleared, added to, removed from or has entries replaced by
        /// index; it is never swapped for a new one. That keeps the CollectionChanged handler
        /// hooked in the constructor attached.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<PurchaseItemInput> _items = new();

        [ObservableProperty]
        private ObservableCollection<PurchaseInvoiceDto> _recentPurchases = new();

        /// <summary>
        /// SecondaryAmount is always set to 0 by RecalculateTotals. So with a USD invoice and
        /// TotalAmount 7300, TotalAmountUSD is 7300 and TotalAmountIQD is 0.
        /// </summary>
        public decimal TotalAmountIQD => InvoiceCurrency == "IQD" ? TotalAmount : SecondaryAmount;
        public decimal TotalAmountUSD => InvoiceCurrency == "USD" ? TotalAmount : SecondaryAmount;

        private System.ComponentModel.ICollectionView? _recentPurchasesView;

        /// <summary>
        /// Rebuilt by LoadRecentPurchasesAsync on every reload, with FilterRecentPurchases attached
        /// as its filter.
        /// </summary>
        public System.ComponentModel.ICollectionView? RecentPurchasesView
        {
            get => _recentPurchasesView;
            set => SetProperty(ref _recentPurchasesView, value);
        }

        /// <summary>
        /// Stores the services, builds the admin-gated invoice commands and starts loading data.
        /// The data load runs without being awaited, so the view model exists before settings,
        /// suppliers and recent purchases arrive.
        /// </summary>
        public PurchaseEntryViewModel(IMediator mediator, IRegisterSessionService registerSession, ISupplierPrintService printService, ITelegramBotService telegramBotService, ICurrentUserService currentUserService, IGoldPriceService goldPriceService)
        {
            _mediator = mediator;
            _registerSession = registerSession;
            _printService = printService;
            _telegramBotService = telegramBotService;
            _currentUserService = currentUserService;
            _goldPriceService = goldPriceService;

            // Edit, print and delete pass the chosen invoice as the command parameter. Each is
            // enabled only for an admin user.
            EditPurchaseCommand = new AsyncRelayCommand<PurchaseInvoiceDto>(EditPurchaseAsync, _ => CanExecuteAdmin());
            PrintPurchaseCommand = new AsyncRelayCommand<PurchaseInvoiceDto>(PrintPurchaseAsync, _ => CanExecuteAdmin());
            DeletePurchaseCommand = new AsyncRelayCommand<PurchaseInvoiceDto>(DeletePurchaseAsync, _ => CanExecuteAdmin());
            NewPurchaseCommand = new RelayCommand(ResetToNewMode);

            // Currency may change only while the item list is empty, so every change to the list
            // re-raises CanChangeInvoiceCurrency.
            _items.CollectionChanged += (_, _) => OnPropertyChanged(nameof(CanChangeInvoiceCurrency));

            // Not awaited. Any failure is caught inside InitializeAsync and shown in a message
            // box, so it does not escape the constructor.
            InitializeAsync();
        }

        /// <summary>
        /// Reads the current user's admin flag at the moment it is asked. It gates the edit, print,
        /// delete and save commands.
        /// </summary>
        private bool CanExecuteAdmin()
        {
            return _currentUserService.IsAdmin;
        }

        /// <summary>
        /// Returns the screen to a blank new invoice. It runs after a successful save, after
        /// deleting the invoice being edited, and from NewPurchaseCommand.
        /// </summary>
        private void ResetToNewMode()
        {
            IsEditing = false;
            _editingInvoiceId = null;
            SelectedRecentPurchase = null;

            Items.Clear();
            TotalWeight = 0m;
            TotalAmount = 0m;
            SecondaryAmount = 0m;
            OnPropertyChanged(nameof(TotalAmountIQD));
            OnPropertyChanged(nameof(TotalAmountUSD));
            
            // Clear dynamic properties (فارغة بلا قيم افتراضية)
            PaidAmountIQD = 0m;
            PaidAmountUSD = 0m;
            PaidAmountGold = 0m;
            PaidGoldKarat = 21;
            Notes = string.Empty;
            SelectedSupplier = null;
            
            GoldRate = 0m;
            InvoiceCurrency = "IQD";
            LaborCurrency = "IQD";
            LaborType = LaborTypeFixed;
            DealType = DealTypeGoldAccount; // Default to Gold Account for safety
            
            // إعادة تعيين أعلام العملة المزدوجة
            _enableCashPaymentInGoldDeal = false;
            _enableGoldPaymentInCashDeal = false;
            OnPropertyChanged(nameof(EnableCashPaymentInGoldDeal));
            OnPropertyChanged(nameof(EnableGoldPaymentInCashDeal));
            OnPropertyChanged(nameof(IsCashPaymentVisible));
            OnPropertyChanged(nameof(IsGoldPaymentVisible));
            OnPropertyChanged(nameof(CashColumnWidth));
            OnPropertyChanged(nameof(GoldColumnWidth));

            // Phase G.2: المصروفات والأجور
            Expenses.Clear();
            // LaborPayment is created on first access, so this call may be what creates it and
            // hooks its change handler.
            LaborPayment.Reset();
            OnPropertyChanged(nameof(ShowGoldDealCashOption));
            UniformLaborCost = 0m;
            
            // Clears the item-entry fields last, after DealType is reset. The price refresh it
            // starts then sees the gold-account deal and sets the price to 0.
            ResetItemEntry();
            
            // Clears any validation errors left by the earlier ValidateAllProperties calls, so the
            // blank form shows no error markers.
            ClearErrors();
        }

        /// <summary>
        /// Clears only the fields for the next item. The items already added and the payments are
        /// left alone.
        /// </summary>
        private void ResetItemEntry()
        {
            Weight = 0m;
            Amount = 0m;
            LaborCost = 0m;
            PieceCount = 1;
            PieceLaborCost = 0m;
            GramLaborCost = 0m;
            // Not awaited. The price field updates whenever the service replies, or stays as it is
            // if the call fails.
            _ = RefreshPricePerGramAsync();
        }

        /// <summary>
        /// Gold-account deals always get a price of 0, because they carry no cash cost. Cash deals
        /// fetch the live price for the current karat and divide it by the stored rate for USD
        /// invoices.
        /// </summary>
        private async Task RefreshPricePerGramAsync()
        {
            if (IsGoldAccountDeal)
            {
                PricePerGram = 0m;
                return;
            }

            // When there is no price service the current price is left unchanged.
            if (_goldPriceService == null)
                return;

            // Takes a new request number before the await. The check after the await compares it
            // with the latest number.
            var version = ++_priceRequestVersion;
            try
            {
                decimal spot = await _goldPriceService.GetCurrentPricePerGramAsync(Karat);
                if (version != _priceRequestVersion)
                    return; // طلب أحدث سبق وأنهى هذه النتيجة

                decimal adjusted = spot;
                // The service price is treated as IQD. For example, 95000 at a rate of 1300 gives
                // 73.08 USD. If no rate was loaded, the price becomes 0.
                if (InvoiceCurrency == "USD")
                    adjusted = _usdToIqdRate > 0 ? Math.Round(spot / _usdToIqdRate, 2) : 0m;
                PricePerGram = adjusted;
            }
            catch
            {
                // لا يسعّر الفاتورة من غرام مفرغ — يبقى حقل السعر كما هو
            }
        }

        /// <summary>
        /// Example: 10 g at 95000 per gram gives 950000. A weight or price of zero or below gives
        /// 0, never a negative amount.
        /// </summary>
        private void RecalculateAmount()
        {
            Amount = Weight > 0 && PricePerGram > 0
                ? Math.Round(PricePerGram * Weight, 3)
                : 0m;
        }

        /// <summary>
        /// Loads the USD rate first so the price refresh that follows can convert USD prices. It
        /// then loads suppliers and recent purchases. It runs again after every save.
        /// </summary>
        private async Task InitializeAsync()
        {
            try
            {
                var settings = await _mediator.Send(new GetSystemSettingsQuery());
                // If settings come back null, the rate falls back to 0, which makes USD prices 0.
                _usdToIqdRate = settings?.UsdToIqdRate ?? 0m;
                await RefreshPricePerGramAsync();
                var list = await _mediator.Send(new GetAllSuppliersQuery(null));
                Suppliers = new ObservableCollection<SupplierDto>(list);
                // Rebuilds the recent-purchases view so a newly saved invoice shows up in the
                // list.
                await LoadRecentPurchasesAsync();
            }
            catch (Exception ex)
            {
                // Any failure in the chain stops the remaining loads. The message text comes from
                // the shared UserErrorMessages helper.
                System.Windows.MessageBox.Show(Helpers.UserErrorMessages.From(ex), "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Generates AddItemCommand. It checks the entry fields, turns them into an item, adds it,
        /// updates the totals and clears the entry fields.
        /// </summary>
        [RelayCommand]
        private void AddItem()
        {
            // Validates the attribute-checked properties, which in this part are the three paid
            // amounts. A negative paid amount blocks adding an item.
            ValidateAllProperties();
            if (HasErrors)
            {
                System.Windows.MessageBox.Show("يرجى التأكد من إدخال قيم صحيحة للوزن والمبلغ.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // A zero weight is rejected. Weight is the one entry field every item must have.
            if (Weight <= 0)
            {
                System.Windows.MessageBox.Show("يرجى إدخال وزن أكبر من صفر.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Cash deals reject a negative price or amount. Gold-account deals skip this check,
            // because their amount is forced to 0 below.
            if (IsCashDeal && (Amount < 0 || PricePerGram < 0))
            {
                System.Windows.MessageBox.Show("يرجى إدخال قيم صالحة لسعر الغرام والمبلغ في الشراء النقدي.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Any negative labor value or piece count blocks the item. A piece count of zero
            // passes here and is stored as 1 below.
            if (PieceLaborCost < 0 || LaborCost < 0 || GramLaborCost < 0 || PieceCount < 0)
            {
                System.Windows.MessageBox.Show("يرجى إدخال قيم صالحة لتكاليف الأجور.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // An unsupported karat stops the item. The purity found here is stored on the item.
            if (!GoldHelper.TryGetPurity(Karat, out var purity))
            {
                System.Windows.MessageBox.Show("يرجى اختيار عيار صحيح.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Both values are read before ResetItemEntry clears the inputs they depend on.
            var effectiveLabor = EffectiveLabor;
            var isPerPiece = IsPerPieceLabor;

            // في الشراء على حساب الذهب تُسجَّل الأجرة فقط (لا رأس مال نقدي للاستهلاك)
            var itemAmount = IsGoldAccountDeal ? 0m : Amount;
            // Per-piece labor is stored only for per-piece items; other items store 0 for it. The
            // piece count is stored as at least 1.
            var item = new PurchaseItemInput(
                ItemType,
                Karat,
                purity,
                Weight,
                itemAmount,
                effectiveLabor,
                LaborCurrency,
                isPerPiece,
                PieceCount > 0 ? PieceCount : 1,
                isPerPiece ? PieceLaborCost : 0m);

            // The collection change re-raises CanChangeInvoiceCurrency. RecalculateTotals then
            // refreshes every total, and the entry fields are cleared for the next item.
            Items.Add(item);
            RecalculateTotals();
            ResetItemEntry();
        }

        /// <summary>
        /// Generates RemoveItemCommand. A null parameter does nothing; otherwise the item is
        /// removed and the totals are recalculated.
        /// </summary>
        [RelayCommand]
        private void RemoveItem(PurchaseItemInput item)
        {
            if (item != null)
            {
                Items.Remove(item);
                RecalculateTotals();
            }
        }

        /// <summary>
        /// The filter for RecentPurchasesView. Blank filter text shows every invoice. Anything that
        /// is not a PurchaseInvoiceDto is hidden.
        /// </summary>
        private bool FilterRecentPurchases(object obj)
        {
            if (obj is not PurchaseInvoiceDto invoice) return false;
            if (string.IsNullOrWhiteSpace(RecentPurchasesFilterText)) return true;

            var query = RecentPurchasesFilterText.Trim();
            // Text fields match case-insensitively. The amount and weight match as formatted with
            // the current culture; for example, an amount of 1250000 shown as "1,250,000" matches
            // "250".
            return (invoice.InvoiceNumber?.Contains(query, StringComparison.OrdinalIgnoreCase) == true)
                || (invoice.SupplierName?.Contains(query, StringComparison.OrdinalIgnoreCase) == true)
                || (invoice.InvoiceCurrency?.Contains(query, StringComparison.OrdinalIgnoreCase) == true)
                || invoice.TotalAmount.ToString("N0").Contains(query)
                || invoice.TotalWeight.ToString("N3").Contains(query);
        }

        [ObservableProperty]
        private string _recentPurchasesFilterText = string.Empty;

        /// <summary>
        /// The view caches its filtered result, so a change to the text must call Refresh. Before
        /// the first load the view is null and nothing happens.
        /// </summary>
        partial void OnRecentPurchasesFilterTextChanged(string value)
        {
            RecentPurchasesView?.Refresh();
        }

        /// <summary>
        /// Generates SavePurchaseCommand, enabled only for admins. It saves a new invoice, or
        /// updates the one loaded for editing, depending on IsEditing.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
        private async Task SavePurchaseAsync()
        {
            // Checks run in this order: attribute validation, a supplier is chosen, at least one
            // item, then the labor payment split. Each failure shows a message and stops before
            // anything is sent.
            ValidateAllProperties();
            if (HasErrors)
            {
                System.Windows.MessageBox.Show("يرجى التأكد من جميع المدخلات وإصلاح الأخطاء المحددة.", "بيانات غير صالحة", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            if (SelectedSupplier == null)
            {
                System.Windows.MessageBox.Show("يرجى اختيار مورد أولاً.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            if (Items.Count == 0)
            {
                System.Windows.MessageBox.Show("يرجى إضافة عناصر للفاتورة أولاً.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Phase G.2: حساب الدفع النقدي المسموح للأجور والتحقق من المصروفات النقدية
            LaborPayment.SetTotals(TotalChargesIQD, TotalChargesUSD);
            // The totals are pushed into LaborPayment again so its Error reflects the current
            // labor totals before it is checked. A non-null Error blocks the save.
            if (LaborPayment.Error != null)
            {
                System.Windows.MessageBox.Show(LaborPayment.Error, "دفع أجور الصياغة", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Fetched here so the later print step has the store name, phone and logo.
                var settings = await _mediator.Send(new GetSystemSettingsQuery());

                // لا نعيد حساب مكافئ العيار من سعر الغرام هنا: سعر الغرام المعروض للعيار
                // المطلوب معلوم مباشرة (بالدينار/الدولار) ولا ينبغي تحويل أي عملة.
                var itemsWithPurity = new List<PurchaseItemInput>();
                // The items are rebuilt with purity taken fresh from GoldHelper. For gold-account
                // deals the cash amount is forced to 0, whatever the stored items hold.
                foreach (var i in Items)
                {
                    // Uses GetPurity rather than TryGetPurity. AddItem already rejected
                    // unsupported karats, and edited invoices come with their own karats.
                    var itemPurity = GoldHelper.GetPurity(i.Karat);
                    // في فواتير الذهب لا تُجمع قيمة رأس المال النقدي (Amount) في الإجمالي
                    var itemAmt = IsGoldAccountDeal ? 0m : i.Amount;
                    itemsWithPurity.Add(new PurchaseItemInput(
                        i.ItemType,
                        i.Karat,
                        itemPurity,
                        i.Weight,
                        itemAmt,
                        i.LaborCost,
                        i.LaborCurrency,
                        i.IsPerPieceLabor,
                        i.PieceCount,
                        i.PieceLaborCost
                    ));
                }

                // حساب الإجمالي المبسط حصراً (الوزن والمبلغ فقط)
                var totalItemWeight = Items.Sum(i => i.Weight);
                // For cash deals this is the average price per gram: items of 950000 for 10 g and
                // 480000 for 5 g give 1430000 / 15 = 95333.333. Gold-account deals send 0, and a
                // zero total weight sends GoldRate.
                var totalItemAmount = IsGoldAccountDeal
                    ? 0m
                    : (totalItemWeight > 0
                        ? Math.Round(Items.Sum(i => i.Amount) / totalItemWeight, 3)
                        : GoldRate);

                // Phase G.2: مصروفات الفاتورة
                var expensesList = Expenses.ToList();

                // Both commands return a string that is later used to look up the invoice by
                // number for printing.
                string newInvoiceId;
                // Edit mode also needs a stored id. IsEditing without an id falls through to
                // creating a new invoice.
                if (IsEditing && _editingInvoiceId.HasValue)
                {
                    // --- إجراء تحديث الفاتورة الموجودة (Edit Mode) ---
                    var command = new UpdatePurchaseInvoiceCommand(
                        _editingInvoiceId.Value,
                        SelectedSupplier.Id,
                        SelectedSupplier.Name,
                        InvoiceCurrency,
                        totalItemAmount,
                        Notes,
                        itemsWithPurity,
                        PaidAmountIQD,
                        PaidAmountUSD,
                        PaidAmountGold,
                        PaidGoldKarat,
                        DealType,
                        expensesList,
                        LaborPayment.PaidIQD,
                        LaborPayment.PaidUSD);

                    // The update command sends the same payment, expense and labor-payment values
                    // as a create, plus the id of the invoice being edited.
                    newInvoiceId = await _mediator.Send(command);

                    // The notification uses HTML-style bold and code tags and reports the
                    // on-screen totals, read before ResetToNewMode clears them.
                    var telegramMsg = $"✅ <b>تم تحديث فاتورة شراء</b>\n" +
                                      $"المورد: <b>{SelectedSupplier.Name}</b>\n" +
                                      $"نوع التعامل: <b>{SelectedDealType}</b>\n" +
                                      $"إجمالي الوزن القائم: <code>{TotalWeight:N3}g</code>\n" +
                                      $"الذهب الخالص (24K): <code>{TotalPureWeight:N3}g</code>\n" +
                                      $"الإجمالي: <code>{TotalAmount:N2} {InvoiceCurrency}</code>\n" +
                                      $"المدفوع: <code>{PaidAmountIQD:N0} د.ع</code> | <code>{PaidAmountUSD:N2} $</code> | <code>{PaidAmountGold:N3}g ({PaidGoldKarat}K)</code>";
                    // The notification is sent through TrySendTelegramAsync, which swallows any
                    // failure, so the invoice stays saved even if the message is not sent.
                    await TrySendTelegramAsync(telegramMsg);

                    System.Windows.MessageBox.Show($"تم تحديث الفاتورة بنجاح.", "تحديث", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
                else
                {
                    // --- إجراء حفظ فاتورة جديدة (Create Mode) ---
                    var command = new CreatePurchaseInvoiceCommand(
                        SelectedSupplier.Id,
                        SelectedSupplier.Name,
                        InvoiceCurrency,
                        totalItemAmount,
                        Notes,
                        itemsWithPurity,
                        PaidAmountIQD,
                        PaidAmountUSD,
                        PaidAmountGold,
                        PaidGoldKarat,
                        DealType,
                        expensesList,
                        LaborPayment.PaidIQD,
                        LaborPayment.PaidUSD);

                    // The create path shows no separate success box. The print question below
                    // states that the save succeeded.
                    newInvoiceId = await _mediator.Send(command);
                    var telegramMsg = $"✅ <b>تم تسجيل فاتورة شراء جديدة</b>\n" +
                                      $"المورد: <b>{SelectedSupplier.Name}</b>\n" +
                                      $"نوع التعامل: <b>{SelectedDealType}</b>\n" +
                                      $"إجمالي الوزن القائم: <code>{TotalWeight:N3}g</code>\n" +
                                      $"الذهب الخالص (24K): <code>{TotalPureWeight:N3}g</code>\n" +
                                      $"الإجمالي: <code>{TotalAmount:N2} {InvoiceCurrency}</code>\n" +
                                      $"المدفوع: <code>{PaidAmountIQD:N0} د.ع</code> | <code>{PaidAmountUSD:N2} $</code> | <code>{PaidAmountGold:N3}g ({PaidGoldKarat}K)</code>";
                    await TrySendTelegramAsync(telegramMsg);
                }

                // Both paths reach this question. In edit mode the user first sees the update
                // confirmation and then this prompt.
                if (System.Windows.MessageBox.Show("تم حفظ الفاتورة بنجاح. هل تريد طباعة الفاتورة؟", "تأكيد الطباعة", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question)
                    == System.Windows.MessageBoxResult.Yes)
                {
                    try
                    {
                        // استرجاع الفاتورة الفعلية باستخدام رقمها للحصول على بياناتها كاملة
                        var savedInvoice = await _mediator.Send(new GetPurchaseInvoiceByNumberQuery(newInvoiceId));
                        // The saved invoice is printed when found. If the lookup by number returns
                        // null, a second print overload is used with the on-screen values and
                        // settings, with fallback text when the store name or phone is missing.
                        if (savedInvoice != null)
                        {
                            _printService.PrintPurchaseInvoice(savedInvoice, settings, true);
                        }
                        else
                        {
                            _printService.PrintPurchaseInvoice(
                                newInvoiceId, 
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
                                settings.StoreLogoBase64);
                        }
                    }
                    catch (Exception pEx)
                    {
                        // A print failure is reported on its own and does not stop the reset and
                        // reload that follow, since the invoice is already saved.
                        System.Windows.MessageBox.Show(Helpers.UserErrorMessages.From(pEx, "PurchaseEntry.Print"), "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    }
                }

                // The form is cleared and the data reloaded only after a successful save. Any
                // exception before this point leaves the entered data on screen for another try.
                ResetToNewMode();
                // Awaited here, unlike in the constructor, so suppliers and the recent list are
                // fresh before the command finishes.
                await InitializeAsync();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(Helpers.UserErrorMessages.From(ex), "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Any exception from the Telegram service is caught and ignored.
        /// </summary>
        private async Task TrySendTelegramAsync(string text)
        {
            try
            {
                await _telegramBotService.SendMessageAsync(text);
            }
            catch
            {
                // الإخطار عبر تيليجرام لا يجوز أن يُفشل حفظ الفاتورة
            }
        }

        /// <summary>
        /// Loads a stored invoice into the form and switches to edit mode. The next save then sends
        /// an update for that invoice id.
        /// </summary>
        private async Task EditPurchaseAsync(PurchaseInvoiceDto target)
        {
            if (target == null)
            {
                System.Windows.MessageBox.Show("يرجى اختيار فاتورة للتعديل.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The invoice is fetched again by id, so the form gets the full stored record
                // rather than the row shown in the list.
                var invoice = await _mediator.Send(new GetPurchaseInvoiceByIdQuery(target.Id));
                if (invoice == null)
                {
                    System.Windows.MessageBox.Show("الفاتورة غير موجودة.", "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }

                // Setting IsEditing changes the save button text through OnIsEditingChanged.
                IsEditing = true;
                _editingInvoiceId = invoice.Id;

                // تحميل البيانات المفلترة في العرض
                SelectedSupplier = Suppliers.FirstOrDefault(s => s.Name == invoice.SupplierName);
                // The supplier is matched by name. If no supplier has that exact name, the
                // selection is null and saving asks for a supplier.
                InvoiceCurrency = invoice.InvoiceCurrency;
                GoldRate = invoice.GoldRate;
                Notes = invoice.Notes;
                PaidAmountIQD = invoice.PaidAmountIQD;
                PaidAmountUSD = invoice.PaidAmountUSD;
                // Prefers the purchase-time gold payment when the invoice has one, and falls back
                // to PaidAmountGold when it is null.
                PaidAmountGold = invoice.PurchaseTimePaidGold ?? invoice.PaidAmountGold;
                PaidGoldKarat = invoice.PaidGoldKarat;
                // A blank stored deal type loads as a gold-account deal. Going through the
                // DealType setter applies its side effects, such as zeroing the price for gold
                // deals.
                DealType = !string.IsNullOrEmpty(invoice.DealType) ? invoice.DealType : DealTypeGoldAccount;
                // SelectedDealType has no setter side effects of its own. This assignment routes
                // through the DealType setter again, which does nothing when the code is
                // unchanged.
                SelectedDealType = DealType == DealTypeCash ? DealTypeCashText : DealTypeGoldAccountText;

                // Phase H.16 Fix: تهيئة أعلام العملة المزدوجة عند تحميل الفاتورة
                if (DealType == DealTypeGoldAccount)
                {
                    // إذا كانت فاتورة ذهب وفيها مدفوع نقدي، فعّل إمكانية الدفع النقدي
                    if (PaidAmountIQD > 0 || PaidAmountUSD > 0)
                    {
                        _enableCashPaymentInGoldDeal = true;
                        OnPropertyChanged(nameof(EnableCashPaymentInGoldDeal));
                    }
                }
                // These flags are only switched on here, so the optional payment column shows for
                // stored amounts. ResetToNewMode is what switches them off.
                if (DealType == DealTypeCash)
                {
                    // إذا كانت فاتورة نقدية وفيها مدفوع ذهب، فعّل إمكانية الدفع بالذهب
                    if (PaidAmountGold > 0)
                    {
                        _enableGoldPaymentInCashDeal = true;
                        OnPropertyChanged(nameof(EnableGoldPaymentInCashDeal));
                    }
                }
                // Raised unconditionally, because the paid amounts loaded above may change column
                // visibility even when no flag changed.
                OnPropertyChanged(nameof(IsCashPaymentVisible));
                OnPropertyChanged(nameof(IsGoldPaymentVisible));
                OnPropertyChanged(nameof(CashColumnWidth));
                OnPropertyChanged(nameof(GoldColumnWidth));

                // The entry fields are cleared first. Items are loaded after DealType is set, so
                // the gold-deal zeroing in the DealType setter does not touch the stored item
                // amounts.
                ResetItemEntry();
                Items.Clear();
                // Items keep the purity stored on the invoice. The totals are not recalculated in
                // this loop but by LoadChargesForEdit below.
                foreach (var i in invoice.Items)
                {
                    GoldHelper.GetPurity(i.Karat);
                    var itemInput = new PurchaseItemInput(i.ItemType, i.Karat, i.Purity, i.Weight, i.Amount, i.LaborCost, i.LaborCurrency, i.IsPerPieceLabor, i.PieceCount, i.PieceLaborCost);
                    Items.Add(itemInput);
                }

                // Phase G.2: تحميل المصروفات والأجور
                LoadChargesForEdit(invoice);

                // ShowGoldDealCashOption depends on both the paid amounts and the deal type, which
                // have just changed.
                OnPropertyChanged(nameof(ShowGoldDealCashOption));

                System.Windows.MessageBox.Show($"تم تحميل الفاتورة {invoice.InvoiceNumber} للتعديل.", "تعديل", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(Helpers.UserErrorMessages.From(ex, "PurchaseEntry.LoadInvoice"), "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Phase G.2: تحميل المصروفات والأجور من الفاتورة القائمة للتعديل
        /// </summary>
        public void LoadChargesForEdit(PurchaseInvoiceDto invoice)
        {
            // Rebuilds the expense list from the invoice, tagging each entry with the same
            // "ShopExpense" category that AddExpense uses.
            Expenses.Clear();
            if (invoice.Expenses != null)
            {
                foreach (var exp in invoice.Expenses)
                {
                    Expenses.Add(new PurchaseExpenseInput(exp.ExpenseType, exp.Description, exp.Amount, exp.Currency, exp.PaidToParty, "ShopExpense"));
                }
            }
            // Must run after the items are loaded, because the charge totals below are sums of
            // item labor.
            RecalculateTotals();

            // The stored labor payments are capped at the recalculated totals. For example, IQD
            // labor of 40000 with 50000 recorded as paid loads as 40000.
            LaborPayment.Load(TotalChargesIQD, TotalChargesUSD,
                Math.Min(invoice.EffectiveLaborPaidIQD, TotalChargesIQD),
                Math.Min(invoice.EffectiveLaborPaidUSD, TotalChargesUSD));
        }

        /// <summary>
        /// Prints a past invoice from the recent list without changing the form. The invoice and
        /// settings are fetched fresh for each print.
        /// </summary>
        private async Task PrintPurchaseAsync(PurchaseInvoiceDto target)
        {
            if (target == null)
            {
                System.Windows.MessageBox.Show("يرجى اختيار فاتورة للطباعة.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            try
            {
                var invoice = await _mediator.Send(new GetPurchaseInvoiceByIdQuery(target.Id));
                if (invoice == null)
                {
                    System.Windows.MessageBox.Show("الفاتورة غير موجودة.", "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }

                var settings = await _mediator.Send(new GetSystemSettingsQuery());
                _printService.PrintPurchaseInvoice(invoice, settings, true);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(Helpers.UserErrorMessages.From(ex, "PurchaseEntry.Print"), "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Failures are not caught here. They reach the caller's try/catch in InitializeAsync or
        /// DeletePurchaseAsync.
        /// </summary>
        private async Task LoadRecentPurchasesAsync()
        {
            // Passes null for all three query arguments.
            var invoices = await _mediator.Send(new GetPurchaseInvoicesQuery(null, null, null));
            RecentPurchases = new ObservableCollection<PurchaseInvoiceDto>(invoices);
            // The default view of the new collection is taken each time, so the filter must be
            // attached again below.
            RecentPurchasesView = System.Windows.Data.CollectionViewSource.GetDefaultView(RecentPurchases);
            RecentPurchasesView.Filter = FilterRecentPurchases;
        }

        /// <summary>
        /// Deletes the chosen invoice after a Yes/No confirmation, then reloads the recent list.
        /// </summary>
        private async Task DeletePurchaseAsync(PurchaseInvoiceDto target)
        {
            if (target == null)
            {
                System.Windows.MessageBox.Show("يرجى اختيار فاتورة للحذف.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            var confirmation = System.Windows.MessageBox.Show($"هل أنت متأكد من حذف فاتورة الشراء رقم ({target.InvoiceNumber})؟\n\nسيتم إلغاء أثرها المحاسبي والمخزني بالكامل وفق الأصول.", "تأكيد حذف الفاتورة", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
            if (confirmation != System.Windows.MessageBoxResult.Yes)
                return;

            try
            {
                // Only runs after the user answers Yes. Any other answer returns before anything
                // is sent.
                await _mediator.Send(new DeletePurchaseInvoiceCommand(target.Id));

                // إذا كنا في وضع التعديل لهذه الفاتورة التي تم حذفها، نقوم بالعودة لوضع الجديد تلقائياً
                if (IsEditing && _editingInvoiceId == target.Id)
                {
                    // If the deleted invoice is the one being edited, the form is cleared, so a
                    // later save cannot send an update for an id that no longer exists.
                    ResetToNewMode();
                }

                await LoadRecentPurchasesAsync();
                System.Windows.MessageBox.Show($"تم حذف فاتورة الشراء رقم ({target.InvoiceNumber}) بنجاح وعكس قيودها.", "تم الحذف", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Unlike the other handlers, this one shows the raw exception message.
                System.Windows.MessageBox.Show(ex.Message, "تعذر حذف الفاتورة", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Always equals the sum of item weights once RecalculateTotals has run.
        /// </summary>
        [ObservableProperty]
        private decimal _totalWeight;

        [ObservableProperty]
        private decimal _totalAmount;

        /// <summary>
        /// Set to 0 by every RecalculateTotals call.
        /// </summary>
        [ObservableProperty]
        private decimal _secondaryAmount;

        /// <summary>
        /// The codes stored in _dealType and sent with the save command.
        /// </summary>
        public const string DealTypeGoldAccount = "GoldAccount";
        public const string DealTypeCash = "Cash";

        /// <summary>
        /// The display strings for the two deal types. They must stay equal to the DealTypes
        /// entries for the picker binding to work.
        /// </summary>
        public const string DealTypeGoldAccountText = "شراء على حساب الذهب";
        public const string DealTypeCashText = "شراء نقدي";

        /// <summary>
        /// A display-text view of DealType. Any text other than the cash text, including null,
        /// selects the gold-account deal.
        /// </summary>
        public string SelectedDealType
        {
            get => _dealType == DealTypeCash ? DealTypeCashText : DealTypeGoldAccountText;
            set => DealType = value == DealTypeCashText ? DealTypeCash : DealTypeGoldAccount;
        }

        // Phase G.2: unified labor payment selection (count / IQD / USD)
        private Helpers.LaborPaymentSelection _laborPayment;
        /// <summary>
        /// Created on first access. It also subscribes to the object's own changes, so edits to the
        /// IQD or USD labor paid update the outflow and debt figures here.
        /// </summary>
        public Helpers.LaborPaymentSelection LaborPayment
        {
            get
            {
                if (_laborPayment == null)
                {
                    _laborPayment = new Helpers.LaborPaymentSelection();
                    // Only PaidIQD and PaidUSD changes are passed on. Other properties of the
                    // selection raise nothing on this view model.
                    _laborPayment.PropertyChanged += (_, e) =>
                    {
                        if (e.PropertyName == nameof(Helpers.LaborPaymentSelection.PaidIQD)
                            || e.PropertyName == nameof(Helpers.LaborPaymentSelection.PaidUSD))
                        {
                            OnPropertyChanged(nameof(TotalCashOutflowIQD));
                            OnPropertyChanged(nameof(TotalCashOutflowUSD));
                            OnPropertyChanged(nameof(SupplierRemainingDebtIQD));
                            OnPropertyChanged(nameof(SupplierRemainingDebtUSD));
                            OnPropertyChanged(nameof(RemainingAmountIQD));
                            OnPropertyChanged(nameof(RemainingAmountUSD));
                        }
                    };
                }
                return _laborPayment;
            }
        }

        // === أعلام العملة المزدوجة في الشراء على حساب الذهب ===
        // يتحكم فيها المستخدم عبر أزرار -/+ في الواجهة
        private bool _enableCashPaymentInGoldDeal = false;
        /// <summary>
        /// Off by default. A set flag keeps the optional payment column visible even when its
        /// amounts are zero.
        /// </summary>
        private bool _enableGoldPaymentInCashDeal = false;

        // === دوال إظهار عمود الدفع النقدي في الشراء على حساب الذهب ===
        public bool ShowGoldDealCashOption =>
            IsGoldAccountDeal && (PaidAmountIQD > 0 || PaidAmountUSD > 0 || EnableCashPaymentInGoldDeal);

        /// <summary>
        /// Confirmation hook for destructive deal-type transitions — a host (the purchase window)
        /// may assign its own dialog; when unset, a Yes/No message box is shown.
        /// </summary>
        public static Func<string, string, bool>? ConfirmationHandler { get; set; }

        /// <summary>
        /// A host handler, when set, is called with the title first and the message second, the
        /// reverse of this method's own parameters. Without a handler, the result is true only for
        /// a Yes click.
        /// </summary>
        private static bool Confirm(string message, string title)
        {
            // ConfirmationHandler is static, so one assigned handler applies to every instance of
            // this view model.
            return ConfirmationHandler is not null
                ? ConfirmationHandler(title, message)
                : System.Windows.MessageBox.Show(message, title, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question)
                    == System.Windows.MessageBoxResult.Yes;
        }

        /// <summary>
        /// Controls the optional cash payment in a gold-account deal. Turning it off with cash
        /// amounts recorded asks the user to confirm zeroing them.
        /// </summary>
        public bool EnableCashPaymentInGoldDeal
        {
            get => _enableCashPaymentInGoldDeal;
            set
            {
                // Repeating the same value does nothing, so a binding echo cannot trigger the
                // prompt.
                if (_enableCashPaymentInGoldDeal == value) return;
                
                // عند الإلغاء، صفّر المبالغ النقدية المدفوعة
                if (!value && (PaidAmountIQD > 0 || PaidAmountUSD > 0))
                {
                    // Builds the amount text for the prompt: both currencies when both are above
                    // zero, otherwise just the non-zero one.
                    var iqdStr = PaidAmountIQD > 0 && PaidAmountUSD > 0 ? $"{PaidAmountIQD:N0} د.ع و {PaidAmountUSD:N2} $" : PaidAmountIQD > 0 ? $"{PaidAmountIQD:N0} د.ع" : $"{PaidAmountUSD:N2} $";
                    var res = Confirm($"توجد مبالغ مدفوعة نقدياً مسجلة ({iqdStr}).\nهل تريد تصفيرها وإخفاء حقول الدفع النقدي؟\n(اختيار 'لا' سيبقي المبالغ ظاهرة)", "تأكيد إخفاء الدفع النقدي");
                    if (!res)
                    {
                        // إشارة للـ UI بأن الخاصية بقيت كما كانت (true)
                        OnPropertyChanged(nameof(EnableCashPaymentInGoldDeal));
                        // The user refused, so the flag stays on. The notification above makes a
                        // two-way bound toggle switch back to checked.
                        return;
                    }
                    // Zeroing through the properties runs their change handlers, so the
                    // remaining-debt and visibility figures update before the flag changes.
                    PaidAmountIQD = 0;
                    PaidAmountUSD = 0;
                }
                
                _enableCashPaymentInGoldDeal = value;
                OnPropertyChanged(nameof(EnableCashPaymentInGoldDeal));
                OnPropertyChanged(nameof(IsCashPaymentVisible));
                OnPropertyChanged(nameof(CashColumnWidth));
            }
        }

        /// <summary>
        /// Mirrors EnableCashPaymentInGoldDeal for a gold payment in a cash deal, confirming before
        /// zeroing a non-zero gold amount.
        /// </summary>
        public bool EnableGoldPaymentInCashDeal
        {
            get => _enableGoldPaymentInCashDeal;
            set
            {
                if (_enableGoldPaymentInCashDeal == value) return;
                
                // عند الإلغاء، صفّر مبلغ الذهب المدفوع
                if (!value && PaidAmountGold > 0)
                {
                    // Shows the recorded gold weight and its karat, so the user knows what would
                    // be cleared.
                    var res = Confirm($"يوجد تسديد ذهب مسجل بقيمة ({PaidAmountGold:N3} غرام عيار {PaidGoldKarat}).\nهل تريد تصفيره وإخفاء حقل تسديد الذهب؟\n(اختيار 'لا' سيبقي المبلغ ظاهراً)", "تأكيد إخفاء تسديد الذهب");
                    if (!res)
                    {
                        OnPropertyChanged(nameof(EnableGoldPaymentInCashDeal));
                        return;
                    }
                    // Runs OnPaidAmountGoldChanged, which refreshes the due-gold and gold-column
                    // properties.
                    PaidAmountGold = 0;
                }
                
                _enableGoldPaymentInCashDeal = value;
                OnPropertyChanged(nameof(EnableGoldPaymentInCashDeal));
                OnPropertyChanged(nameof(IsGoldPaymentVisible));
                OnPropertyChanged(nameof(GoldColumnWidth));
            }
        }

        /// <summary>
        /// Cash deals always show the cash columns. Gold-account deals show them when the flag is
        /// on or any cash amount is above zero.
        /// </summary>
        public bool IsCashPaymentVisible => IsCashDeal || EnableCashPaymentInGoldDeal || PaidAmountIQD > 0 || PaidAmountUSD > 0;
        /// <summary>
        /// The mirror rule for gold: gold-account deals always show the gold payment field; cash
        /// deals show it when the flag is on or gold was paid.
        /// </summary>
        public bool IsGoldPaymentVisible => IsGoldAccountDeal || EnableGoldPaymentInCashDeal || PaidAmountGold > 0;

        /// <summary>
        /// The grid column widths: one star when visible, zero width when hidden, which collapses
        /// the column.
        /// </summary>
        public System.Windows.GridLength CashColumnWidth =>
            IsCashPaymentVisible ? new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) : new System.Windows.GridLength(0);

        public System.Windows.GridLength GoldColumnWidth =>
            IsGoldPaymentVisible ? new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) : new System.Windows.GridLength(0);

        /// <summary>
        /// Changing the deal type switches the pricing mode, turns on the optional payment for any
        /// amounts already recorded, re-raises every dependent flag and recalculates the totals.
        /// </summary>
        public string DealType
        {
            get => _dealType;
            set
            {
                // Setting the same code again has no effect, so ResetToNewMode on a form already
                // in gold-account mode changes nothing here.
                if (_dealType != value)
                {
                    _dealType = value;
                    // Phase H.16: Smart default for dual-currency selector
                    if (_dealType == DealTypeGoldAccount)
                    {
                        // Switching to Gold Account: enable cash payment if there are cash amounts
                        if (PaidAmountIQD > 0 || PaidAmountUSD > 0)
                        {
                            // The flag is set directly so that recorded cash amounts stay visible
                            // without a prompt.
                            _enableCashPaymentInGoldDeal = true;
                            OnPropertyChanged(nameof(EnableCashPaymentInGoldDeal));
                        }
                        // في شراء الذهب لا تُؤخذ أيّ تكلفة نقدية من أسعار الصرف:
                        // السعر/الغرام = 0، والمبلغ = 0
                        PricePerGram = 0m;
                        // PricePerGram = 0 already zeroes Amount through RecalculateAmount.
                        // Setting Amount here makes sure the entry field reads 0.
                        Amount = 0m;
                        // البنود الموجودة: يُصفَّر مبلغها النقدي
                        for (int idx = 0; idx < Items.Count; idx++)
                        {
                            // Items whose amount is already zero are left as they are. The others
                            // are replaced at the same index with amount 0, keeping their
                            // selection state.
                            var old = Items[idx];
                            // Replacing by index raises a collection change, so the list view
                            // refreshes the changed row.
                            if (old.Amount != 0)
                                Items[idx] = new PurchaseItemInput(
                                    old.ItemType, old.Karat, old.Purity, old.Weight, 0m,
                                    old.LaborCost, old.LaborCurrency, old.IsPerPieceLabor,
                                    old.PieceCount, old.PieceLaborCost) { IsSelected = old.IsSelected };
                        }
                    }
                    else if (_dealType == DealTypeCash)
                    {
                        // Not awaited. The cash price arrives later and, through PricePerGram,
                        // fills in Amount for the item being entered.
                        _ = RefreshPricePerGramAsync();
                        // Switching to Cash: enable gold payment if there is gold amount
                        if (PaidAmountGold > 0)
                        {
                            _enableGoldPaymentInCashDeal = true;
                            OnPropertyChanged(nameof(EnableGoldPaymentInCashDeal));
                        }
                    }
                    // The notifications are raised after the field and any item changes are in
                    // place, so bound views read consistent values.
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(SelectedDealType));
                    OnPropertyChanged(nameof(IsGoldAccountDeal));
                    OnPropertyChanged(nameof(IsCashDeal));
                    OnPropertyChanged(nameof(ShowGoldDealCashOption));
                    OnPropertyChanged(nameof(IsCashPaymentVisible));
                    OnPropertyChanged(nameof(IsGoldPaymentVisible));
                    OnPropertyChanged(nameof(CashColumnWidth));
                    OnPropertyChanged(nameof(GoldColumnWidth));
                    // Item amounts may have just been zeroed, and TotalAmount depends on the deal
                    // type, so every total is refreshed.
                    RecalculateTotals();
                }
            }
        }

        /// <summary>
        /// Compares against the stored code. ResetToNewMode and EditPurchaseAsync both make sure a
        /// code is set.
        /// </summary>
        public bool IsGoldAccountDeal => DealType == DealTypeGoldAccount;
        public bool IsCashDeal => DealType == DealTypeCash;

        // Phase H.17: Pure gold weight (24K equivalent) for the selected item
        public decimal PureWeight
        {
            get
            {
                // Zero or negative weight or karat gives 0, so no purity lookup is needed.
                if (Weight <= 0 || Karat <= 0) return 0m;

                // If TryGetPurity rejects the karat, 875 is used as the purity, the same fallback
                // PaidPureGoldWeight uses.
                decimal purity = GoldHelper.TryGetPurity(Karat, out var p) ? p : 875m;
                return GoldHelper.To24kEquivalent(Weight, purity);
            }
        }

        // Phase H.17: Total accumulated pure gold weight for all items in invoice
        public decimal TotalPureWeight => Items.Sum(i => i.PureWeight);

        // Phase H.17: Uniform labor distribution (توزيع الأجرة الموحدة)
        private bool _isUniformLaborVisible;

        /// <summary>
        /// Toggled by ToggleUniformLaborCommand. Nothing else in this class reads it.
        /// </summary>
        public bool IsUniformLaborVisible
        {
            get => _isUniformLaborVisible;
            set
            {
                if (_isUniformLaborVisible != value)
                {
                    _isUniformLaborVisible = value;
                    OnPropertyChanged();
                }
            }
        }

        private RelayCommand? _toggleUniformLaborCommand;
        /// <summary>
        /// Built on first access and cached, so the binding always gets the same command instance.
        /// </summary>
        public IRelayCommand ToggleUniformLaborCommand =>
            _toggleUniformLaborCommand ??= new RelayCommand(() => IsUniformLaborVisible = !IsUniformLaborVisible);

        /// <summary>
        /// The three modes ApplyUniformLabor handles. Per gram is the default selection.
        /// </summary>
        public List<string> UniformLaborTypes { get; } = new()
        {
            LaborTypePerGram,
            LaborTypePerPiece,
            LaborTypeDistributed
        };

        /// <summary>
        /// Compared by ApplyUniformLabor against the labor-type constants. Any value other than the
        /// distributed or per-piece constant is treated as per-gram.
        /// </summary>
        private string _selectedUniformLaborType = LaborTypePerGram;

        public string SelectedUniformLaborType
        {
            get => _selectedUniformLaborType;
            set
            {
                if (_selectedUniformLaborType != value)
                {
                    _selectedUniformLaborType = value;
                    OnPropertyChanged();
                }
            }
        }

        private decimal _uniformLaborCost;

        /// <summary>
        /// The uniform cost: a rate for per-gram or per-piece modes, or a whole sum to split for
        /// the distributed mode. ResetToNewMode sets it back to 0.
        /// </summary>
        public decimal UniformLaborCost
        {
            get => _uniformLaborCost;
            set
            {
                if (_uniformLaborCost != value)
                {
                    _uniformLaborCost = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Written onto every item ApplyUniformLabor changes, so it decides which labor total (IQD
        /// or USD) those items count towards.
        /// </summary>
        private string _uniformLaborCurrency = "USD";

        public string UniformLaborCurrency
        {
            get => _uniformLaborCurrency;
            set
            {
                if (_uniformLaborCurrency != value)
                {
                    _uniformLaborCurrency = value;
                    OnPropertyChanged();
                }
            }
        }

        private RelayCommand? _applyUniformLaborCommand;
        /// <summary>
        /// Cached like the toggle command.
        /// </summary>
        public IRelayCommand ApplyUniformLaborCommand =>
            _applyUniformLaborCommand ??= new RelayCommand(ApplyUniformLabor);

        /// <summary>
        /// Message-notification hook — a host (the purchase window) may assign its own
        /// dialog; when unset, a message box is shown.
        /// </summary>
        public static Action<string, string>? MessageNotificationHandler { get; set; }

        /// <summary>
        /// A host handler, when set, gets the title first and the message second, and never sees
        /// the icon. Without a handler, a message box with the given icon is shown.
        /// </summary>
        private static void ShowNotification(
            string message, string title,
            System.Windows.MessageBoxImage icon = System.Windows.MessageBoxImage.Information)
        {
            if (MessageNotificationHandler is not null)
            {
                // MessageNotificationHandler is static and shared across instances, like
                // ConfirmationHandler.
                MessageNotificationHandler(title, message);
                return;
            }
            System.Windows.MessageBox.Show(message, title,
                System.Windows.MessageBoxButton.OK, icon);
        }

        /// <summary>
        /// Applies one labor value to the selected items, or to all items if none are selected. It
        /// then replaces each changed item in place and recalculates the totals.
        /// </summary>
        private void ApplyUniformLabor()
        {
            // Both checks return before any item is changed.
            if (Items.Count == 0)
            {
                ShowNotification("لا توجد أصناف في الفاتورة لتطبيق الأجرة الموحدة عليها.", "تنبيه", System.Windows.MessageBoxImage.Warning);
                return;
            }

            // A zero or negative cost is rejected in every mode.
            if (UniformLaborCost <= 0)
            {
                ShowNotification("يرجى إدخال قيمة أجرة صالحة أكبر من صفر.", "تنبيه", System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Get selected items, or all items if none are selected
            var selectedItems = Items.Where(i => i.IsSelected).ToList();
            // Copies are taken, so replacing entries in Items during the loops below does not
            // disturb the loops.
            var targetItems = selectedItems.Count > 0 ? selectedItems : Items.ToList();

            // The distributed mode splits one total across the items in proportion to their piece
            // counts. It rounds each share and then adds or removes whole units so the shares add
            // up to exactly the entered total.
            if (SelectedUniformLaborType == LaborTypeDistributed)
            {
                // Distributed total labor among target items based on piece counts
                int totalCount = 0;
                // A piece count of zero or below counts as 1, the same rule AddItem uses.
                foreach (var item in targetItems)
                    totalCount += (item.PieceCount > 0 ? item.PieceCount : 1);

                // Every item contributes at least 1, so with a non-empty target list this total
                // cannot be zero.
                if (totalCount == 0)
                {
                    ShowNotification("عدد القطع للأصناف المحددة غير صالح للتوزيع.", "تنبيه", System.Windows.MessageBoxImage.Warning);
                    return;
                }

                // A whole IQD amount splits into whole dinars. Any USD amount, or an IQD amount
                // with a fraction, splits to 2 decimal places.
                var decimalPlaces = (UniformLaborCurrency == "IQD" && decimal.Floor(UniformLaborCost) == UniformLaborCost) ? 0 : 2;
                // The smallest unit of the chosen precision, used to move the rounding difference
                // one unit at a time.
                var oneUnit = decimalPlaces == 0 ? 1.0m : 0.01m;
                // scaled holds each item's rounded share. residues records how much each share
                // lost or gained in rounding, with its index.
                var scaled = new decimal[targetItems.Count];
                decimal roundedSum = 0;
                var residues = new (int Index, decimal Residue)[targetItems.Count];
                for (int j = 0; j < targetItems.Count; j++)
                {
                    var item = targetItems[j];
                    int count = item.PieceCount > 0 ? item.PieceCount : 1;
                    // Example: cost 100 IQD over three single-piece items gives each a raw share
                    // of 33.333….
                    decimal ratio = (decimal)count / totalCount;
                    decimal raw = UniformLaborCost * ratio;
                    // Uses banker's rounding. 0.05 USD split in two gives raw shares of 0.025,
                    // which both round to 0.02.
                    var value = Math.Round(raw, decimalPlaces, MidpointRounding.ToEven);
                    scaled[j] = value;
                    roundedSum += value;
                    // The residue is positive when the share was rounded down and negative when it
                    // was rounded up.
                    residues[j] = (j, raw - value);
                }

                // Example: three shares of 33 add to 99, leaving 1 dinar missing. Two shares of
                // 0.02 add to 0.04, leaving 0.01 missing.
                var missing = UniformLaborCost - roundedSum;
                if (missing != 0)
                {
                    // The number of whole units to move, with the sign of the difference. 1 / 1.0
                    // gives 1 step of +1.
                    var steps = (int)Math.Round(Math.Abs(missing) / oneUnit);
                    var step = Math.Sign(missing) * oneUnit;
                    // When the sum is short, the shares rounded down the most get a unit first;
                    // when it is over, the shares rounded up the most lose one first. Ties go to
                    // whichever entry the sort puts first.
                    if (missing > 0)
                        Array.Sort(residues, (a, b) => b.Residue.CompareTo(a.Residue));
                    else
                        Array.Sort(residues, (a, b) => a.Residue.CompareTo(b.Residue));
                    // After the adjustment the 100-dinar example becomes 34, 33, 33 and the 0.05
                    // example becomes 0.03, 0.02. The loop never runs more steps than there are
                    // items.
                    for (int j = 0; j < steps && j < targetItems.Count; j++)
                    {
                        var slot = residues[j].Index;
                        scaled[slot] += step;
                    }
                }

                // Walks the items in their original order, because scaled is indexed by position
                // in targetItems, not by the sorted residues.
                for (int j = 0; j < targetItems.Count; j++)
                {
                    var item = targetItems[j];
                    int count = item.PieceCount > 0 ? item.PieceCount : 1;
                    decimal labor = scaled[j];
                    // The per-piece figure rounded to 3 places, e.g. a share of 34 over 3 pieces
                    // gives 11.333. The item is still marked as not per-piece.
                    decimal perItemLabor = Math.Round(labor / count, 3);

                    // Finds the item's current position by IndexOf. Items that cannot be found are
                    // skipped.
                    var idx = Items.IndexOf(item);
                    if (idx >= 0)
                    {
                        // Only the labor fields and currency change. The amount, weight and
                        // selection state carry over.
                        var updated = new PurchaseItemInput(item.ItemType, item.Karat, item.Purity, item.Weight, item.Amount, labor, UniformLaborCurrency, false, item.PieceCount, perItemLabor) { IsSelected = item.IsSelected };
                        Items[idx] = updated;
                    }
                }
            }
            else
            {
                // The per-piece and per-gram modes set each target item's labor on its own, with
                // no rounding adjustment across items.
                foreach (var item in targetItems)
                {
                    decimal labor;
                    bool perPiece;
                    decimal pieceLabor;

                    // Per piece: 4 pieces at 2.5 gives 10, with 2.5 stored as the piece labor. A
                    // count of zero or below counts as 1.
                    if (SelectedUniformLaborType == LaborTypePerPiece)
                    {
                        perPiece = true;
                        pieceLabor = UniformLaborCost;
                        labor = (item.PieceCount > 0 ? item.PieceCount : 1) * UniformLaborCost;
                    }
                    else // Gram Labor
                    {
                        perPiece = false;
                        pieceLabor = 0m;
                        // Per gram: 12.345 g at 3 gives 37.035. The item is marked not per-piece
                        // and its piece labor is set to 0.
                        labor = Math.Round(item.Weight * UniformLaborCost, 3);
                    }

                    var idx = Items.IndexOf(item);
                    if (idx >= 0)
                    {
                        // The replacement keeps the item's own amount, weight, karat and
                        // selection.
                        var updated = new PurchaseItemInput(item.ItemType, item.Karat, item.Purity, item.Weight, item.Amount, labor, UniformLaborCurrency, perPiece, item.PieceCount, pieceLabor) { IsSelected = item.IsSelected };
                        Items[idx] = updated;
                    }
                }
            }

            // Labor totals, and through them the LaborPayment totals, change, so every derived
            // figure is refreshed before the success message.
            RecalculateTotals();
            ShowNotification($"تم تطبيق الأجرة الموحدة ({SelectedUniformLaborType}) على ({targetItems.Count}) صنفاً بنجاح.", "تم التطبيق");
        }

        // Phase H.17: Expense bucket addition (إضافة المصروفات الفردية)
        public List<string> ExpenseTypes { get; } = new()
        {
            "شحن ونقل",
            "جمارك",
            "ضرائب",
            "تأمين",
            "أخرى"
        };

        /// <summary>
        /// Defaults to the first entry of ExpenseTypes. AddExpense trims it and checks it against
        /// the accounting routing before use.
        /// </summary>
        private string _selectedExpenseType = "شحن ونقل";

        public string SelectedExpenseType
        {
            get => _selectedExpenseType;
            set
            {
                if (_selectedExpenseType != value)
                {
                    _selectedExpenseType = value;
                    OnPropertyChanged();
                }
            }
        }

        private string _expenseDescription = string.Empty;

        public string ExpenseDescription
        {
            get => _expenseDescription;
            set
            {
                if (_expenseDescription != value)
                {
                    _expenseDescription = value;
                    OnPropertyChanged();
                }
            }
        }

        private decimal _expenseAmount;

        public decimal ExpenseAmount
        {
            get => _expenseAmount;
            set
            {
                if (_expenseAmount != value)
                {
                    _expenseAmount = value;
                    OnPropertyChanged();
                }
            }
        }

        private string _expenseCurrency = "USD";

        public string ExpenseCurrency
        {
            get => _expenseCurrency;
            set
            {
                if (_expenseCurrency != value)
                {
                    _expenseCurrency = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Holds the invoice's expenses. It is filled by AddExpense, rebuilt by LoadChargesForEdit,
        /// and sent as a list with each save.
        /// </summary>
        public ObservableCollection<PurchaseExpenseInput> Expenses { get; } = new();

        private RelayCommand? _addExpenseCommand;
        public IRelayCommand AddExpenseCommand =>
            _addExpenseCommand ??= new RelayCommand(AddExpense);

        private RelayCommand<PurchaseExpenseInput?>? _removeExpenseCommand;
        /// <summary>
        /// Cached like the other lazily built commands. A null parameter is ignored by
        /// RemoveExpense.
        /// </summary>
        public IRelayCommand<PurchaseExpenseInput?> RemoveExpenseCommand =>
            _removeExpenseCommand ??= new RelayCommand<PurchaseExpenseInput?>(RemoveExpense);

        /// <summary>
        /// Turns the expense fields into an entry after checking the amount, the name and that the
        /// name is not a reserved section. Both text fields are capped in length.
        /// </summary>
        private void AddExpense()
        {
            // This check shows a message box directly, while the later checks go through
            // ShowNotification and so can use a host's dialog.
            if (ExpenseAmount <= 0)
            {
                System.Windows.MessageBox.Show("يرجى إدخال مبلغ صحيح للمصروف.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // A null type counts as empty. Only leading and trailing spaces are trimmed.
            var typeName = (SelectedExpenseType ?? string.Empty).Trim();
            if (typeName.Length == 0)
            {
                ShowNotification("يرجى اختيار نوع المصروف أو كتابة اسمه.", "تنبيه", System.Windows.MessageBoxImage.Warning);
                return;
            }
            // رفض الأسماء المحجوزة لأقسام المصاريف قبل أن ينتقل اسم قسم إلى الطبقة المحاسبية
            if (ZalvoFen.Application.Features.Accounting.ExpenseAccountRouting
                    .ResolveAccountCode(typeName) != "5200")
            {
                // Reached when the trimmed name resolves to any account code other than "5200".
                // The untruncated name is the one checked.
                ShowNotification($"لا يمكن استخدام الاسم \"{typeName}\" لمصاريف الشراء لأنه قسم محجوز. اختر اسماً آخر.", "تنبيه", System.Windows.MessageBoxImage.Warning);
                return;
            }
            // Long names are cut to 100 characters and descriptions to 255 without warning.
            if (typeName.Length > 100)
                typeName = typeName.Substring(0, 100);
            // A blank description falls back to the type name.
            var description = !string.IsNullOrWhiteSpace(ExpenseDescription)
                ? ExpenseDescription.Trim()
                : typeName;
            if (description.Length > 255)
                description = description.Substring(0, 255);

            // The paid-to party is left empty and the category is fixed, matching the entries
            // LoadChargesForEdit rebuilds.
            var exp = new PurchaseExpenseInput(
                typeName,
                description,
                ExpenseAmount,
                ExpenseCurrency,
                string.Empty,
                "ShopExpense");
            // Adding the entry raises no change for the totals by itself. RecalculateTotals below
            // refreshes them.
            Expenses.Add(exp);

            // Only the amount and description are cleared. The type and currency stay, ready for
            // another expense of the same kind.
            ExpenseAmount = 0m;
            ExpenseDescription = string.Empty;
            RecalculateTotals();
        }

        /// <summary>
        /// A null argument does nothing. Otherwise the entry is removed by reference and the totals
        /// updated.
        /// </summary>
        private void RemoveExpense(PurchaseExpenseInput? exp)
        {
            if (exp != null)
            {
                Expenses.Remove(exp);
                RecalculateTotals();
            }
        }

        /// <summary>
        /// Zero for gold-account deals. For cash deals, the sum of the item amounts.
        /// </summary>
        public decimal TotalGoldValue => Items.Sum(i => IsGoldAccountDeal ? 0m : i.Amount);
        /// <summary>
        /// Assigned entirely to the invoice currency: a USD invoice shows the value in
        /// TotalGoldValueUSD and 0 in IQD.
        /// </summary>
        public decimal TotalGoldValueIQD => InvoiceCurrency == "IQD" ? TotalGoldValue : 0m;
        public decimal TotalGoldValueUSD => InvoiceCurrency == "USD" ? TotalGoldValue : 0m;

        /// <summary>
        /// Expenses with a blank currency count as IQD. Only an exact "USD" counts towards the USD
        /// total.
        /// </summary>
        public decimal TotalExpensesIQD => Expenses.Where(e => e.Currency == "IQD" || string.IsNullOrEmpty(e.Currency)).Sum(e => e.Amount);
        public decimal TotalExpensesUSD => Expenses.Where(e => e.Currency == "USD").Sum(e => e.Amount);

        /// <summary>
        /// Item labor follows the same rule as expenses: a blank currency counts as IQD.
        /// </summary>
        public decimal TotalLaborIQD => Items.Where(i => i.LaborCurrency == "IQD" || string.IsNullOrEmpty(i.LaborCurrency)).Sum(i => i.EffectiveLabor);
        public decimal TotalLaborUSD => Items.Where(i => i.LaborCurrency == "USD").Sum(i => i.EffectiveLabor);
        
        /// <summary>
        /// The charges passed to LaborPayment are the item labor totals only. Expenses enter cash
        /// outflow separately.
        /// </summary>
        public decimal TotalChargesIQD => TotalLaborIQD;
        public decimal TotalChargesUSD => TotalLaborUSD;

        /// <summary>
        /// Example: 600000 paid to the supplier, 40000 labor paid and 25000 of expenses give an IQD
        /// outflow of 665000.
        /// </summary>
        public decimal TotalCashOutflowIQD => PaidAmountIQD + LaborPayment.PaidIQD + TotalExpensesIQD;
        public decimal TotalCashOutflowUSD => PaidAmountUSD + LaborPayment.PaidUSD + TotalExpensesUSD;

        /// <summary>
        /// وزن الذهب الخالص (24K) المكافئ لحقل تسديد الذهب حسب عياره
        /// </summary>
        public decimal PaidPureGoldWeight => PaidAmountGold > 0
            ? GoldHelper.To24kEquivalent(PaidAmountGold,
                GoldHelper.TryGetPurity(PaidGoldKarat, out var p) ? p : 875m)
            : 0m;

        /// <summary>
        /// Gold-account deals only. Any overpayment is clamped to 0, so the result is never
        /// negative.
        /// </summary>
        public decimal DuePureGold24K => IsGoldAccountDeal
            ? Math.Max(0, TotalPureWeight - PaidPureGoldWeight)
            : 0m;

        /// <summary>
        /// Scales the 24K balance by 0.875 (21/24): 8.75 g of pure gold due shows as 10 g of 21K.
        /// </summary>
        public decimal DueGold21KEquivalent => DuePureGold24K > 0
            ? Math.Round(DuePureGold24K / 0.875m, 3)
            : 0m;

        /// <summary>
        /// Gold-account deals owe no money for the gold itself, only labor.
        /// </summary>
        public decimal TotalInvoiceMoneyDueIQD => IsGoldAccountDeal ? 0m : TotalAmountIQD;
        public decimal TotalInvoiceMoneyDueUSD => IsGoldAccountDeal ? 0m : TotalAmountUSD;

        /// <summary>
        /// Not clamped, so an overpayment shows as a negative debt. Example: 1000000 due minus
        /// 600000 paid plus 50000 labor still unpaid gives 450000.
        /// </summary>
        public decimal SupplierRemainingDebtIQD =>
            TotalInvoiceMoneyDueIQD - PaidAmountIQD + LaborPayment.RemainingIQD;

        public decimal SupplierRemainingDebtUSD =>
            TotalInvoiceMoneyDueUSD - PaidAmountUSD + LaborPayment.RemainingUSD;

        /// <summary>
        /// The same values as the supplier debt figures, under the names the payment fields'
        /// handlers raise.
        /// </summary>
        public decimal RemainingAmountIQD => SupplierRemainingDebtIQD;
        public decimal RemainingAmountUSD => SupplierRemainingDebtUSD;

        /// <summary>
        /// Recomputes the stored totals, pushes the labor totals into LaborPayment, then raises
        /// every derived property. The item, expense, deal-type and labor code paths all call it
        /// after changing the data.
        /// </summary>
        public void RecalculateTotals()
        {
            // Assigning through the generated property raises its change right away. The explicit
            // notifications below cover the computed properties.
            TotalWeight = Items.Sum(i => i.Weight);
            decimal totalSum = 0m;
            foreach (var item in Items)
            {
                // The same gold-deal rule as TotalGoldValue: item amounts count only in cash
                // deals.
                var itemAmount = IsGoldAccountDeal ? 0m : item.Amount;
                totalSum += itemAmount;
            }
            TotalAmount = totalSum;
            SecondaryAmount = 0m;

            // تحديث إجماليات الأجور العملة لقوائم دفع الأجور
            LaborPayment.SetTotals(TotalChargesIQD, TotalChargesUSD);
            
            // Raised after SetTotals, so the debt figures read LaborPayment's updated remaining
            // amounts.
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
        }

        /// <summary>
        /// Bound to the recent-purchases list. The commands get their target invoice from their
        /// parameter, not from this property.
        /// </summary>
        [ObservableProperty]
        private PurchaseInvoiceDto? _selectedRecentPurchase;

        partial void OnSelectedRecentPurchaseChanged(PurchaseInvoiceDto? value)
        {
        }

        // حالة وضع التعديل للفواتير
        [ObservableProperty]
        private bool _isEditing;

        /// <summary>
        /// Null outside edit mode. It is set only by EditPurchaseAsync and cleared by
        /// ResetToNewMode.
        /// </summary>
        private Guid? _editingInvoiceId = null;

        /// <summary>
        /// Computed from IsEditing and re-raised through OnIsEditingChanged.
        /// </summary>
        public string SaveButtonText => IsEditing ? "تحديث الفاتورة" : "حفظ فاتورة المشتريات";

        /// <summary>
        /// Items can only be priced in one currency, so the currency picker is locked once any item
        /// is added.
        /// </summary>
        public bool CanChangeInvoiceCurrency => Items.Count == 0;

        /// <summary>
        /// Created in the constructor with the admin check as their can-execute rule. Each receives
        /// the invoice as its parameter.
        /// </summary>
        public IAsyncRelayCommand<PurchaseInvoiceDto?> EditPurchaseCommand { get; }
        public IAsyncRelayCommand<PurchaseInvoiceDto?> PrintPurchaseCommand { get; }
        public IAsyncRelayCommand<PurchaseInvoiceDto?> DeletePurchaseCommand { get; }
        public IRelayCommand NewPurchaseCommand { get; }

        /// <summary>
        /// SaveButtonText has no backing field, so it must be re-raised whenever edit mode changes.
        /// </summary>
        partial void OnIsEditingChanged(bool value)
        {
            OnPropertyChanged(nameof(SaveButtonText));
        }
    }
}
