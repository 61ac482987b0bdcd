/*
 * Drives an end-of-day cash closure screen. It loads a ledger snapshot through a mediator query
 * and lets an admin add or remove expenses that are held only in memory. From these it recomputes
 * expected cash and count differences in dinars and dollars, then sends a closure command with the
 * counted amounts. Changes to the dinar count, the dollar count or the local expense list rerun
 * CalculateNetDifference, so the shown figures stay in step. After a successful closure the form
 * is reset and reloaded from a fresh snapshot.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MediatR;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Domain.Entities;
using System.Windows;
using System.IO;
using Microsoft.Win32;
using ClosedXML.Excel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Repositories;
using Path = System.IO.Path;

using ZalvoFen.Application.Features.Accounting.Commands;
using ZalvoFen.Wpf.Services;
using System.Threading.Tasks;

namespace ZalvoFen.Wpf.ViewModels;

public partial class EndOfDayZReportViewModel : ObservableObject
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly ICurrentUserService _currentUserService;
    private readonly IRegisterSessionService _registerSession;
    private readonly IMediator _mediator;
    private readonly IAccountingEngine _accountingEngine;
    private readonly ITelegramBotService _telegramBotService;
    private readonly IAuthorizationService _auth;

    [ObservableProperty]
    private decimal _totalSales;

    [ObservableProperty]
    private decimal _totalDeferredDebts;

    [ObservableProperty]
    private decimal _totalPurchases;

    [ObservableProperty]
    private decimal _totalExpenses;

    [ObservableProperty]
    private decimal _expectedCash;

    [ObservableProperty]
    private decimal _actualCashInRegister;

    [ObservableProperty]
    private decimal _netDifference;

    [ObservableProperty]
    private string _netDifferenceColor = "#1F2937";

    [ObservableProperty]
    private string _notes = string.Empty;

    [ObservableProperty]
    private bool _isDayClosed;

    [ObservableProperty]
    private ObservableCollection<ExpenseItemViewModel> _expenses = new();

    [ObservableProperty]
    private string _expenseDescriptionInput = string.Empty;

    [ObservableProperty]
    private decimal _expenseAmountInput;

    /// <summary>
    /// Expenses already recorded, as reported by the snapshot; TotalExpenses is always this figure
    /// plus the sum of the local Expenses list.
    /// </summary>
    private decimal _dbTotalExpenses;

    /// <summary>متوقع الدرج بالدينار من دفتر الأستاذ.</summary>
    private decimal _ledgerExpectedCash;

    /// <summary>متوقع الدرج بالدولار.</summary>
    private decimal _expectedCashUSD;
    public decimal ExpectedCashUSD { get => _expectedCashUSD; set => SetProperty(ref _expectedCashUSD, value); }

    /// <summary>المحصَّل الفعلي بالدولار.</summary>
    private decimal _actualCashInRegisterUSD;
    /// <summary>
    /// SetProperty returns true only when the value actually changes, so the difference is
    /// recomputed only on a real edit.
    /// </summary>
    public decimal ActualCashInRegisterUSD
    {
        get => _actualCashInRegisterUSD;
        set { if (SetProperty(ref _actualCashInRegisterUSD, value)) CalculateNetDifference(); }
    }

    /// <summary>فرق الجرد بالدولار.</summary>
    private decimal _netDifferenceUSD;
    public decimal NetDifferenceUSD { get => _netDifferenceUSD; set => SetProperty(ref _netDifferenceUSD, value); }

    /// <summary>
    /// Starts at the same neutral colour that DifferenceColor returns for a zero difference.
    /// </summary>
    private string _netDifferenceUSDColor = "#1F2937";
    public string NetDifferenceUSDColor { get => _netDifferenceUSDColor; set => SetProperty(ref _netDifferenceUSDColor, value); }

    /// <summary>رصيد الصندوق (بداية اليوم) بالدينار.</summary>
    private decimal _openingCashIQD;
    public decimal OpeningCashIQD { get => _openingCashIQD; set => SetProperty(ref _openingCashIQD, value); }

    /// <summary>رصيد الصندوق (بداية اليوم) بالدولار.</summary>
    private decimal _openingCashUSD;
    public decimal OpeningCashUSD { get => _openingCashUSD; set => SetProperty(ref _openingCashUSD, value); }

    /// <summary>صافي حركة اليوم بالدينار.</summary>
    private decimal _cashMovementIQD;
    public decimal CashMovementIQD { get => _cashMovementIQD; set => SetProperty(ref _cashMovementIQD, value); }

    /// <summary>صافي حركة اليوم بالدولار.</summary>
    private decimal _cashMovementUSD;
    public decimal CashMovementUSD { get => _cashMovementUSD; set => SetProperty(ref _cashMovementUSD, value); }

    /// <summary>سياسة الجرد: تحميل النقص على الكاشير أو تسجيله كخسارة.</summary>
    private bool _chargeShortageToCashier = true;
    /// <summary>
    /// Read when building the confirmation text and passed as the last argument of
    /// CloseDailySessionCommand.
    /// </summary>
    public bool ChargeShortageToCashier { get => _chargeShortageToCashier; set => SetProperty(ref _chargeShortageToCashier, value); }

    

    public EndOfDayZReportViewModel(IUnitOfWork unitOfWork, ICurrentUserService currentUserService, IRegisterSessionService registerSession, IMediator mediator, IAccountingEngine accountingEngine, ITelegramBotService telegramBotService, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _currentUserService = currentUserService;
        _registerSession = registerSession;
        _mediator = mediator;
        _accountingEngine = accountingEngine;
        _telegramBotService = telegramBotService;
        _auth = auth;

        // Not awaited, so the constructor returns before the figures arrive and they read zero
        // until the query completes; load errors are caught and shown inside the method.
        _ = LoadTodayDataAsync();
    }

    [RelayCommand]
    public async Task LoadTodayDataAsync(DateTime? cutoffTime = null)
    {
        try
        {
            // Set first so that OnIsDayClosedChanged refreshes the close command's enabled state
            // before the figures load.
            IsDayClosed = await Application.Common.DailyClosureGuard.IsTodayClosedAsync(_unitOfWork);

            // الحقائق المحاسبية تأتي من طبقة Application (نقاء المعماريّة)
            var snap = await _mediator.Send(new GetZReportSnapshotQuery());
            TotalSales = snap.TotalSales;
            // TotalPurchases shows the snapshot's total cash out.
            TotalPurchases = snap.TotalCashOut;
            TotalDeferredDebts = snap.TotalDeferredDebts;

            _dbTotalExpenses = snap.TotalExpenses;
            _ledgerExpectedCash = snap.ExpectedCashIQD;
            ExpectedCashUSD = snap.ExpectedCashUSD;
            OpeningCashIQD = snap.OpeningCashIQD;
            OpeningCashUSD = snap.OpeningCashUSD;

            // Local expenses outlive a reload, so refreshing keeps unsaved entries in the total;
            // for example, 50,000 recorded plus 20,000 local gives 70,000.
            TotalExpenses = _dbTotalExpenses + Expenses.Sum(x => x.Amount);

            CalculateNetDifference();
        }
        catch (Exception ex)
        {
            MessageBox.Show(Helpers.UserErrorMessages.From(ex, "ZReport.Print"));
        }
    }

    

    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    private async Task AddExpenseAsync()
    {
        // The role is checked inside the command as well as through the CanExecute gate.
        _auth.RequireRole(ZalvoFen.Domain.Enums.UserRole.Admin);
        // A blank description or an amount of zero or less is ignored without a message, and the
        // inputs are kept.
        if (!string.IsNullOrWhiteSpace(ExpenseDescriptionInput) && ExpenseAmountInput > 0)
        {
            Expenses.Add(new ExpenseItemViewModel { Description = ExpenseDescriptionInput, Amount = ExpenseAmountInput });
            TotalExpenses = _dbTotalExpenses + Expenses.Sum(x => x.Amount);

            CalculateNetDifference();
            // The inputs are cleared only after an entry has been accepted.
            ExpenseDescriptionInput = string.Empty;
            ExpenseAmountInput = 0;
            await Task.CompletedTask;
        }
    }

    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    private async Task RemoveExpenseAsync(object parameter)
    {
        _auth.RequireRole(ZalvoFen.Domain.Enums.UserRole.Admin);
        // The item is removed by reference; any other parameter type changes nothing.
        if (parameter is ExpenseItemViewModel item)
        {
            Expenses.Remove(item);
            TotalExpenses = _dbTotalExpenses + Expenses.Sum(x => x.Amount);
            CalculateNetDifference();
        }
        await Task.CompletedTask;
    }

    [RelayCommand(CanExecute = nameof(CanCloseDayAdmin))]
    private async Task CloseDayAsync()
    {
        // Blocks a second closure on the same day even if the command is still enabled.
        if (IsDayClosed)
        {
            MessageBox.Show("تم إغلاق الصندوق اليوم مسبقاً. لا يمكنك إغلاق الصندوق أكثر من مرة في اليوم.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A zero count against a positive expected amount needs explicit confirmation before
        // closing.
        if (ActualCashInRegister == 0 && ExpectedCash > 0)
        {
            if (MessageBox.Show("النقد الفعلي في الدرج صفر. هل أنت متأكد من رغبتك في الإغلاق؟", "تأكيد", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
        }

        // A nonzero difference in either currency needs confirmation, and the wording depends on
        // the shortage policy.
        if (NetDifference != 0 || NetDifferenceUSD != 0)
        {
            string mode = ChargeShortageToCashier ? "يُحمَّل العجز على ذمة الكاشير" : "يُسجَّل العجز كمصروف عجز صندوق";
            if (MessageBox.Show(
                $"يوجد فرق في الجرد:\nالدينار: {NetDifference:N0} د.ع\nالدولار: {NetDifferenceUSD:N2} $\n\n" +
                $"سيُرحَّل الفرق بقيد تسوية ({mode}، والفائض كإيراد فائض صندوق). هل تريد المتابعة؟",
                "تأكيد فرق الجرد", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
        }

        try
        {
            // قيد الإغلاق يُنشأ عبر الـ Command
            var expenseInputs = Expenses
                .Select(x => new DailyClosureExpenseInput(x.Description, x.Amount))
                .ToList();

            // Sends the dinar count, the notes, the local expenses, the dollar count and the
            // shortage policy, in that order.
            var result = await _mediator.Send(new CloseDailySessionCommand(
                ActualCashInRegister,
                Notes,
                expenseInputs,
                ActualCashInRegisterUSD,
                ChargeShortageToCashier));

            if (!result.Success)
            {
                // An already-closed result marks the day closed here too, which disables the close
                // command.
                if (result.AlreadyClosed) IsDayClosed = true;
                MessageBox.Show(
                    result.Message,
                    "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The register session is marked closed only after the command reports success.
            _registerSession.MarkDayClosed();

            MessageBox.Show(
                result.Message,
                "تم بنجاح", MessageBoxButton.OK, MessageBoxImage.Information);

            // Setting the counts to zero triggers recalculation through the change hooks.
            ActualCashInRegister = 0;
            ActualCashInRegisterUSD = 0;
            Notes = string.Empty;
            Expenses.Clear();
            // Falls back to the recorded expenses before the reload overwrites the figures.
            TotalExpenses = _dbTotalExpenses;
            await LoadTodayDataAsync(result.CutoffTime);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Helpers.UserErrorMessages.From(ex, "ZReport.CloseDay"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    partial void OnActualCashInRegisterChanged(decimal value) => CalculateNetDifference();

    partial void OnIsDayClosedChanged(bool value) => CloseDayCommand.NotifyCanExecuteChanged();

    /// <summary>
    /// Worked example: a ledger of 500,000 with 20,000 in local expenses gives an expected 480,000;
    /// an opening balance of 100,000 gives a movement of 380,000; a count of 470,000 gives -10,000,
    /// a shortage shown in red. The dollar side has no local expense deduction.
    /// </summary>
    private void CalculateNetDifference()
    {
        // الدرج يبنى على دفتر الأستاذ النقدي مطروحاً منه المصروفات المضافة محلياً
        ExpectedCash = _ledgerExpectedCash - Expenses.Sum(x => x.Amount);
        CashMovementIQD = ExpectedCash - OpeningCashIQD;
        CashMovementUSD = ExpectedCashUSD - OpeningCashUSD;
        NetDifference = ActualCashInRegister - ExpectedCash;
        NetDifferenceUSD = ActualCashInRegisterUSD - ExpectedCashUSD;
        NetDifferenceColor = DifferenceColor(NetDifference);
        NetDifferenceUSDColor = DifferenceColor(NetDifferenceUSD);
    }

    /// <summary>
    /// A negative difference is red, a positive one green, and zero the neutral colour.
    /// </summary>
    private static string DifferenceColor(decimal difference)
        => difference < 0 ? "#DC2626" : (difference > 0 ? "#16A34A" : "#1F2937");

    private bool CanExecuteAdmin() => _currentUserService.IsAdmin;
    private bool CanCloseDay() => !IsDayClosed;
    /// <summary>
    /// Gates the close command; it needs both an admin user and a day not yet closed.
    /// </summary>
    private bool CanCloseDayAdmin() => _currentUserService.IsAdmin && !IsDayClosed;

}

public partial class ExpenseItemViewModel : ObservableObject
{
    /// <summary>
    /// One expense entered on this screen, kept in memory until the day is closed; its Amount feeds
    /// the totals and the expected cash.
    /// </summary>
    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    private decimal _amount;
}
