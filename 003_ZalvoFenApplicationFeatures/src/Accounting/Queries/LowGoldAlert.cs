using ZalvoFen.Application.Features.Sales.Queries.GetHistoryGoldScrap;

namespace ZalvoFen.Application.Features.Accounting.Queries;

/// <summary>Which gold totals triggered a low balance alert (each total is evaluated independently).</summary>
public enum LowGoldTarget
{
    Asset,
    GoldBuy,
    GoldSell,
    GoldScrap,
    GoldTotal
}

/// <summary>
/// One alert per triggered total. RemainingBeforeLow and ThresholdUsed are supplied by the producer
/// and are not recomputed here.
/// </summary>
public sealed record LowGoldAlert
{
    public required LowGoldTarget Target { get; init; }
    public required string Label { get; init; }
    public required decimal CurrentGold { get; init; }
    public required decimal RemainingBeforeLow { get; init; }
    public required decimal ThresholdUsed { get; init; }
}

public static class LowGoldAlertListExtensions
{
    /// <summary>Banner copy when several totals are low — single target uses goldsmith wording; multi uses count-only.</summary>
    public static string BuildLowGoldBannerText(this IReadOnlyList<LowGoldAlert> alerts)
    {
        // With an empty list this takes the multiple branch and reports a count of 0. Only exactly
        // one alert gets the per-target wording.
        var n = alerts.Count;
        return n == 1
            ? alerts[0].BuildToastMessage()
            : LowGoldAlertExtensions.BuildToastMessageMultiple(n);
    }
}

public static class LowGoldAlertExtensions
{
    /// <summary>KPI / ledger cards for sales gold memo lines (not inventory tier totals).</summary>
    public static GetHistoryGoldScrapViewModel TotalsAsGoldScrapViewModel(this LowGoldAlert alert) =>
        new()
        {
            TotalGold24K = alert.CurrentGold,
            TotalGold21K = 0,
            TotalGold18K = 0
        };

    /// <summary>Toast copy keyed by <see cref="LowGoldAlert.Target"/> (operational-asset threshold message for asset).</summary>
    public static string BuildToastMessage(this LowGoldAlert alert) => alert.Target switch
    {
        LowGoldTarget.Asset =>
            $"تنبيه انخفاض موجودات الذهب: الرصيد الحالي {alert.CurrentGold:N2} غ ≤ الحد {alert.ThresholdUsed:N2} غ",
        LowGoldTarget.GoldBuy =>
            $"تنبيه ذهب شراء: الرصيد الحالي {alert.CurrentGold:N2} غ ≤ الحد {alert.ThresholdUsed:N2} غ",
        LowGoldTarget.GoldSell =>
            $"تنبيه ذهب بيع: الرصيد الحالي {alert.CurrentGold:N2} غ ≤ الحد {alert.ThresholdUsed:N2} غ",
        LowGoldTarget.GoldScrap =>
            $"تنبيه سكراب ذهب: الرصيد الحالي {alert.CurrentGold:N2} غ ≤ الحد {alert.ThresholdUsed:N2} غ",
        LowGoldTarget.GoldTotal =>
            $"تنبيه الإجمالية: الرصيد الحالي {alert.CurrentGold:N2} غ ≤ الحد {alert.ThresholdUsed:N2} غ",
        _ => alert.BuildToastMessage()
    };

    /// <summary>Dashboard banner copy unchanged across targets (same-frame count).</summary>
    public static string BuildToastMessageMultiple(int lowCount) =>
        $"تنبيه ذهب منخفض • عدد التنبيهات في نفس اللحظة: {lowCount}";
}
