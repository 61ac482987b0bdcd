/*
 * Provides a WPF form for entering a manual multi-currency journal entry, with separate debit and
 * credit amounts in IQD, USD and gold. Posting (leaf) accounts are loaded through the mediator,
 * and each line's PropertyChanged event is wired to CalculateTotals so the six running totals
 * follow every edit. On save, it checks the caller's role and absorbs tiny imbalances in each
 * currency with lines on the rounding-differences account. It then validates the header and lines,
 * sends the entry as a command, and on success posts a notification and resets the form to two
 * empty lines.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Application.Features.Accounting.Commands;
using ZalvoFen.Application.Features.Accounting.Queries;
using ZalvoFen.Domain.Enums;
using MediatR;
using System.Windows;








namespace ZalvoFen.Wpf.ViewModels
{
    public partial class ManualJournalEntryViewModel : ObservableValidator, System.IDisposable
    {
        /// <summary>
        /// Used both to query the chart of accounts and to send the record command.
        /// </summary>
        private readonly IMediator _mediator;
        private readonly ITelegramBotService _telegramBotService;
        private readonly ICurrentUserService _currentUserService;
        private readonly IAuthorizationService _auth;

        /// <summary>
        /// Defaults to the moment the view model is built; after a successful save it is not reset,
        /// unlike the reference and description.
        /// </summary>
        [ObservableProperty]
        private DateTime _entryDate = DateTime.Now;

        [ObservableProperty]
        private string _referenceNumber = string.Empty;

        [ObservableProperty]
        private string _description = string.Empty;

        /// <summary>
        /// Every line in this collection should be subscribed to OnLinePropertyChanged, so
        /// AddLineAsync and the rounding branches attach the handler before adding.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<JournalEntryLineViewModel> _lines = new();

        [ObservableProperty]
        private ObservableCollection<ChartOfAccountDto> _availableAccounts = new();

        /// <summary>
        /// These six totals are outputs recomputed by CalculateTotals, not user input; they drive
        /// the balance checks in SaveEntryAsync and the notification text.
        /// </summary>
        [ObservableProperty]
        private decimal _totalDebitIQD;

        [ObservableProperty]
        private decimal _totalCreditIQD;

        [ObservableProperty]
        private decimal _totalDebitUSD;

        [ObservableProperty] private decimal _totalCreditUSD;
        [ObservableProperty] private decimal _totalDebitGold;
        [ObservableProperty] private decimal _totalCreditGold;

        public ManualJournalEntryViewModel(IMediator mediator, ITelegramBotService telegramBotService, ICurrentUserService currentUserService, IAuthorizationService auth)
        {
            _mediator = mediator;
            _telegramBotService = telegramBotService;
            _currentUserService = currentUserService;
            _auth = auth;
            // Fire-and-forget: AvailableAccounts stays empty until the query returns, and any
            // failure is handled inside LoadAccountsAsync with a message box.
            _ = LoadAccountsAsync();

            // Initialize with 2 empty lines
            _ = AddLineAsync();
            // AddLineAsync finishes synchronously, so both lines exist by the time the constructor
            // returns, matching the two-line minimum kept by RemoveLineAsync.
            _ = AddLineAsync();
        }

        /// <summary>
        /// Detaches the total-recalculation handler from each current line so the lines no longer
        /// call back into this view model.
        /// </summary>
        public void Dispose()
        {
            if (Lines != null)
            {
                foreach (var line in Lines)
                {
                    line.PropertyChanged -= OnLinePropertyChanged;
                }
            }
        }

        [RelayCommand]
        public async Task LoadAccountsAsync()
        {
            try
            {
                // Fetch the chart of accounts
                var query = new GetChartOfAccountsQuery { IncludeBalances = false };
                // Balances are not requested because this form only needs the account list for
                // selection.
                var accounts = await _mediator.Send(query);
                
                // Flatten the tree so we can easily filter posting accounts (leaf accounts) within the ComboBox
                var flatList = new ObservableCollection<ChartOfAccountDto>();
                FlattenTree(accounts, flatList);
                
                // Filter out accounts with sub-accounts (only posting accounts allow entries)
                var postingAccounts = flatList.Where(x => !x.SubAccounts.Any()).ToList();
                
                // Replacing the whole collection, rather than editing it, raises one property
                // change so a bound ComboBox picks up the new list at once.
                AvailableAccounts = new ObservableCollection<ChartOfAccountDto>(postingAccounts);
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
            }
        }

        /// <summary>
        /// Depth-first pre-order walk: each parent is added before its children, so a tree A with
        /// children A1 and A2 yields A, A1, A2.
        /// </summary>
        private void FlattenTree(IEnumerable<ChartOfAccountDto> nodes, ObservableCollection<ChartOfAccountDto> flatList)
        {
            foreach (var node in nodes)
            {
                flatList.Add(node);
                if (node.SubAccounts.Any())
                {
                    FlattenTree(node.SubAccounts, flatList);
                }
            }
        }

        [RelayCommand]
        public async Task AddLineAsync()
        {
            var line = new JournalEntryLineViewModel();
            // Subscribed before adding, so any edit to the new line's amounts or account
            // immediately refreshes the totals.
            line.PropertyChanged += OnLinePropertyChanged;
            Lines.Add(line);
            await System.Threading.Tasks.Task.CompletedTask;
        }

        private void OnLinePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            CalculateTotals();
        }

        [RelayCommand]
        public async Task RemoveLineAsync(JournalEntryLineViewModel? line)
        {
            // Ignores null, and never lets the form drop below two lines; with exactly two lines a
            // remove request does nothing.
            if (line != null && Lines.Count > 2)
            {
                line.PropertyChanged -= OnLinePropertyChanged;
                Lines.Remove(line);
                // Needed because removing a line does not raise PropertyChanged on it, so totals
                // would otherwise still include its amounts.
                CalculateTotals();
            }
            await System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Sums each currency column over all lines, including lines without an account, so totals
        /// can differ from what is finally sent.
        /// </summary>
        private void CalculateTotals()
        {
            TotalDebitIQD = Lines.Sum(x => x.DebitIQD);
            TotalCreditIQD = Lines.Sum(x => x.CreditIQD);
            TotalDebitUSD = Lines.Sum(x => x.DebitUSD);
            TotalCreditUSD = Lines.Sum(x => x.CreditUSD);
            TotalDebitGold = Lines.Sum(x => x.DebitGold);
            TotalCreditGold = Lines.Sum(x => x.CreditGold);
        }

        [RelayCommand]
        public async System.Threading.Tasks.Task SaveEntryAsync()
        {
            // Runs before the try block, so anything it throws is not turned into the generic
            // error message here.
            _auth.RequireRole(UserRole.Admin);

            // Recomputed up front so the balance checks below use current line values.
            CalculateTotals();

            // Ensure the "Fractional Algebra Differences" account exists for rounding safety
            var diffAccount = AvailableAccounts.FirstOrDefault(a => a.AccountCode == AccountCodes.RoundingDifferences);
            // Checked before any balancing, so even a fully balanced entry cannot be saved unless
            // the rounding account is among the loaded posting accounts.
            if (diffAccount == null)
            {
                System.Windows.MessageBox.Show("حساب فروقات جبر الكسور (5900) غير موجود في شجرة الحسابات!\nلا يمكن حفظ قيد غير متوازن بدون حساب تسوية رسمي.", "خطأ تهيئة", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            // Safety Valve: Balance across all currencies
            // IQD
            if (TotalDebitIQD != TotalCreditIQD)
            {
                decimal diffIQD = TotalDebitIQD - TotalCreditIQD;
                const decimal tolerance = 0.001m; // Fils precision limit
                // Example: debit 100.0005, credit 100 gives a difference of 0.0005, within 0.001,
                // so a rounding line crediting 0.0005 is added; a difference of 0.002 is rejected.
                if (Math.Abs(diffIQD) > tolerance)
                {
                    System.Windows.MessageBox.Show($"القيد غير متوازن (IQD). الفرق: {diffIQD:N3} د.ع. يتجاوز الحد المسموح ({tolerance:N3}).", "خطأ في القيد", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }
                else
                {
                    var roundingLine = new JournalEntryLineViewModel { SelectedAccount = diffAccount };
                    // The rounding line goes on the lighter side: a debit surplus becomes a
                    // credit, a credit surplus becomes a debit, bringing totals level.
                    if (diffIQD > 0) roundingLine.CreditIQD = Math.Abs(diffIQD);
                    else roundingLine.DebitIQD = Math.Abs(diffIQD);
                    
                    roundingLine.PropertyChanged += OnLinePropertyChanged;
                    // Appended to Lines, so the line is visible in the grid, is counted by the
                    // totals and passes the valid-line filter below because it has an account and
                    // a nonzero amount.
                    Lines.Add(roundingLine);
                    CalculateTotals();
                }
            }

            // USD
            if (TotalDebitUSD != TotalCreditUSD)
            {
                decimal diffUSD = TotalDebitUSD - TotalCreditUSD;
                const decimal tolUSD = 0.001m;
                // Same tolerance as IQD; the message shows the difference to four decimals.
                if (Math.Abs(diffUSD) > tolUSD)
                {
                    System.Windows.MessageBox.Show($"القيد غير متوازن (USD). الفرق: {diffUSD:N4} $.", "خطأ في القيد", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }
                else
                {
                    var roundingLine = new JournalEntryLineViewModel { SelectedAccount = diffAccount };
                    if (diffUSD > 0) roundingLine.CreditUSD = Math.Abs(diffUSD);
                    else roundingLine.DebitUSD = Math.Abs(diffUSD);
                    
                    roundingLine.PropertyChanged += OnLinePropertyChanged;
                    Lines.Add(roundingLine);
                    CalculateTotals();
                }
            }

            // Gold
            if (TotalDebitGold != TotalCreditGold)
            {
                decimal diffGold = TotalDebitGold - TotalCreditGold;
                // Gold uses a tolerance ten times finer than the currencies, and the message shows
                // six decimals.
                const decimal tolGold = 0.0001m; // Grams precision
                if (Math.Abs(diffGold) > tolGold)
                {
                    System.Windows.MessageBox.Show($"القيد غير متوازن (ذهب). الفرق: {diffGold:N6} جم.", "خطأ في القيد", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }
                else
                {
                    var roundingLine = new JournalEntryLineViewModel { SelectedAccount = diffAccount };
                    if (diffGold > 0) roundingLine.CreditGold = Math.Abs(diffGold);
                    else roundingLine.DebitGold = Math.Abs(diffGold);
                    
                    roundingLine.PropertyChanged += OnLinePropertyChanged;
                    Lines.Add(roundingLine);
                    CalculateTotals();
                }
            }

            // Header checks come after the rounding lines are added, so a rejected save here
            // leaves those lines in the grid.
            if (string.IsNullOrWhiteSpace(ReferenceNumber) || string.IsNullOrWhiteSpace(Description))
            {
                System.Windows.MessageBox.Show("الرجاء إدخال رقم المرجع والبيان العام.");
                return;
            }

            // Drops placeholder rows: a line counts only if it has an account and at least one
            // positive amount in any currency column.
            var validLines = Lines.Where(x => x.SelectedAccount != null && 
                (x.DebitIQD > 0 || x.CreditIQD > 0 || x.DebitUSD > 0 || x.CreditUSD > 0 || x.DebitGold > 0 || x.CreditGold > 0)).ToList();

            // Counts lines after filtering, so two rows where one has no amount still fail this
            // check.
            if (validLines.Count < 2)
            {
                System.Windows.MessageBox.Show("يجب إدخال سطرين على الأقل للقيد المحاسبي.");
                return;
            }

            try
            {
                var command = new RecordManualJournalEntryCommand
                {
                    EntryDate = EntryDate,
                    ReferenceNumber = ReferenceNumber,
                    Description = Description,
                    Lines = validLines.Select(x => new ManualJournalEntryLine
                    {
                        AccountId = x.SelectedAccount!.Id,
                        DebitIQD = x.DebitIQD,
                        CreditIQD = x.CreditIQD,
                        DebitUSD = x.DebitUSD,
                        CreditUSD = x.CreditUSD,
                        DebitGold = x.DebitGold,
                        CreditGold = x.CreditGold
                    }).ToList()
                };

                // A false result skips the notification and reset without any message; only
                // exceptions reach the catch below.
                var result = await _mediator.Send(command);
                if (result)
                {
                    // Telegram Notification
                    var tgMsg = $"✍️ <b>قيد محاسبي يدوي جديد</b>\n" +
                                $"رقم المرجع: <b>{ReferenceNumber}</b>\n" +
                                $"البيان: {Description}\n" +
                                $"إجمالي المدين (IQD): <code>{TotalDebitIQD:N0}</code>\n" +
                                $"إجمالي الدائن (IQD): <code>{TotalCreditIQD:N0}</code>";
                    // The entry is already recorded, so a failed notification does not stop the
                    // success message or the form reset.
                    try
                    {
                        // The notification reports only the IQD totals, formatted with no
                        // decimals.
                        await _telegramBotService.SendMessageAsync(tgMsg);
                    }
                    catch (Exception)
                    {
                    }

                    System.Windows.MessageBox.Show("تم حفظ القيد بنجاح.");
                    // Reset form
                    Lines.Clear();
                    ReferenceNumber = string.Empty;
                    Description = string.Empty;
                    // Re-creates the two starting lines so the form is ready for the next entry,
                    // as in the constructor.
                    _ = AddLineAsync();
                    _ = AddLineAsync();
                    // Clearing the collection does not raise line PropertyChanged events, so
                    // totals are reset explicitly to reflect the two empty lines.
                    CalculateTotals();
                }
            }
            catch (Exception)
            {
                // Covers failures in building or sending the command and in the success-path
                // resets.
                System.Windows.MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
            }
        }
    }
}
