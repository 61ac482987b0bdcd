/*
 * Loads three accounting reports through MediatR queries and exposes them as bindable properties:
 * a trial balance, an income statement and a balance sheet, with per-currency totals and KPI
 * figures. The constructor starts a full load right away. Each loader catches its own exceptions
 * and shows a message box, so one failing report does not stop the others. The trial balance is
 * wrapped in a filtered collection view, which is re-evaluated whenever the filter text changes.
 * Export commands hand the loaded data to the Excel service, and an admin-only command closes the
 * fiscal year, sends a bot alert and reloads every report.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MediatR;
using ZalvoFen.Wpf.Services;
using ZalvoFen.Application.Features.Accounting.Queries;
using ZalvoFen.Application.Features.Accounting.Commands;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Wpf.ViewModels;

public partial class FinancialReportsViewModel : ObservableObject
{
    /// <summary>
    /// Dispatches every report query and the fiscal-year closing command.
    /// </summary>
    private readonly IMediator _mediator;
    private readonly IExcelExportService _excelExportService;
    private readonly ITelegramBotService _telegramBotService;
    private readonly ICurrentUserService _currentUserService;

    /// <summary>
    /// Optional period bounds, passed unchanged (null included) to the trial balance and income
    /// statement queries; ToDate is also a fallback for the balance sheet date.
    /// </summary>
    [ObservableProperty]
    private DateTime? _fromDate;

    [ObservableProperty]
    private DateTime? _toDate;

    /// <summary>
    /// Balance sheet date, initialised to the moment the view model is created.
    /// </summary>
    [ObservableProperty]
    private DateTime? _asOfDate = DateTime.Now;

    [ObservableProperty]
    private ObservableCollection<TrialBalanceDto> _trialBalance = new();

    [ObservableProperty]
    private string _trialBalanceFilterText = string.Empty;

    /// <summary>
    /// Is null until the first successful trial balance load, and is replaced on each load because
    /// the underlying collection is replaced.
    /// </summary>
    [ObservableProperty]
    private ICollectionView _trialBalanceView;

    /// <summary>
    /// Totals are summed over every loaded row, not only the rows that pass the filter.
    /// </summary>
    [ObservableProperty]
    private decimal _trialBalanceTotalDebitIQD;

    [ObservableProperty]
    private decimal _trialBalanceTotalCreditIQD;

    [ObservableProperty]
    private decimal _trialBalanceTotalDebitUSD;

    [ObservableProperty]
    private decimal _trialBalanceTotalCreditUSD;

    [ObservableProperty]
    private decimal _trialBalanceTotalDebitEUR;

    [ObservableProperty]
    private decimal _trialBalanceTotalCreditEUR;

    [ObservableProperty]
    private decimal _trialBalanceTotalDebitGold;

    [ObservableProperty]
    private decimal _trialBalanceTotalCreditGold;

    [ObservableProperty]
    private IncomeStatementDto _incomeStatement;

    [ObservableProperty]
    private BalanceSheetDto _balanceSheet;

    /// <summary>
    /// KPI values are copies of fields from the last successfully loaded income statement and
    /// balance sheet.
    /// </summary>
    [ObservableProperty]
    private decimal _kpiNetIncomeIQD;

    [ObservableProperty]
    private decimal _kpiNetIncomeUSD;

    [ObservableProperty]
    private decimal _kpiNetIncomeEUR;

    [ObservableProperty]
    private decimal _kpiNetIncomeGold;

    [ObservableProperty]
    private decimal _kpiTotalAssetsIQD;

    [ObservableProperty]
    private decimal _kpiTotalAssetsUSD;

    [ObservableProperty]
    private decimal _kpiTotalAssetsEUR;

    [ObservableProperty]
    private decimal _kpiTotalAssetsGold;

    [ObservableProperty]
    private decimal _kpiTotalLiabilitiesIQD;

    [ObservableProperty]
    private decimal _kpiTotalLiabilitiesUSD;

    [ObservableProperty]
    private decimal _kpiTotalLiabilitiesEUR;

    [ObservableProperty]
    private decimal _kpiTotalLiabilitiesGold;

    public FinancialReportsViewModel(IMediator mediator, IExcelExportService excelExportService, ITelegramBotService telegramBotService, ICurrentUserService currentUserService)
    {
        _mediator = mediator;
        _excelExportService = excelExportService;
        _telegramBotService = telegramBotService;
        _currentUserService = currentUserService;
        
        // Initial data load
        LoadAllReportsCommand.Execute(null);
    }

    [RelayCommand]
    public async Task LoadAllReportsAsync()
    {
        // The reports load one after another. Each loader handles its own exceptions, so a trial
        // balance failure still lets the other two run.
        await LoadTrialBalanceAsync();
        await LoadIncomeStatementAsync();
        await LoadBalanceSheetAsync();
    }

    [RelayCommand]
    public async Task LoadTrialBalanceAsync()
    {
        try
        {
            var query = new GetTrialBalanceQuery
            {
                FromDate = FromDate,
                ToDate = ToDate
            };
            var result = await _mediator.Send(query);
            // A new collection replaces the old one, so the default view must be fetched again and
            // the filter re-attached in the next two steps.
            TrialBalance = new ObservableCollection<TrialBalanceDto>(result);

            TrialBalanceView = System.Windows.Data.CollectionViewSource.GetDefaultView(TrialBalance);
            // Attaching the filter here applies whatever filter text is already entered to the
            // fresh rows.
            TrialBalanceView.Filter = new Predicate<object>(FilterTrialBalance);

            // Calculate totals
            TrialBalanceTotalDebitIQD = 0;
            // Totals are reset and then summed over the query result; for example, two rows with
            // IQD debits of 1000 and 2500 give a total debit of 3500.
            TrialBalanceTotalCreditIQD = 0;
            TrialBalanceTotalDebitUSD = 0;
            TrialBalanceTotalCreditUSD = 0;
            TrialBalanceTotalDebitEUR = 0;
            TrialBalanceTotalCreditEUR = 0;
            TrialBalanceTotalDebitGold = 0;
            TrialBalanceTotalCreditGold = 0;

            foreach (var item in result)
            {
                TrialBalanceTotalDebitIQD += item.TotalDebitIQD;
                TrialBalanceTotalCreditIQD += item.TotalCreditIQD;
                TrialBalanceTotalDebitUSD += item.TotalDebitUSD;
                TrialBalanceTotalCreditUSD += item.TotalCreditUSD;
                TrialBalanceTotalDebitEUR += item.TotalDebitEUR;
                TrialBalanceTotalCreditEUR += item.TotalCreditEUR;
                TrialBalanceTotalDebitGold += item.TotalDebitGold;
                TrialBalanceTotalCreditGold += item.TotalCreditGold;
            }
        }
        catch (Exception)
        {
            // On failure, the previous collection, view and totals stay as they were.
            MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
        }
    }

    [RelayCommand]
    public async Task LoadIncomeStatementAsync()
    {
        try
        {
            var query = new GetIncomeStatementQuery
            {
                FromDate = FromDate,
                ToDate = ToDate
            };
            var result = await _mediator.Send(query);
            IncomeStatement = result;
            KpiNetIncomeIQD = IncomeStatement.NetIncomeIQD;
            KpiNetIncomeUSD = IncomeStatement.NetIncomeUSD;
            KpiNetIncomeEUR = IncomeStatement.NetIncomeEUR;
            KpiNetIncomeGold = IncomeStatement.NetIncomeGold;
        }
        catch (Exception)
        {
            MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
        }
    }

    [RelayCommand]
    public async Task LoadBalanceSheetAsync()
    {
        try
        {
            var query = new GetBalanceSheetQuery
            {
                AsOfDate = AsOfDate ?? ToDate ?? DateTime.Now
            };
            var result = await _mediator.Send(query);
            BalanceSheet = result;
            KpiTotalAssetsIQD = BalanceSheet.TotalAssetsIQD;
            KpiTotalAssetsUSD = BalanceSheet.TotalAssetsUSD;
            KpiTotalAssetsEUR = BalanceSheet.TotalAssetsEUR;
            KpiTotalAssetsGold = BalanceSheet.TotalAssetsGold;
            KpiTotalLiabilitiesIQD = BalanceSheet.TotalLiabilitiesIQD;
            KpiTotalLiabilitiesUSD = BalanceSheet.TotalLiabilitiesUSD;
            KpiTotalLiabilitiesEUR = BalanceSheet.TotalLiabilitiesEUR;
            KpiTotalLiabilitiesGold = BalanceSheet.TotalLiabilitiesGold;
        }
        catch (Exception)
        {
            MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
        }
    }

    private bool FilterTrialBalance(object obj)
    {
        // Non-DTO items are hidden, and an empty or whitespace-only filter shows every row.
        if (obj is not TrialBalanceDto item) return false;
        if (string.IsNullOrWhiteSpace(TrialBalanceFilterText)) return true;

        // The trimmed text is matched case-insensitively against code and name, and ordinally
        // against balances formatted with the current culture (IQD with no decimals, USD and EUR
        // with two, gold with three); for example, a USD balance of 1234.5 becomes "1,234.50"
        // under en-US, so the text "234" matches it.
        var filter = TrialBalanceFilterText.Trim();
        if ((item.AccountCode?.Contains(filter, StringComparison.OrdinalIgnoreCase) == true) ||
            (item.AccountName?.Contains(filter, StringComparison.OrdinalIgnoreCase) == true) ||
            item.BalanceIQD.ToString("N0").Contains(filter) ||
            item.BalanceUSD.ToString("N2").Contains(filter) ||
            item.BalanceEUR.ToString("N2").Contains(filter) ||
            item.BalanceGold.ToString("N3").Contains(filter))
        {
            return true;
        }

        return false;
    }

    [RelayCommand]
    public void ExportTrialBalanceToExcel()
    {
        // Exports the whole collection, ignoring the view filter; because TrialBalance starts as
        // an empty collection, this also runs before the first load.
        _excelExportService.ExportTrialBalance(TrialBalance.ToList());
    }

    [RelayCommand]
    public void ExportIncomeStatementToExcel()
    {
        if (IncomeStatement != null)
        {
            _excelExportService.ExportIncomeStatement(IncomeStatement);
        }
        else
        {
            System.Windows.MessageBox.Show("لا توجد بيانات قائمة دخل لتصديرها.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The generated command consults CanExecuteAdmin, so non-admin users cannot execute it through
    /// the command.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    private async Task ExecuteYearlyClosingAsync()
    {
        // Nothing happens unless the user answers Yes to this warning.
        var result = MessageBox.Show("تحذير: أنت على وشك إغلاق السنة المالية الحالية وتصفير جميع حسابات الأرباح والخسائر ونقلها إلى الأرباح المحتجزة. هل أنت متأكد من رغبتك في الاستمرار؟", "إغلاق السنة المالية", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result == MessageBoxResult.Yes)
        {
            try
            {
                // The fiscal year identifier is the current calendar year rendered as a string.
                var fiscalYearId = DateTime.Now.Year.ToString();
                var command = new CloseFiscalYearCommand(fiscalYearId);
                var success = await _mediator.Send(command);

                // A false result from the command skips the alert, the success message and the
                // reloads, with no message shown.
                if (success)
                {
                    var message = $"📅 <b>إغلاق السنة المالية</b>\nتم إغلاق السنة المالية: {fiscalYearId} بنجاح.\nتم تصفير جميع حسابات الإيرادات والمصروفات وترحيل الرصيد إلى الأرباح المحتجزة.";
                    // The alert is sent before the success message and the reloads; if sending
                    // throws, it is ignored so the user is still told the year was closed and the
                    // reports are refreshed.
                    try
                    {
                        await _telegramBotService.SendAlertAsync($"🚨 <b>تنبيه نظام خطير:</b>\n{message}");
                    }
                    catch (Exception)
                    {
                    }

                    MessageBox.Show("تم إغلاق السنة المالية بنجاح وتصفير الإيرادات والمصروفات.", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                    // The reports reload in the same order as LoadAllReportsAsync; these loaders
                    // catch their own errors, so reload failures do not reach the outer catch.
                    await LoadTrialBalanceAsync();
                    await LoadIncomeStatementAsync();
                    await LoadBalanceSheetAsync();
                }
            }
            catch (Exception)
            {
                // Reached when the closing command throws; any failed reload after a successful
                // close is reported by that loader instead.
                MessageBox.Show("حدث خطأ أثناء تنفيذ العملية.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    private bool CanExecuteAdmin()
    {
        // Read each time the command's CanExecute is evaluated.
        return _currentUserService.IsAdmin;
    }

    [RelayCommand]
    public void ExportBalanceSheetToExcel()
    {
        if (BalanceSheet != null)
        {
            _excelExportService.ExportBalanceSheet(BalanceSheet);
        }
        else
        {
            MessageBox.Show("لا توجد بيانات ميزانية عمومية لتصديرها.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    /// <summary>
    /// The toolkit calls this hook after the filter text changes; the null check covers edits made
    /// before the first successful load creates the view.
    /// </summary>
    partial void OnTrialBalanceFilterTextChanged(string value)
    {
        TrialBalanceView?.Refresh();
    }
}
