namespace ZalvoFen.Application.Features.Accounting;

/// <summary>
/// Pure helpers that map an expense request (category + flags) to the right
/// journal account code, so callers can't accidentally lump salaries or
/// owner withdrawals into the generic operational costs bucket.
/// </summary>
public static class ExpenseAccountRouting
{
    /// <summary>
    /// Matched exactly after trimming, so any spelling variant of these categories falls through to
    /// the generic 5200 account.
    /// </summary>
    public const string SalariesCategory = "رواتب";
    public const string OwnerWithdrawalCategory = "سحوبات شخصية";

    /// <summary>
    /// Picks the correct expense account code for an expense request based on
    /// its category. This is what stopped «دفع راتب» from debiting
    /// «مصروفات إدارية وتشغيلية» — it now grows its own row in the P&amp;L
    /// and indicator tab.
    /// </summary>
    public static string ResolveAccountCode(string category) => category?.Trim() switch
    {
        SalariesCategory          => AccountCodes.SalariesExpense,
        OwnerWithdrawalCategory   => AccountCodes.PartnerCurrentAccount,
        _                         => AccountCodes.OperatingExpenses,
    };

    /// <summary>
    /// True when an expense request is categorised as a personal owner
    /// withdrawal.
    /// </summary>
    public static bool IsOwnerWithdrawal(string category) =>
        category?.Trim() == OwnerWithdrawalCategory;
}
