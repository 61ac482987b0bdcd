namespace ZalvoFen.Domain.Policies;

/// <summary>
/// Cash-risk limits read by the manager alerts.
/// </summary>
public static class RiskPolicy
{
    /// <summary>
    /// Highest cash balance, in dinars, the cash accounts should hold before a bank deposit is
    /// advised.
    /// </summary>
    public const decimal MaxCashBalance = 50_000_000m;
}
