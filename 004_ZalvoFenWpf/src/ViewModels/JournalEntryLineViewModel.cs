/*
 * Represents one editable line of a manual journal entry: a chosen account plus debit and credit
 * amounts in three units, IQD, USD and gold. Each amount carries a Range rule requiring a
 * non-negative value, which ObservableValidator can check and report as errors to the bound view.
 */
using System.ComponentModel.DataAnnotations;
using ZalvoFen.Application.Features.Accounting.Queries;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalvoFen.Wpf.ViewModels;

public partial class JournalEntryLineViewModel : ObservableValidator
{
    [ObservableProperty]
    private ChartOfAccountDto? _selectedAccount;

    /// <summary>
    /// The upper bound is double.MaxValue, so this rule only rejects negative amounts.
    /// </summary>
    [ObservableProperty]
    [Range(0, double.MaxValue, ErrorMessage = "القيمة يجب أن تكون موجبة")]
    private decimal _debitIQD;

    [ObservableProperty]
    [Range(0, double.MaxValue, ErrorMessage = "القيمة يجب أن تكون موجبة")]
    private decimal _creditIQD;

    [ObservableProperty]
    [Range(0, double.MaxValue, ErrorMessage = "القيمة يجب أن تكون موجبة")]
    private decimal _debitUSD;

    [ObservableProperty]
    [Range(0, double.MaxValue, ErrorMessage = "القيمة يجب أن تكون موجبة")]
    private decimal _creditUSD;

    [ObservableProperty]
    [Range(0, double.MaxValue, ErrorMessage = "القيمة يجب أن تكون موجبة")]
    private decimal _debitGold;

    [ObservableProperty]
    [Range(0, double.MaxValue, ErrorMessage = "القيمة يجب أن تكون موجبة")]
    private decimal _creditGold;

    public JournalEntryLineViewModel()
    {
    }
}
