/*
 * Manages the expense screen. It loads expenses for a date range through the mediator, shows them
 * in a text-filtered view and totals them without owner withdrawals. It also loads a per-category
 * summary, extra categories and the cash balance. One form serves both create and edit: while
 * EditingExpenseId holds a value, the save command sends an update instead of a create. A new
 * expense can print a voucher and sends a Telegram message or alert. Delete and the report print
 * reuse the same settings and reload paths. Each reload replaces the collection and its view, so
 * the filter is attached again every time.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Application.Features.Expenses;
using ZalvoFen.Application.Common.Interfaces;
using MediatR;
using ZalvoFen.Wpf.Services;

namespace ZalvoFen.Wpf.ViewModels;

public partial class ExpensesViewModel : ObservableObject
{
    /// <summary>
    /// Every query and command in this class goes through this mediator, including the system
    /// settings read before saving or printing.
    /// </summary>
    private readonly IMediator _mediator;
    private readonly IRegisterSessionService _registerSession;
    private readonly ITelegramBotService _telegramBotService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IPrintService _printService;

    [ObservableProperty]
    private ObservableCollection<ExpenseDto> _expenses = new();

    [ObservableProperty]
    private ObservableCollection<CategorySummaryDto> _categorySummary = new();

    [ObservableProperty]
    private string _selectedCategory = "نثريات";

    [ObservableProperty]
    private decimal _expenseAmount;

    [ObservableProperty]
    private string _expenseCurrency = "IQD";

    [ObservableProperty]
    private DateTime _expenseDate = DateTime.Now;

    [ObservableProperty]
    private string _expenseNotes = string.Empty;

    /// <summary>
    /// The same start and end dates are passed to both the list query and the category summary
    /// query, so the two always cover one range.
    /// </summary>
    [ObservableProperty]
    private DateTime _filterStartDate;

    [ObservableProperty]
    private DateTime _filterEndDate;

    /// <summary>
    /// This text filters only on the client through FilterExpenses and never reaches the queries.
    /// </summary>
    [ObservableProperty]
    private string _expenseFilterText = string.Empty;

    /// <summary>
    /// This view is replaced on each load, because the default view belongs to one collection
    /// instance and Expenses is rebuilt every time.
    /// </summary>
    private ICollectionView? _expenseView;
    public ICollectionView? ExpenseView
    {
        get => _expenseView;
        set => SetProperty(ref _expenseView, value);
    }

    /// <summary>
    /// PrintExpenseReportAsync prints this stored total rather than summing again, so it reflects
    /// the last successful load.
    /// </summary>
    [ObservableProperty]
    private decimal _totalExpenses;

    /// <summary>
    /// This seeded list only grows: LoadCategoriesAsync appends values it does not already hold,
    /// and nothing in this class removes entries.
    /// </summary>
    public ObservableCollection<string> Categories { get; } = new()
    {
        "إيجار", "رواتب", "كهرباء ومياه", "صيانة", "نثريات", "تأمين", "ضرائب", "أخرى", "سحوبات شخصية"
    };

    public ExpensesViewModel(IMediator mediator, IRegisterSessionService registerSession,
                              ITelegramBotService telegramBotService,
                              ICurrentUserService currentUserService, IPrintService printService)
    {
        _mediator = mediator;
        _registerSession = registerSession;
        _telegramBotService = telegramBotService;
        _currentUserService = currentUserService;
        _printService = printService;
        // The range runs from midnight on the first of the current month to the time of
        // construction, so FilterEndDate carries a time of day.
        FilterStartDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        FilterEndDate = DateTime.Now;
        // A constructor cannot await, so the load is discarded and runs on. Its own handlers catch
        // failures, so nothing is left unobserved.
        _ = LoadExpensesAsync();
    }

    [RelayCommand]
    public async Task LoadExpensesAsync()
    {
        try
        {
            var items = await _mediator.Send(new GetExpensesQuery(FilterStartDate, FilterEndDate));
            Expenses = new ObservableCollection<ExpenseDto>(items);

            // The filter must be set again after GetDefaultView, because the new collection comes
            // with a fresh view that has no filter.
            ExpenseView = CollectionViewSource.GetDefaultView(Expenses);
            ExpenseView.Filter = FilterExpenses;

            // إجمالي تشغيلي — الشطب للمالك لا يُحسب كمصروف
            TotalExpenses = items
                .Where(x => !ExpenseAccountRouting.IsOwnerWithdrawal(x.Category))
                .Sum(x => x.Amount);

            // The summary runs only if the list query succeeded. One exception from either query
            // shows a single message and leaves the other properties as they were.
            var summary = await _mediator.Send(new GetExpenseCategorySummaryQuery(FilterStartDate, FilterEndDate));
            CategorySummary = new ObservableCollection<CategorySummaryDto>(summary);
        }
        catch (Exception)
        {
            MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
        }
        // These two calls sit outside the try, so categories and the cash balance still refresh
        // after a failed list load.
        await LoadCategoriesAsync();
        await LoadCashBalanceAsync();
    }

    private async Task LoadCategoriesAsync()
    {
        try
        {
            var cats = await _mediator.Send(new GetExpenseCategoriesQuery());
            // Server values are trimmed, blank ones are dropped and duplicates are removed. A
            // value with surrounding spaces therefore matches a seeded entry instead of being
            // added twice. Failures are ignored and the list keeps its current entries.
            foreach (var c in cats.Select(c => c.Trim()).Where(c => c.Length > 0).Distinct())
            {
                if (!Categories.Contains(c)) Categories.Add(c);
            }
        }
        catch (Exception) { }
    }

    [ObservableProperty]
    private decimal _cashBalanceIQD;

    [ObservableProperty]
    private decimal _cashBalanceUSD;

    [ObservableProperty]
    private bool _isCashBalanceAvailable;

    /// <summary>
    /// A failure only clears IsCashBalanceAvailable. The two balance properties keep their previous
    /// values.
    /// </summary>
    public async Task LoadCashBalanceAsync()
    {
        try
        {
            var balance = await _mediator.Send(new GetExpenseCashBalanceQuery());
            CashBalanceIQD = balance.BalanceIQD;
            CashBalanceUSD = balance.BalanceUSD;
            IsCashBalanceAvailable = true;
        }
        catch (Exception)
        {
            IsCashBalanceAvailable = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    private async Task CreateExpenseAsync()
    {
        // The admin check is repeated in the body, so a call that gets past CanExecute still stops
        // here with a message.
        if (!_currentUserService.IsAdmin)
        {
            MessageBox.Show("عذراً، هذه العملية تتطلب صلاحيات مدير النظام (Admin).", "صلاحيات غير كافية", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // When BlockIfClosed returns true, the save ends before settings are read or anything is
        // sent.
        if (_registerSession.BlockIfClosed())
            return;

        if (ExpenseAmount <= 0)
        {
            MessageBox.Show("يرجى إدخال مبلغ صحيح.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            var settings = await _mediator.Send(new ZalvoFen.Application.Features.Settings.GetSystemSettingsQuery());
            // A rate of zero or less falls back to 1500, so 20 USD becomes 30,000. finalAmount
            // feeds only the Telegram text and the alert threshold. The create and update commands
            // get the unconverted ExpenseAmount and ExpenseCurrency.
            var usdRate = settings.UsdToIqdRate > 0 ? settings.UsdToIqdRate : 1500m;
            var finalAmount = ExpenseCurrency == "USD" ? ExpenseAmount * usdRate : ExpenseAmount;

            var note = ExpenseNotes;
            // The user name is preferred and the user id is the fallback. If both are blank, the
            // save stops before any command is sent.
            var createdBy = !string.IsNullOrWhiteSpace(_currentUserService.UserName)
                ? _currentUserService.UserName
                : _currentUserService.UserId;
            
            if (string.IsNullOrWhiteSpace(createdBy))
            {
                MessageBox.Show("تعذر تحديد المستخدم الحالي. يرجى تسجيل الدخول مرة أخرى.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Edit mode
            if (EditingExpenseId.HasValue)
            {
                // An update sends neither createdBy, a voucher prompt nor a Telegram message.
                // CancelEdit runs before the reload so the form leaves edit mode even if the
                // reload fails.
                await _mediator.Send(new UpdateExpenseCommand(EditingExpenseId.Value, SelectedCategory, ExpenseAmount, ExpenseDate, note, ExpenseCurrency));
                MessageBox.Show("تم تحديث المصروف بنجاح", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                CancelEdit();
                await LoadExpensesAsync();
                return;
            }

            // The voucher is printed from these copies taken before the create call, while the
            // Telegram text below reads the form properties again.
            var savedCategory = SelectedCategory;
            var savedAmount = ExpenseAmount;
            var savedCurrency = ExpenseCurrency;
            var savedDate = ExpenseDate;

            var newExpenseId = await _mediator.Send(new CreateExpenseCommand(SelectedCategory, ExpenseAmount, ExpenseDate, note, createdBy, ExpenseCurrency));

            // طباعة سند الصرف — اختيارية
            var printResult = MessageBox.Show(
                "تم الحفظ بنجاح. هل تريد طباعة سند صرف؟",
                "نجاح",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (printResult == MessageBoxResult.Yes)
            {
                try
                {
                    // Only the first eight characters of the id's default string form are used,
                    // uppercased. An id starting 3f2a9c1e gives EXP-3F2A9C1E.
                    var voucherNumber = $"EXP-{newExpenseId.ToString().Substring(0, 8).ToUpperInvariant()}";
                    _printService.PrintExpenseVoucher(
                        voucherNumber,
                        savedDate,
                        savedCategory,
                        savedAmount,
                        savedCurrency,
                        note,
                        createdBy,
                        settings.StoreName,
                        settings.StoreAddress,
                        settings.ContactPhone,
                        settings.StoreLogoBase64 ?? "");
                }
                catch (Exception)
                {
                    // الطباعة فشلت لكن حفظ المصروف نجح — نُعلم المستخدم بلطف
                    MessageBox.Show($"تم حفظ المصروف، لكن تعذرت طباعة سند الصرف.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            // A USD entry shows both figures. At a rate of 1500, 20 USD reads as 20.00 $ with
            // about 30,000 dinars beside it, with separators depending on the current culture.
            var msg = $"📉 <b>تسجيل مصروف جديد</b>\n" +
                      $"القسم: <b>{SelectedCategory}</b>\n" +
                      $"المبلغ: <code>{(ExpenseCurrency == "USD" ? ($"{ExpenseAmount:N2} $ (≈ {finalAmount:N0} د.ع)") : $"{finalAmount:N0} د.ع")}</code>\n" +
                      $"بواسطة: <b>{createdBy}</b>\n" +
                      $"الملاحظات: {note}";

            // The threshold is checked against the dinar figure. A 70 USD expense at a rate of
            // 1500 is 105,000 IQD, so it goes out as an alert rather than a plain message.
            // The expense is already recorded, so a failed notification is ignored.
            try
            {
                if (finalAmount >= 100000m)
                {
                    await _telegramBotService.SendAlertAsync($"⚠️ <b>تنبيه مصروف كبير!</b>\n{msg}");
                }
                else
                {
                    await _telegramBotService.SendMessageAsync(msg);
                }
            }
            catch (Exception)
            {
            }

            // Only amount, currency and notes are reset here. Category and date stay for the next
            // entry, unlike CancelEdit, which resets every field.
            ExpenseAmount = 0;
            ExpenseCurrency = "IQD";
            ExpenseNotes = string.Empty;
            await LoadExpensesAsync();
        }
        catch (Exception ex)
        {
            // This catch covers the settings read and the create or update. LoadExpensesAsync
            // handles its own errors, so they never reach this handler.
            MessageBox.Show(ZalvoFen.Wpf.Helpers.UserErrorMessages.From(ex, "Expenses.Save"), "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private bool CanExecuteAdmin() => _currentUserService.IsAdmin;

    /// <summary>
    /// Non-expense items are hidden and blank text shows every row. Category and notes match
    /// case-insensitively, while the amount is matched in its N0 text. Under a comma separator,
    /// 150000 becomes 150,000, so "150,0" matches but "1500" does not.
    /// </summary>
    private bool FilterExpenses(object obj)
    {
        if (obj is not ExpenseDto expense) return false;

        if (string.IsNullOrWhiteSpace(ExpenseFilterText)) return true;

        var filterText = ExpenseFilterText.Trim();
        return (expense.Category?.Contains(filterText, StringComparison.OrdinalIgnoreCase) ?? false) ||
               (expense.Notes?.Contains(filterText, StringComparison.OrdinalIgnoreCase) ?? false) ||
               expense.Amount.ToString("N0").Contains(filterText);
    }

    /// <summary>
    /// The generated setter calls this hook, and Refresh re-runs FilterExpenses over the current
    /// view. Without it the view keeps its old result until the next load.
    /// </summary>
    partial void OnExpenseFilterTextChanged(string value)
    {
        ExpenseView?.Refresh();
    }

    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    private async Task DeleteExpenseAsync(ExpenseDto? expense)
    {
        if (!_currentUserService.IsAdmin)
        {
            MessageBox.Show("عذراً، هذه العملية تتطلب صلاحيات مدير النظام (Admin).", "صلاحيات غير كافية", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // A null item is ignored only after the admin check, so a non-admin still sees the
        // permission message.
        if (expense == null) return;

        var result = MessageBox.Show("هل أنت متأكد من حذف هذا المصروف؟", "تأكيد",
            MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;

        try
        {
            // The delete alert always labels the stored Amount as dinars, even for an expense
            // entered in USD.
            await _mediator.Send(new DeleteExpenseCommand(expense.Id));
            // The alert is sent only after the delete succeeds. If sending it throws, it is
            // ignored, since the record is already deleted, and the list is still reloaded.
            try { await _telegramBotService.SendAlertAsync($"تم <b>حذف</b> مصروف من النظام!\nالمبلغ: <code>{expense.Amount:N0} د.ع</code>\nالقسم: <b>{expense.Category}</b>"); } catch (Exception) { }
            await LoadExpensesAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ZalvoFen.Wpf.Helpers.UserErrorMessages.From(ex, "Expenses.Delete"), "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // === Edit mode ===
    private Guid? _editingExpenseId;
    /// <summary>
    /// SetProperty raises a change only for EditingExpenseId. IsEditing and IsNotEditing are
    /// computed, so every place that sets this id must also raise those two names, as EditExpense
    /// and CancelEdit do.
    /// </summary>
    public Guid? EditingExpenseId
    {
        get => _editingExpenseId;
        set => SetProperty(ref _editingExpenseId, value);
    }

    public bool IsEditing => EditingExpenseId.HasValue;
    public bool IsNotEditing => !EditingExpenseId.HasValue;

    private CommunityToolkit.Mvvm.Input.RelayCommand<ZalvoFen.Application.Features.Expenses.ExpenseDto?>? _editExpenseCommand;
    /// <summary>
    /// The command is created on first access. Its CanExecute ignores the parameter and checks only
    /// admin status.
    /// </summary>
    public CommunityToolkit.Mvvm.Input.IRelayCommand<ZalvoFen.Application.Features.Expenses.ExpenseDto?> EditExpenseCommand => _editExpenseCommand ??= new CommunityToolkit.Mvvm.Input.RelayCommand<ZalvoFen.Application.Features.Expenses.ExpenseDto?>(EditExpense, _ => CanExecuteAdmin());

    private void EditExpense(ZalvoFen.Application.Features.Expenses.ExpenseDto? expense)
    {
        if (expense == null) return;
        EditingExpenseId = expense.Id;
        OnPropertyChanged(nameof(IsEditing));
        OnPropertyChanged(nameof(IsNotEditing));
        SelectedCategory = expense.Category;
        ExpenseCurrency = expense.Currency;
        // عند الحفظ UpdateExpenseCommand يحوّل للدينار حسب العملة — الحقل يعرض المبلغ الأصلي
        ExpenseAmount = expense.OriginalAmount > 0 ? expense.OriginalAmount : expense.Amount;
        ExpenseDate = expense.ExpenseDate;
        ExpenseNotes = expense.Notes ?? string.Empty;
    }

    private CommunityToolkit.Mvvm.Input.RelayCommand? _cancelEditCommand;
    public CommunityToolkit.Mvvm.Input.IRelayCommand CancelEditCommand => _cancelEditCommand ??= new CommunityToolkit.Mvvm.Input.RelayCommand(CancelEdit);

    /// <summary>
    /// Also called after a successful update, so both paths return the form to its defaults.
    /// </summary>
    private void CancelEdit()
    {
        EditingExpenseId = null;
        OnPropertyChanged(nameof(IsEditing));
        OnPropertyChanged(nameof(IsNotEditing));
        SelectedCategory = "نثريات";
        ExpenseAmount = 0m;
        ExpenseCurrency = "IQD";
        ExpenseDate = DateTime.Now;
        ExpenseNotes = string.Empty;
    }

    [RelayCommand]
    private async Task PrintExpenseReportAsync()
    {
        try
        {
            // The report reads Expenses, not ExpenseView, so the text filter does not narrow the
            // printed rows. Owner withdrawals are excluded here, to match TotalExpenses.
            if (Expenses == null || !Expenses.Any())
            {
                MessageBox.Show("لا توجد مصروفات لطباعتها.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var settings = await _mediator.Send(new ZalvoFen.Application.Features.Settings.GetSystemSettingsQuery());

            _printService.PrintExpenseReport(
                Expenses.Where(x => !ZalvoFen.Application.Features.Accounting.ExpenseAccountRouting.IsOwnerWithdrawal(x.Category)),
                TotalExpenses,
                FilterStartDate,
                FilterEndDate,
                settings.StoreName,
                settings.StoreAddress,
                settings.ContactPhone,
                settings.StoreLogoBase64 ?? ""
            );
        }
        catch (Exception)
        {
            // A failed settings read and a failed print both end here with the same message.
            MessageBox.Show("حدث خطأ أثناء طباعة الكشف.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
