/*
 * Holds the lines of a balance sheet, grouped into assets, liabilities and equity, and totals each
 * group in IQD, USD, EUR and gold. The totals are computed on each read, so they always match the
 * current contents of the lists.
 */
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Application.Features.Accounting.Queries;

public class BalanceSheetDto
{
    public List<AccountBalanceDto> Assets { get; set; } = new();
    public List<AccountBalanceDto> Liabilities { get; set; } = new();
    public List<AccountBalanceDto> Equity { get; set; } = new();

    /// <summary>
    /// Sum over an empty list gives 0. For example, asset balances of 100 and 250 give 350.
    /// </summary>
    public decimal TotalAssetsIQD => Assets.Sum(x => x.BalanceIQD);
    public decimal TotalLiabilitiesIQD => Liabilities.Sum(x => x.BalanceIQD);
    public decimal TotalEquityIQD => Equity.Sum(x => x.BalanceIQD);

    public decimal TotalAssetsUSD => Assets.Sum(x => x.BalanceUSD);
    public decimal TotalLiabilitiesUSD => Liabilities.Sum(x => x.BalanceUSD);
    public decimal TotalEquityUSD => Equity.Sum(x => x.BalanceUSD);
    
    public decimal TotalAssetsEUR => Assets.Sum(x => x.BalanceEUR);
    public decimal TotalLiabilitiesEUR => Liabilities.Sum(x => x.BalanceEUR);
    public decimal TotalEquityEUR => Equity.Sum(x => x.BalanceEUR);

    public decimal TotalAssetsGold => Assets.Sum(x => x.BalanceGold);
    public decimal TotalLiabilitiesGold => Liabilities.Sum(x => x.BalanceGold);
    public decimal TotalEquityGold => Equity.Sum(x => x.BalanceGold);
}
