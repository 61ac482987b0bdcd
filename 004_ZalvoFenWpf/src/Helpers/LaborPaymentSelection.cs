/*
 * Tracks how a labour charge is settled (cash, deferred or partial) in two currencies at once. The
 * paid amounts are derived from the mode: full totals for cash, zero for deferred, and the stored
 * partial values otherwise. Every mutator ends in Refresh, which re-announces all bindable
 * properties so radio buttons, amount boxes, remaining amounts and the error text stay consistent.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalvoFen.Wpf.Helpers;

/// <summary>
/// Covers the three choices available at the payment stage without depending on the branch currency
/// used by the particular invoice screen. Callers decide how/whether to persist the selected amount.
/// </summary>
public sealed class LaborPaymentSelection : ObservableObject
{
    private enum Mode
    {
        Cash,
        Deferred,
        Partial
    }

    private Mode _mode = Mode.Cash;
    private decimal _totalIQD;
    private decimal _totalUSD;
    private decimal _partialIQD;
    private decimal _partialUSD;

    public bool IsCash
    {
        get => _mode == Mode.Cash;
        set { if (value) Switch(Mode.Cash); }
    }

    public bool IsDeferred
    {
        get => _mode == Mode.Deferred;
        set { if (value) Switch(Mode.Deferred); }
    }

    public bool IsPartial
    {
        get => _mode == Mode.Partial;
        set { if (value) Switch(Mode.Partial); }
    }

    public bool IsAmountEditable => IsPartial;
    public decimal TotalIQD => _totalIQD;
    public decimal TotalUSD => _totalUSD;

    public decimal PaidIQD
    {
        get => _mode switch { Mode.Cash => _totalIQD, Mode.Deferred => 0, _ => _partialIQD };
        // In cash or deferred mode the assignment is ignored, but Refresh still fires. A bound box
        // that tried to change the value therefore snaps back to the derived amount.
        set { if (IsPartial)  _partialIQD = value; Refresh(); }
    }

    public decimal PaidUSD
    {
        get => _mode switch { Mode.Cash => _totalUSD, Mode.Deferred => 0, _ => _partialUSD };
        set { if (IsPartial)  _partialUSD = value; Refresh(); }
    }

    public decimal RemainingIQD => _totalIQD - PaidIQD;
    public decimal RemainingUSD => _totalUSD - PaidUSD;

    public string? Error
    {
        get
        {
            // In cash and deferred modes the paid amount equals the total or zero, so these checks
            // can only fail on partial input or on negative totals.
            if (PaidIQD < 0 || PaidUSD < 0)
                return "المدفوع من أجور الصياغة لا يمكن أن يكون سالباً.";
            if (PaidIQD > _totalIQD)
                return $"المدفوع بالدينار أكبر من مجموع أجور الصياغة ({_totalIQD:N0} د.ع).";
            if (PaidUSD > _totalUSD)
                return $"المدفوع بالدولار أكبر من مجموع أجور الصياغة ({_totalUSD:N2} $).";
            return null;
        }
    }

    public void SetTotals(decimal iqd, decimal usd)
    {
        _totalIQD = iqd;
        _totalUSD = usd;
        Refresh();
    }

    public void Load(decimal totalIQD, decimal totalUSD, decimal? paidIQD, decimal? paidUSD)
    {
        var iqd = paidIQD ?? totalIQD;
        var usd = paidUSD ?? totalUSD;
        _totalIQD = totalIQD;
        _totalUSD = totalUSD;
        _partialIQD = iqd;
        _partialUSD = usd;
        // A null paid value counts as fully paid. For example, totals of 100000 IQD and 50 USD
        // with paid values of 40000 and null give 40000/50, which matches neither cash nor
        // all-zero, so the mode is Partial.
        _mode = iqd == totalIQD && usd == totalUSD
            ? Mode.Cash
            : iqd == 0 && usd == 0 ? Mode.Deferred : Mode.Partial;
        Refresh();
    }

    public void Reset()
    {
        _mode = Mode.Cash;
        _totalIQD = _totalUSD = _partialIQD = _partialUSD = 0;
        Refresh();
    }

    private void Switch(Mode mode)
    {
        if (_mode == mode) return;
        _mode = mode;
        // Any mode change discards earlier partial entries, so entering Partial always starts from
        // zero paid.
        _partialIQD = _partialUSD = 0;
        Refresh();
    }

    private void Refresh()
    {
        // One notification per property keeps the mode flags mutually exclusive in the view,
        // because only one of the three getters is true at a time.
        foreach (var property in new[]
        {
            nameof(IsCash), nameof(IsDeferred), nameof(IsPartial), nameof(IsAmountEditable),
            nameof(TotalIQD), nameof(TotalUSD), nameof(PaidIQD), nameof(PaidUSD),
            nameof(RemainingIQD), nameof(RemainingUSD), nameof(Error)
        })
            OnPropertyChanged(property);
    }
}
