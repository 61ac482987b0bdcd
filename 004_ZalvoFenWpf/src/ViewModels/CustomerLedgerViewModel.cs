using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MediatR;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Application.Features.Sales;
using ZalvoFen.Application.Features.Accounting.Queries;
using ZalvoFen.Application.Features.Accounting.Commands;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Wpf.Services;
using ZalvoFen.Wpf.Views;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Wpf.ViewModels
{
    public partial class CustomerLedgerViewModel : ObservableObject
    {
        /// <summary>
        /// Used only for direct reads through repositories. Every write in this class goes through
        /// the mediator or the reversal service.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;
        private readonly IRegisterSessionService _registerSession;
        private readonly IMediator _mediator;
        private readonly IPrintService _printService;
        private readonly IAccountingEngine _accountingEngine;
        private readonly ICurrentUserService _currentUserService;
        /// <summary>
        /// Default view of the current SelectedCustomerTransactions instance. It stays null until
        /// the first ApplyViewMode, which is why the refresh handlers use ?. on it.
        /// </summary>
        private ICollectionView? _transactionsView;

        [ObservableProperty] private ObservableCollection<CustomerLedger> _customers = new();
        [ObservableProperty] private CustomerLedger? _selectedCustomer;
        /// <summary>
        /// ApplyViewMode replaces this collection instead of changing it in place. The only
        /// in-place change is Clear when the selection becomes null.
        /// </summary>
        [ObservableProperty] private ObservableCollection<GeneralLedgerLineDto> _selectedCustomerTransactions = new();
        [ObservableProperty] private DateTime? _fromDate;
        [ObservableProperty] private DateTime? _toDate;
        /// <summary>
        /// Raw lines from the last ledger query. They are kept so that toggling the summary view
        /// can regroup them without querying again.
        /// </summary>
        private List<GeneralLedgerLineDto> _allTransactions = new();
        /// <summary>
        /// Set while SetDateRangeAsync assigns both dates, so that each date's change handler skips
        /// its own reload.
        /// </summary>
        private bool _isSettingDateRange;
        /// <summary>
        /// Guards LoadTransactionsAsync against overlapping runs. _transactionsReloadPending
        /// records that a call arrived during a run.
        /// </summary>
        private bool _isLoadingTransactions;
        private bool _transactionsReloadPending;
        [ObservableProperty] private bool _isSummaryView;
        /// <summary>
        /// The first entry is the all-currencies value that FilterTransactions compares against.
        /// The other three must match the literals tested there.
        /// </summary>
        [ObservableProperty] private ObservableCollection<string> _currencyOptions = new(["الكل", "IQD", "USD", "ذهب"]);
        [ObservableProperty] private string _selectedCurrency = "الكل";
        [ObservableProperty] private bool _isGoldVisible = true;
        [ObservableProperty] private string _transactionSearchText = "";
        
        /// <summary>
        /// Keyed by customer id and holding only the IQD balance. Customers with no receivable
        /// journal lines have no key.
        /// </summary>
        [ObservableProperty] private Dictionary<Guid, decimal> _customerBalances = new();
        [ObservableProperty] private string _searchText = string.Empty;
        [ObservableProperty] private string _newCustomerName = string.Empty;
        [ObservableProperty] private string _newCustomerPhone = string.Empty;
        [ObservableProperty] private string _newCustomerAddress = string.Empty;
        [ObservableProperty] private decimal _newCustomerInitialBalance;
        /// <summary>
        /// These strings must match the literals that IsPaymentMode, CanExecuteProcessTransaction
        /// and ProcessTransactionAsync compare against.
        /// </summary>
        [ObservableProperty] private ObservableCollection<string> _transactionTypes = new(["Charge", "Payment", "Discount"]);
        /// <summary>
        /// A change re-evaluates ProcessTransactionCommand, because non-admin users may run it only
        /// in "Payment" mode.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPaymentMode)), NotifyCanExecuteChangedFor(nameof(ProcessTransactionCommand))] private string _transactionType = "Payment";
        [ObservableProperty] private decimal _transactionAmount;
        [ObservableProperty] private string _transactionReference = string.Empty;
        [ObservableProperty] private string _transactionNotes = string.Empty;
        /// <summary>
        /// The three receivable totals and the two credit totals are filled only by
        /// LoadCustomersAsync. They keep their old values when the receivable account is not found.
        /// </summary>
        [ObservableProperty] private decimal _totalReceivables;
        [ObservableProperty] private decimal _totalReceivablesUSD;
        [ObservableProperty] private decimal _totalReceivablesGold;
        /// <summary>
        /// These fields back hand-written properties that use SetProperty, so bindings are still
        /// notified.
        /// </summary>
        private decimal _totalCustomerCreditsIQD;
        private decimal _totalCustomerCreditsUSD;

        // Risk limits
        [ObservableProperty] private decimal _creditLimitIQD;
        [ObservableProperty] private decimal _creditLimitUSD;
        [ObservableProperty] private decimal _creditLimitGold;
        [ObservableProperty] private bool _hardLimitEnabled = true;
        /// <summary>
        /// A positive value means the customer owes, since it is debit minus credit. A negative
        /// value is a credit in the customer's favour. Each change also refreshes the matching text
        /// and credit flag.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(BalanceIQDText)), NotifyPropertyChangedFor(nameof(IsCreditIQD))] private decimal _currentDebtIQD;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(BalanceUSDText)), NotifyPropertyChangedFor(nameof(IsCreditUSD))] private decimal _currentDebtUSD;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(BalanceGoldText)), NotifyPropertyChangedFor(nameof(IsCreditGold))] private decimal _currentDebtGold;
        [ObservableProperty] private bool _isOverLimit;
        [ObservableProperty] private string _overLimitWarning = string.Empty;

        // Settlement (تسوية الدفعة بأشكالٍ مختلطة)
        public ObservableCollection<string> DebtCurrencyOptions { get; } = new(["IQD", "USD"]);
        public ObservableCollection<int> KaratOptions { get; } = new([24, 22, 21, 18, 14, 10, 9]);
        /// <summary>
        /// Every settlement value below has a setter that raises SettlementPreview when SetProperty
        /// reports a real change. Setting the same value again does not recompute the preview.
        /// </summary>
        private string _settleDebtCurrency = "IQD";   // العملة التي يُسدَّد بها الدين
        private decimal _settleCashIQD;
        private decimal _settleCashUSD;
        private decimal _settleExchangeRate;
        private decimal _settleScrapWeight;
        private int _settleScrapKarat = 21;
        private decimal _settleScrapPricePerGram;

        /// <summary>
        /// The constructor starts the first customer load without awaiting it. Any failure is
        /// reported inside LoadCustomersAsync with a message box.
        /// </summary>
        public CustomerLedgerViewModel(
            IUnitOfWork unitOfWork,
            IRegisterSessionService registerSession,
            IMediator mediator,
            IPrintService printService,
            IAccountingEngine accountingEngine,
            ICurrentUserService currentUserService,
            ITransactionReversalService reversalService)
        {
            _reversalService = reversalService;
            _unitOfWork = unitOfWork;
            _registerSession = registerSession;
            _mediator = mediator;
            _printService = printService;
            _accountingEngine = accountingEngine;
            _currentUserService = currentUserService;
            _ = LoadCustomersAsync();
        }

        public decimal TotalCustomerCreditsIQD { get => _totalCustomerCreditsIQD; set => SetProperty(ref _totalCustomerCreditsIQD, value); }
        public decimal TotalCustomerCreditsUSD { get => _totalCustomerCreditsUSD; set => SetProperty(ref _totalCustomerCreditsUSD, value); }
        /// <summary>
        /// True when the balance is below zero, meaning the customer holds a credit rather than a
        /// debt.
        /// </summary>
        public bool IsCreditIQD => CurrentDebtIQD < 0;
        public bool IsCreditUSD => CurrentDebtUSD < 0;
        public bool IsCreditGold => CurrentDebtGold < 0;

        // محوّل القيمة إلى نص منسّق: "5,000 د.ع (له)"
        public string BalanceIQDText => FormatBalance(CurrentDebtIQD, "N0", " د.ع");
        public string BalanceUSDText => FormatBalance(CurrentDebtUSD, "N2", " $");
        public string BalanceGoldText => FormatBalance(CurrentDebtGold, "N2", " g");

        /// <summary>
        /// Zero returns just "0" plus the unit, with no format and no suffix. Otherwise the
        /// absolute value is formatted and suffixed by sign: 1500.5 USD with "N2" gives "1,500.50 $
        /// (عليه)", and -3 g gives "3.00 g (له)". The group separator follows the current culture.
        /// </summary>
        private static string FormatBalance(decimal balance, string format, string unit)
        {
            if (balance == 0) return "0" + unit;
            return Math.Abs(balance).ToString(format) + unit + (balance > 0 ? " (عليه)" : " (له)");
        }
        public bool IsPaymentMode => TransactionType == "Payment";

        // معاينة الدفعة المختلطة — تُحسب فقط، الترحيل الفعلي في SettleCustomerDebtCommand
        public string SettleDebtCurrency
        {
            get => _settleDebtCurrency;
            set { if (SetProperty(ref _settleDebtCurrency, value)) OnPropertyChanged(nameof(SettlementPreview)); }
        }
        public decimal SettleCashIQD
        {
            get => _settleCashIQD;
            set { if (SetProperty(ref _settleCashIQD, value)) OnPropertyChanged(nameof(SettlementPreview)); }
        }
        public decimal SettleCashUSD
        {
            get => _settleCashUSD;
            set { if (SetProperty(ref _settleCashUSD, value)) OnPropertyChanged(nameof(SettlementPreview)); }
        }
        public decimal SettleExchangeRate
        {
            get => _settleExchangeRate;
            set { if (SetProperty(ref _settleExchangeRate, value)) OnPropertyChanged(nameof(SettlementPreview)); }
        }
        public decimal SettleScrapWeight
        {
            get => _settleScrapWeight;
            set { if (SetProperty(ref _settleScrapWeight, value)) OnPropertyChanged(nameof(SettlementPreview)); }
        }
        public int SettleScrapKarat
        {
            get => _settleScrapKarat;
            set { if (SetProperty(ref _settleScrapKarat, value)) OnPropertyChanged(nameof(SettlementPreview)); }
        }
        public decimal SettleScrapPricePerGram
        {
            get => _settleScrapPricePerGram;
            set { if (SetProperty(ref _settleScrapPricePerGram, value)) OnPropertyChanged(nameof(SettlementPreview)); }
        }
        /// <summary>
        /// Scrap value is weight times price per gram, and the karat does not enter the preview.
        /// USD mode example: 100 USD cash, 150,000 IQD cash and 10 g at 60,000 per gram at a rate
        /// of 1500 gives 100 + (150,000 + 600,000) / 1500 = 600.00 $. With a rate of 0, only the
        /// USD cash counts. In IQD mode the same inputs give 150,000 + 600,000 + 100 × 1500 =
        /// 900,000.
        /// </summary>
        public string SettlementPreview
        {
            get
            {
                var scrapValue = SettleScrapWeight * SettleScrapPricePerGram;
                if (SettleDebtCurrency == "USD")
                {
                    var totalUsd = SettleCashUSD
                        + (SettleExchangeRate > 0 ? (SettleCashIQD + scrapValue) / SettleExchangeRate : 0);
                    return $"إجمالي ما يُطفأ من الدين: {totalUsd:N2} $";
                }
                var totalIqd = SettleCashIQD + scrapValue + (SettleCashUSD * SettleExchangeRate);
                return $"إجمالي ما يُطفأ من الدين: {totalIqd:N0} د.ع";
            }
        }

        /// <summary>
        /// Fills the rate only while it is not positive, so a rate the user typed survives
        /// reselecting a customer. It uses the configured USD-to-IQD rate when that is positive. It
        /// falls back to 1500 when the configuration is missing, the rate is not positive, or the
        /// query throws.
        /// </summary>
        private async Task LoadExchangeRateAsync()
        {
            try
            {
                var config = await _unitOfWork.Repository<AppConfiguration>().Query().AsNoTracking().FirstOrDefaultAsync();
                if (SettleExchangeRate <= 0)
                    SettleExchangeRate = config != null && config.UsdToIqdRate > 0 ? config.UsdToIqdRate : 1500m;
            }
            catch (Exception ex)
            {
                if (SettleExchangeRate <= 0) SettleExchangeRate = 1500m;
            }
        }

        /// <summary>
        /// Clears the amounts only. The debt currency, exchange rate and karat keep their current
        /// values for the next settlement.
        /// </summary>
        private void ResetSettlementInputs()
        {
            SettleCashIQD = 0;
            SettleCashUSD = 0;
            SettleScrapWeight = 0;
            SettleScrapPricePerGram = 0;
        }

        /// <summary>
        /// Admins may post any transaction type, while other users may post only payments.
        /// </summary>
        private bool CanExecuteProcessTransaction()
        {
            return _currentUserService.IsAdmin || TransactionType == "Payment";
        }

        /// <summary>
        /// Loads every customer and then filters in memory with ordinal, case-sensitive Contains on
        /// name and phone. Because Customers receives new instances, callers that want to keep the
        /// selection look the customer up again by id.
        /// </summary>
        [RelayCommand]
        public async Task LoadCustomersAsync()
        {
            try
            {
                var customers = await _unitOfWork.Repository<CustomerLedger>().GetAllAsync();

                if (!string.IsNullOrWhiteSpace(SearchText))
                {
                    customers = customers.Where(x => x.CustomerName.Contains(SearchText) || x.PhoneNumber.Contains(SearchText)).ToList();
                }
                Customers = new ObservableCollection<CustomerLedger>(customers);

                // استعلام LINQ واحد: أرصدة العملاء الثلاثة مجمّعة حسب العميل بدل 3 استعلامات ×عدد العملاء
                var account = await _unitOfWork.Repository<ChartOfAccount>().Query().FirstOrDefaultAsync(a => a.AccountCode == AccountCodes.AccountsReceivable);
                if (account != null)
                {
                    // One grouped query covers all customers, and lines with no EntityId are
                    // skipped. Gold here is a raw weight sum, while the selected-customer debt
                    // below scales gold by Purity/1000.
                    var balances = await _unitOfWork.Repository<JournalEntryLine>().Query()
                        .Where(x => x.AccountId == account.Id && x.EntityId != null)
                        .GroupBy(x => x.EntityId)
                        .Select(g => new
                        {
                            CustomerId = g.Key!.Value,
                            BalanceIQD = g.Sum(x => x.DebitIQD - x.CreditIQD),
                            BalanceUSD = g.Sum(x => x.DebitUSD - x.CreditUSD),
                            BalanceGold = g.Sum(x => x.DebitGold - x.CreditGold)
                        })
                        .ToListAsync();

                    // Only the IQD balance goes into the dictionary. The USD and gold balances
                    // feed only the totals below.
                    CustomerBalances = balances.ToDictionary(x => x.CustomerId, x => x.BalanceIQD);

                    // إجمالي الذمم المدينة (العملاء عليهم) بالعملات الثلاث
                    TotalReceivables = balances.Where(x => x.BalanceIQD > 0).Sum(x => x.BalanceIQD);
                    TotalReceivablesUSD = balances.Where(x => x.BalanceUSD > 0).Sum(x => x.BalanceUSD);
                    TotalReceivablesGold = balances.Where(x => x.BalanceGold > 0).Sum(x => x.BalanceGold);

                    // إجمالي الأرصدة الدائنة (رصيد مقدم للعملاء) — قيمة موجبة
                    TotalCustomerCreditsIQD = balances.Where(x => x.BalanceIQD < 0).Sum(x => -x.BalanceIQD);
                    TotalCustomerCreditsUSD = balances.Where(x => x.BalanceUSD < 0).Sum(x => -x.BalanceUSD);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
            }
        }

        /// <summary>
        /// Runs on every change of SelectedCustomer. Limits are copied first so that
        /// UpdateOverLimitWarning, at the end, compares the new debts against this customer's
        /// limits. The null branch resets the limits, debts and warning.
        /// </summary>
        async partial void OnSelectedCustomerChanged(CustomerLedger? value)
        {
            if (value != null)
            {
                CreditLimitIQD = value.CreditLimit;
                CreditLimitUSD = value.CreditLimitUSD;
                CreditLimitGold = value.CreditLimitGold;
                HardLimitEnabled = value.HardLimitEnabled;

                await LoadTransactionsAsync();

                var account = await _unitOfWork.Repository<ChartOfAccount>().Query().FirstOrDefaultAsync(a => a.AccountCode == AccountCodes.AccountsReceivable);
                if (account != null)
                {
                    // حساب الرصيد الحالي (بالعملات الثلاث) من خطوط القيود المنفصلة
                    var totals = await _unitOfWork.Repository<JournalEntryLine>().Query()
                        .Where(x => x.AccountId == account.Id && x.EntityId == value.Id)
                        .GroupBy(x => x.EntityId)
                        .Select(g => new
                        {
                            IQD = g.Sum(x => x.DebitIQD - x.CreditIQD),
                            USD = g.Sum(x => x.DebitUSD - x.CreditUSD),
                            Gold24K = g.Sum(x => x.DebitGold * x.Purity / 1000 - x.CreditGold * x.Purity / 1000)
                        })
                        .FirstOrDefaultAsync();

                    CurrentDebtIQD = totals?.IQD ?? 0;
                    CurrentDebtUSD = totals?.USD ?? 0;
                    CurrentDebtGold = totals?.Gold24K ?? 0;

                    // تعيين العملة الافتراضية للتسوية بناءً على نوع الدين المسجّل في حساب الـ 1200 الرئيسي
                    SettleDebtCurrency = CurrentDebtIQD <= 0 && CurrentDebtUSD > 0 ? "USD" : "IQD";
                }
                await LoadExchangeRateAsync();

                // Update over-limit warning
                UpdateOverLimitWarning();
            }
            else
            {
                // Also reached briefly during the null-then-reselect pattern used after writes. In
                // that case the state is rebuilt right after by the non-null branch.
                SelectedCustomerTransactions.Clear();
                CreditLimitIQD = 0;
                CreditLimitUSD = 0;
                CreditLimitGold = 0;
                HardLimitEnabled = true;
                CurrentDebtIQD = 0;
                CurrentDebtUSD = 0;
                CurrentDebtGold = 0;
                IsOverLimit = false;
                OverLimitWarning = string.Empty;
            }
        }

        private async Task LoadTransactionsAsync()
        {
            // Date changes, summary toggles and reselection can all trigger a load; a call made
            // while one is running is queued and runs when that one ends, so the latest customer
            // and filter values apply.
            if (SelectedCustomer == null)
                return;
            // Any number of calls made during a run collapse into a single rerun.
            if (_isLoadingTransactions)
            {
                _transactionsReloadPending = true;
                return;
            }

            _isLoadingTransactions = true;
            try
            {
                var account = await _unitOfWork.Repository<ChartOfAccount>().Query().FirstOrDefaultAsync(a => a.AccountCode == AccountCodes.AccountsReceivable);
                if (account != null)
                {
                    // The ledger query is scoped to the receivable account, the selected customer
                    // and the current date range. If the account is missing, _allTransactions
                    // keeps the lines from the previous load.
                    var rawLines = await _mediator.Send(new GetGeneralLedgerQuery
                    {
                        AccountId = account.Id,
                        EntityId = SelectedCustomer.Id,
                        FromDate = FromDate,
                        ToDate = ToDate
                    });

                    _allTransactions = rawLines;
                    ApplyViewMode();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
                    }
            finally
            {
                // The flag is cleared before the pending check, so the recursive call below is not
                // itself queued.
                _isLoadingTransactions = false;
            }

            if (_transactionsReloadPending)
            {
                _transactionsReloadPending = false;
                await LoadTransactionsAsync();
            }
        }

        /// <summary>
        /// Rebuilds the bound collection from _allTransactions, either line by line or grouped per
        /// journal entry. The filter is then attached to the new collection's view.
        /// </summary>
        private void ApplyViewMode()
        {
            if (IsSummaryView)
            {
                // Groups appear in the order each EntryNumber first occurs. Ids, source and
                // reversal flags come from the group's first line, the date is the earliest one,
                // and the distinct non-empty descriptions are joined with " | ".
                var groupedLines = _allTransactions
                    .GroupBy(t => t.EntryNumber)
                    .Select(g =>
                    {
                        var lines = g.ToList();
                        var lastBal = lines.Last().RunningBalanceIQD;
                        return new GeneralLedgerLineDto
                        {
                            JournalEntryId = lines.First().JournalEntryId,
                            Source = lines.First().Source,
                            ReferenceNumber = lines.First().ReferenceNumber,
                            IsReversed = lines.First().IsReversed,
                            IsReversal = lines.First().IsReversal,
                            EntryDate = lines.Min(t => t.EntryDate),
                            EntryNumber = g.Key,
                            Description = string.Join(" | ", lines.Select(t => t.Description).Where(d => !string.IsNullOrEmpty(d)).Distinct()),
                            DebitIQD = lines.Sum(t => t.DebitIQD),
                            CreditIQD = lines.Sum(t => t.CreditIQD),
                            RunningBalanceIQD = lastBal,
                            DebitUSD = lines.Sum(t => t.DebitUSD),
                            CreditUSD = lines.Sum(t => t.CreditUSD),
                            DebitGold = lines.Sum(t => t.DebitGold),
                            CreditGold = lines.Sum(t => t.CreditGold)
                        };
                    }).ToList();

                // Recalculate running balance for summary view
                decimal runningBalance = 0m;
                // The balance is recomputed from zero over the groups, replacing the value copied
                // from each group's last line. Entries of debit 1,000 and then credit 400 show
                // 1,000 and then 600.
                foreach (var line in groupedLines)
                {
                    runningBalance += (line.DebitIQD - line.CreditIQD);
                    line.RunningBalanceIQD = runningBalance;
                }

                SelectedCustomerTransactions = new ObservableCollection<GeneralLedgerLineDto>(groupedLines);
            }
            else
            {
                SelectedCustomerTransactions = new ObservableCollection<GeneralLedgerLineDto>(_allTransactions);
            }

            // A new collection gets a new default view, so the filter must be attached again.
            // Without this, the currency and search filters would stop applying after a reload or
            // a view toggle.
            _transactionsView = CollectionViewSource.GetDefaultView(SelectedCustomerTransactions);
            _transactionsView.Filter = FilterTransactions;
        }

        /// <summary>
        /// A limit of zero or less means no limit for that currency. With a 1,000,000 IQD limit and
        /// a debt of 1,200,000, the warning gets the line "دينار: 1,200,000/1,000,000". It is
        /// called only from the selection handler, so editing the limit fields does not refresh it
        /// until the customer is reselected.
        /// </summary>
        private void UpdateOverLimitWarning()
        {
            // Check if any limit is set and exceeded
            var overIQD = CreditLimitIQD > 0 && CurrentDebtIQD > CreditLimitIQD;
            var overUSD = CreditLimitUSD > 0 && CurrentDebtUSD > CreditLimitUSD;
            var overGold = CreditLimitGold > 0 && CurrentDebtGold > CreditLimitGold;

            IsOverLimit = overIQD || overUSD || overGold;

            if (IsOverLimit)
            {
                var warnings = new System.Collections.Generic.List<string>();
                if (overIQD) warnings.Add($"دينار: {CurrentDebtIQD:N0}/{CreditLimitIQD:N0}");
                if (overUSD) warnings.Add($"دولار: {CurrentDebtUSD:N2}/{CreditLimitUSD:N2}");
                if (overGold) warnings.Add($"ذهب: {CurrentDebtGold:N2}/{CreditLimitGold:N2}g");
                
                OverLimitWarning = "⚠️ تجاوز سقف المديونية!\n" + string.Join("\n", warnings);
            }
            else
            {
                OverLimitWarning = string.Empty;
            }
        }



        /// <summary>
        /// The currency filter hides lines with neither a debit nor a credit in the chosen
        /// currency. The search text is trimmed. Text fields match case-insensitively, and amounts
        /// match against their formatted strings, so under a comma-grouping culture "1,500" finds
        /// 1500. Gold uses three decimals here.
        /// </summary>
        private bool FilterTransactions(object obj)
        {
            if (obj is not GeneralLedgerLineDto item) return false;

            if (SelectedCurrency != "الكل")
            {
                if (SelectedCurrency == "IQD" && item.DebitIQD == 0 && item.CreditIQD == 0) return false;
                if (SelectedCurrency == "USD" && item.DebitUSD == 0 && item.CreditUSD == 0) return false;
                if (SelectedCurrency == "ذهب" && item.DebitGold == 0 && item.CreditGold == 0) return false;
            }

            if (string.IsNullOrWhiteSpace(TransactionSearchText)) return true;

            var q = TransactionSearchText.Trim();
            return (item.Description?.Contains(q, StringComparison.OrdinalIgnoreCase) == true) ||
                   (item.EntryNumber?.Contains(q, StringComparison.OrdinalIgnoreCase) == true) ||
                   (item.Source?.Contains(q, StringComparison.OrdinalIgnoreCase) == true) ||
                   (item.DebitIQD.ToString("N0").Contains(q)) ||
                   (item.CreditIQD.ToString("N0").Contains(q)) ||
                   (item.RunningBalanceIQD.ToString("N0").Contains(q)) ||
                   (item.DebitUSD.ToString("N2").Contains(q)) ||
                   (item.CreditUSD.ToString("N2").Contains(q)) ||
                   (item.DebitGold.ToString("N3").Contains(q)) ||
                   (item.CreditGold.ToString("N3").Contains(q));
        }

        private bool CanExecuteAdmin()
        {
            return _currentUserService.IsAdmin;
        }



        /// <summary>
        /// Sent with AddCustomerWithOpeningBalanceCommand and cleared with the other new-customer
        /// fields on success.
        /// </summary>
        [ObservableProperty]
        private string _newCustomerNotes = string.Empty;

        /// <summary>
        /// The id is captured before the dialog. A null return from NoteDialog.Ask means cancel,
        /// and nothing is sent.
        /// </summary>
        [RelayCommand]
        private async Task EditCustomerNoteAsync()
        {
            if (SelectedCustomer == null)
            {
                System.Windows.MessageBox.Show("يرجى اختيار عميل أولاً.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            var currentId = SelectedCustomer.Id;
            var note = NoteDialog.Ask(SelectedCustomer.Notes);
            if (note == null) return;

            try
            {
                var res = await _mediator.Send(new UpdateCustomerNotesCommand(currentId, note));
                if (!res.Success)
                {
                    System.Windows.MessageBox.Show(res.Message, "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                await LoadCustomersAsync();
                // Clearing first forces the selection handler to run even if the reloaded customer
                // compares equal to the old one. If the search filter now excludes the customer,
                // the selection stays null.
                SelectedCustomer = null;
                SelectedCustomer = Customers.FirstOrDefault(x => x.Id == currentId);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
                    }
        }

        /// <summary>
        /// The form fields are cleared only on success, so a rejected entry stays on screen for
        /// correction.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
        private async Task AddCustomerAsync()
        {
            try
            {
                var result = await _mediator.Send(new AddCustomerWithOpeningBalanceCommand(
                    NewCustomerName,
                    NewCustomerPhone,
                    NewCustomerAddress,
                    NewCustomerInitialBalance,
                    NewCustomerNotes));

                if (!result.Success)
                {
                    System.Windows.MessageBox.Show(result.Message, "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                System.Windows.MessageBox.Show(result.Message, "نجاح", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                NewCustomerName = string.Empty;
                NewCustomerPhone = string.Empty;
                NewCustomerAddress = string.Empty;
                NewCustomerInitialBalance = 0;
                NewCustomerNotes = string.Empty;
                
                await LoadCustomersAsync();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
                    }

        }

        /// <summary>
        /// Switches to charge mode and clears the amount, reference and notes. Changing
        /// TransactionType re-evaluates whether the process command may run.
        /// </summary>
        [RelayCommand]
        private void QuickCharge()
        {
            TransactionType = "Charge";
            TransactionAmount = 0;
            TransactionReference = string.Empty;
            TransactionNotes = string.Empty;
        }

        [RelayCommand]
        private void QuickDiscount()
        {
            TransactionType = "Discount";
            TransactionAmount = 0;
            TransactionReference = string.Empty;
            TransactionNotes = string.Empty;
        }

        /// <summary>
        /// Waives only the IQD debt; USD and gold balances are left as they are. The admin check is
        /// repeated in the body because ProcessTransactionAsync is called directly below.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
        private async Task QuickWaiveAll()
        {
            if (!_currentUserService.IsAdmin)
            {
                System.Windows.MessageBox.Show("عذراً، هذه العملية تتطلب صلاحيات مدير النظام (Admin).", "صلاحيات غير كافية", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Stop);
                return;
            }

            if (SelectedCustomer == null) return;

            if (CurrentDebtIQD <= 0)
            {
                System.Windows.MessageBox.Show("لا يوجد دين لإسقاطه.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            var result = System.Windows.MessageBox.Show(
                $"هل تريد سماح (إسقاط) كامل الدين البالغ {CurrentDebtIQD:N0} د.ع للعميل {SelectedCustomer.CustomerName}؟",
                "تأكيد السماح", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);

            // With a YesNo box, anything other than No is Yes.
            if (result != System.Windows.MessageBoxResult.No)
            {
                TransactionType = "Discount";
                TransactionAmount = CurrentDebtIQD;
                TransactionReference = $"WAIVE-{DateTime.Now:yyyyMMddHHmm}";
                TransactionNotes = "سماح كامل الرصيد - " + SelectedCustomer.CustomerName;
                // The direct call skips the command's CanExecute, which is covered by the admin
                // check above. The reference carries the current time to the minute.
                await ProcessTransactionAsync();
            }
        }

        /// <summary>
        /// Payment mode posts a mixed settlement from the Settle* fields and ignores
        /// TransactionAmount. Charge and Discount post TransactionAmount through
        /// ProcessCustomerTransactionCommand.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExecuteProcessTransaction))]
        private async Task ProcessTransactionAsync()
        {
            if (SelectedCustomer == null)
            {
                System.Windows.MessageBox.Show("يرجى اختيار عميل أولاً.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // When the register-session check returns true, nothing is posted.
            if (_registerSession.BlockIfClosed()) return;

            try
            {
                // The id is captured before the awaits, because the reselection at the end must
                // use the customer that was posted against.
                var currentId = SelectedCustomer.Id;

                CustomerLedgerCommandResult result;
                if (TransactionType == "Payment")
                {
                    // تسوية مختلطة: نقد بأكثر من عملة + تسليم مبلوجة على الحساب
                    result = await _mediator.Send(new SettleCustomerDebtCommand(
                        currentId, SettleDebtCurrency, SettleCashIQD, SettleCashUSD,
                        SettleExchangeRate, SettleScrapWeight, SettleScrapKarat, SettleScrapPricePerGram,
                        TransactionReference, TransactionNotes));
                }
                else
                {
                    result = await _mediator.Send(new ProcessCustomerTransactionCommand(
                        currentId,
                        TransactionType,
                        TransactionAmount,
                        TransactionReference,
                        TransactionNotes));
                }

                if (!result.Success)
                {
                    System.Windows.MessageBox.Show(result.Message, "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                System.Windows.MessageBox.Show(result.Message, "نجاح", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                // The inputs are cleared only on success, so a rejected settlement keeps the
                // entered amounts.
                ResetSettlementInputs();
                TransactionAmount = 0;
                TransactionReference = string.Empty;
                TransactionNotes = string.Empty;

                await LoadCustomersAsync();

                SelectedCustomer = null;
                SelectedCustomer = Customers.FirstOrDefault(x => x.Id == currentId);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
                    }
        }

        private readonly ITransactionReversalService _reversalService;

        /// <summary>
        /// Only lines marked CanReverse can be cancelled. Non-admin users may cancel only lines
        /// whose entry date, taken as UTC and converted to local time, falls on today's local date.
        /// </summary>
        [RelayCommand]
        private async Task CancelTransactionAsync(GeneralLedgerLineDto line)
        {
            if (line == null || !line.CanReverse || SelectedCustomer == null) return;
            if (_registerSession.BlockIfClosed()) return;

            if (!_currentUserService.IsAdmin)
            {
                var lineDate = DateTime.SpecifyKind(line.EntryDate, DateTimeKind.Utc).ToLocalTime();
                if (lineDate.Date != DateTime.Today)
                {
                    System.Windows.MessageBox.Show("لا يمكن للكاشير إلغاء حركات الأيام السابقة. يرجى مراجعة مدير النظام (Admin).", 
                        "صلاحيات غير كافية", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Stop);
                    return;
                }
            }

            // A debit shows as "+", a credit as "-", and a line with neither shows no IQD amount.
            // The USD and gold display texts are appended, and the trimmed description is passed
            // to the reversal service.
            var amountText = line.DebitIQD > 0 ? $"+{line.DebitIQD:N0} د.ع" : line.CreditIQD > 0 ? $"-{line.CreditIQD:N0} د.ع" : string.Empty;
            var movementDescription = $"{line.EntryDate:dd/MM/yyyy} - {line.Description} {amountText} {line.DisplayUsd} {line.DisplayGold}".Trim();

            // The reload and reselection happen only when the reversal service reports success.
            if (await _reversalService.ReverseAsync(line.JournalEntryId, movementDescription))
            {
                var currentId = SelectedCustomer.Id;
                await LoadCustomersAsync();
                SelectedCustomer = null;
                SelectedCustomer = Customers.FirstOrDefault(x => x.Id == currentId);
            }
        }

        /// <summary>
        /// The success message is shown whenever the command returns without throwing. The
        /// selection is not refreshed here, so the over-limit warning keeps its earlier state.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
        private async Task UpdateCreditLimitsAsync()
        {
            if (SelectedCustomer == null) return;

            try
            {
                var currentId = SelectedCustomer.Id;
                await _mediator.Send(new UpdateCustomerCreditLimitCommand(
                    currentId,
                    CreditLimitIQD,
                    CreditLimitUSD,
                    CreditLimitGold,
                    HardLimitEnabled,
                    0m));

                System.Windows.MessageBox.Show("تم تحديث سقف المديونية بنجاح.", "نجاح", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                await LoadCustomersAsync();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
                    }
        }

        [RelayCommand]
        private async Task PrintStatementAsync()
        {
            if (SelectedCustomer == null)
            {
                System.Windows.MessageBox.Show("يرجى اختيار عميل أولاً.", "تنبيه", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            try
            {
                var storeSettings = await _mediator.Send(new ZalvoFen.Application.Features.Settings.GetSystemSettingsQuery());

                // Prints the bound collection, so the date range and summary grouping apply. The
                // currency and search filters live only on the view and do not affect the
                // printout.
                _printService.PrintCustomerStatement(
                    SelectedCustomer,
                    SelectedCustomerTransactions,
                    storeSettings.StoreName,
                    storeSettings.StoreAddress,
                    storeSettings.ContactPhone,
                    storeSettings.TaxNumber,
                    "د.ع",
                    storeSettings.InvoiceNote,
                    storeSettings.StoreLogoBase64);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
                    }

        }

        /// <summary>
        /// Both dates are assigned under the flag so that their change handlers skip their own
        /// loads, and one load runs at the end. The flag is cleared before the await.
        /// </summary>
        private async Task SetDateRangeAsync(DateTime? from, DateTime? to)
        {
            if (_isSettingDateRange) return;
            _isSettingDateRange = true;
            FromDate = from;
            ToDate = to;
            _isSettingDateRange = false;
            await LoadTransactionsAsync();
        }

        /// <summary>
        /// Ranges end at the last second of a day: "today" runs from 00:00:00 to 23:59:59. "This
        /// week" starts on Sunday because Sunday's DayOfWeek is 0, so on a Wednesday it goes back
        /// three days.
        /// </summary>
        [RelayCommand] private async Task FilterToday() => await SetDateRangeAsync(DateTime.Today, DateTime.Today.AddDays(1).AddSeconds(-1));
        [RelayCommand] private async Task FilterYesterday() => await SetDateRangeAsync(DateTime.Today.AddDays(-1), DateTime.Today.AddSeconds(-1));
        [RelayCommand] private async Task FilterThisWeek() => await SetDateRangeAsync(DateTime.Today.AddDays(-(int)DateTime.Today.DayOfWeek), DateTime.Today.AddDays(1).AddSeconds(-1));
        [RelayCommand] private async Task FilterThisMonth() => await SetDateRangeAsync(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today.AddDays(1).AddSeconds(-1));
        [RelayCommand] private async Task FilterAll() => await SetDateRangeAsync(null, null);

        /// <summary>
        /// A manual date edit starts a fire-and-forget load. Loads that overlap are queued by
        /// LoadTransactionsAsync.
        /// </summary>
        partial void OnFromDateChanged(DateTime? value)
        {
            if (_isSettingDateRange) return;
            _ = LoadTransactionsAsync();
        }

        partial void OnToDateChanged(DateTime? value)
        {
            if (_isSettingDateRange) return;
            _ = LoadTransactionsAsync();
        }

        /// <summary>
        /// Changing the currency or search text only refreshes the view, with no query. The summary
        /// toggle regroups the cached lines.
        /// </summary>
        partial void OnSelectedCurrencyChanged(string value) => _transactionsView?.Refresh();
        partial void OnIsSummaryViewChanged(bool value) => ApplyViewMode();
        partial void OnTransactionSearchTextChanged(string value) => _transactionsView?.Refresh();

        /// <summary>
        /// Every change to the search text reloads all customers from the repository and recomputes
        /// the balances.
        /// </summary>
        partial void OnSearchTextChanged(string value)
        {
            _ = LoadCustomersAsync();
        }

    }
}
