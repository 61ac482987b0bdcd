/*
 * Loads the chart of accounts through the mediator, flattens it into one row per leaf account, and
 * lets the user enter opening debit and credit amounts in IQD, USD and gold. Every row's
 * PropertyChanged is subscribed, so any edit recomputes the six column totals. Saving requires an
 * admin user and equal debit and credit totals in each currency, and it sends only rows that hold
 * some amount, as one RecordOpeningBalanceCommand. On a true result it posts a summary through the
 * bot service, shows a success box and zeroes every row. Row subscriptions are detached on reload
 * and in Dispose.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoFen.Application.Features.Accounting.Commands;
using ZalvoFen.Application.Features.Accounting.Queries;
using ZalvoFen.Application.Common.Interfaces;
using MediatR;
using System.Collections.ObjectModel;
using System.Windows;

namespace ZalvoFen.Wpf.ViewModels;

public partial class OpeningBalanceItemDto : ObservableObject
{
    public Guid AccountId { get; set; }
    public string AccountCode { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    /// <summary>
    /// Set from whether the source node had sub-accounts. Rows where this is true are dropped
    /// before display.
    /// </summary>
    public bool HasChildren { get; set; }

    /// <summary>
    /// The generated property raises PropertyChanged, which the view model uses to recompute its
    /// totals.
    /// </summary>
    [ObservableProperty]
    private decimal _debitIQD;

    [ObservableProperty]
    private decimal _creditIQD;

    [ObservableProperty]
    private decimal _debitUSD;

    [ObservableProperty]
    private decimal _creditUSD;

    [ObservableProperty]
    private decimal _debitGold;

    [ObservableProperty]
    private decimal _creditGold;
}

public partial class OpeningBalancesViewModel : ObservableObject, IDisposable
{
    private readonly IMediator _mediator;
    private readonly ITelegramBotService  _telegramBotService;
    private readonly ICurrentUserService _currentUserService;

    /// <summary>
    /// Replaced as a whole on each load rather than cleared, so the event handlers are moved from
    /// the old items to the new ones there.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<OpeningBalanceItemDto> _balances = new();

    [ObservableProperty]
    private DateTime _entryDate = DateTime.Now;

    [ObservableProperty]
    private string _description = "إثبات الأرصدة الافتتاحية وجرد بداية المدة";

    /// <summary>
    /// Written only by CalculateTotals.
    /// </summary>
    [ObservableProperty]
    private decimal _totalDebitIQD;

    [ObservableProperty]
    private decimal _totalCreditIQD;

    [ObservableProperty]
    private decimal _totalDebitUSD;

    [ObservableProperty]
    private decimal _totalCreditUSD;

    [ObservableProperty]
    private decimal _totalDebitGold;

    [ObservableProperty]
    private decimal _totalCreditGold;

    public OpeningBalancesViewModel(IMediator mediator, ITelegramBotService  telegramBotService, ICurrentUserService currentUserService)
    {
        _mediator = mediator;
        _telegramBotService = telegramBotService;
        _currentUserService = currentUserService;
        // Started without awaiting, so the constructor returns before rows arrive. Load errors are
        // caught inside the method and shown in a box.
        _ = LoadAccountsAsync();
    }

    public void Dispose()
    {
        if (Balances == null) return;
        foreach (var b in Balances)
        {
            b.PropertyChanged -= OnBalancePropertyChanged;
        }
    }

    [RelayCommand]
    public async Task LoadAccountsAsync()
    {
        try
        {
            // Only the account structure is needed, because amounts are typed in by hand.
            var query = new GetChartOfAccountsQuery { IncludeBalances = false };
            var accounts = await _mediator.Send(query);

            var flatList = new ObservableCollection<OpeningBalanceItemDto>();
            FlattenTree(accounts, flatList);

            // Only leaf accounts get rows. For example, parent 1 with children 11 and 12 yields
            // rows for 11 and 12 only.
            var leafAccounts = flatList.Where(x => !x.HasChildren).ToList();

            // Detaching first stops the discarded items from still triggering total recalculation.
            if (Balances != null)
            {
                foreach (var b in Balances)
                {
                    b.PropertyChanged -= OnBalancePropertyChanged;
                }
            }

            Balances = new ObservableCollection<OpeningBalanceItemDto>(leafAccounts);

            foreach (var b in Balances)
            {
                b.PropertyChanged += OnBalancePropertyChanged;
            }
        }
        catch(Exception)
        {
            MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
        }
    }

    /// <summary>
    /// Pre-order recursion: each node is added before its subtree, so a parent precedes its
    /// descendants in flatList.
    /// </summary>
    private void FlattenTree(IEnumerable<ChartOfAccountDto> nodes, ObservableCollection<OpeningBalanceItemDto> flatList)
    {
        foreach (var node in nodes)
        {
            flatList.Add(new OpeningBalanceItemDto
            {
                AccountId = node.Id,
                AccountCode = node.AccountCode,
                AccountName = node.AccountName,
                HasChildren = node.SubAccounts.Any()
            });

            if (node.SubAccounts.Any())
            {
                FlattenTree(node.SubAccounts, flatList);
            }
        }
    }

    /// <summary>
    /// A change to any property of any row recomputes all six sums. Each edit therefore costs one
    /// pass over all rows.
    /// </summary>
    private void OnBalancePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        CalculateTotals();
    }

    private void CalculateTotals()
    {
        // Sums a column over every row. For example, rows with DebitIQD 500 and 250 give
        // TotalDebitIQD 750.
        TotalDebitIQD = Balances.Sum(x => x.DebitIQD);
        TotalCreditIQD = Balances.Sum(x => x.CreditIQD);

        TotalDebitUSD = Balances.Sum(x => x.DebitUSD);
        TotalCreditUSD = Balances.Sum(x => x.CreditUSD);

        TotalDebitGold = Balances.Sum(x => x.DebitGold);
        TotalCreditGold = Balances.Sum(x => x.CreditGold);
    }

    /// <summary>
    /// Serves as the save command's CanExecute, so the command is disabled for non-admin users.
    /// </summary>
    private bool CanExecuteAdmin() => _currentUserService.IsAdmin;

    [RelayCommand(CanExecute = nameof(CanExecuteAdmin))]
    public async Task SaveBalancesAsync()
    {
        // Checked again inside the method, because it can also be called directly rather than
        // through the command.
        if (!_currentUserService.IsAdmin)
        {
            MessageBox.Show("عذراً، هذه العملية تتطلب صلاحيات مدير النظام (Admin).", "صلاحيات غير كافية", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Recomputed so the balance checks use the current row values.
        CalculateTotals();

        // Each currency must balance on its own. For example, IQD 1000 against 1000 passes, but
        // USD 50 against 0 stops the save. Every failing check shows the same generic box and
        // returns without sending anything.
        if (TotalDebitIQD != TotalCreditIQD)
        {
            MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
            return;
        }

        if (TotalDebitUSD != TotalCreditUSD)
        {
            MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
            return;
        }

        if (TotalDebitGold != TotalCreditGold)
        {
            MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
            return;
        }

        try
        {
            var command = new RecordOpeningBalanceCommand
            {
                EntryDate = EntryDate,
                Description = Description,
                Balances = Balances
                    .Where(x => x.DebitIQD > 0 || x.CreditIQD > 0 || x.DebitUSD > 0 || x.CreditUSD > 0 || x.DebitGold > 0 || x.CreditGold > 0)
                    .Select(x => new OpeningBalanceItem
                    {
                        AccountId = x.AccountId,
                        DebitIQD = x.DebitIQD,
                        CreditIQD = x.CreditIQD,
                        DebitUSD = x.DebitUSD,
                        CreditUSD = x.CreditUSD,
                        DebitGold = x.DebitGold,
                        CreditGold = x.CreditGold
                    }).ToList()
            };

            // When every row is zero, the totals balance at zero and pass the checks above. This
            // check stops that empty save.
            if (!command.Balances.Any())
            {
                MessageBox.Show("لا يوجد مبالغ للحفظ.");
                return;
            }

            var result = await _mediator.Send(command);

            if (result == true)
            {
                // Uses b and code tags. The N0 format shows the totals without decimals.
                string message = $"⚖️ <b>إثبات أرصدة افتتاحية جديدة</b>\nالبيان: {Description}\nإجمالي المدين (IQD): <code>{TotalDebitIQD:N0}</code>\nإجمالي الدائن (IQD): <code>{TotalCreditIQD:N0}</code>";
              
                // Sent before the success box and the reset. A notification failure is ignored,
                // since the entry is already recorded.
                try
                {
                    await _telegramBotService.SendMessageAsync(message);
                }
                catch (Exception)
                {
                }

                MessageBox.Show("تم حفظ الأرصدة الافتتاحية بنجاح.");

                foreach (var b in Balances)
                {
                    // Each assignment raises PropertyChanged and so recalculates totals. The final
                    // CalculateTotals leaves all six totals at zero after the loop.
                    b.DebitIQD = 0;
                    b.CreditIQD = 0;
                    b.DebitUSD = 0;
                    b.CreditUSD = 0;
                    b.DebitGold = 0;
                    b.CreditGold = 0;
                }
                CalculateTotals();
            }
        }
        catch (Exception)
        {
            // Catches failures from sending the command. In that case the rows keep their entered
            // amounts.
            MessageBox.Show("حدث خطأ أثناء تنفيذ العملية. يرجى المحاولة مرة أخرى.");
        }
    }
}
