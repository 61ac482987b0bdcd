/*
 * Represents one account as a tree node. ParentAccountId links it to its parent, and SubAccounts
 * holds its children. It also carries IQD, USD and gold balances.
 */
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Application.Features.Accounting.Queries;

public class ChartOfAccountDto
{
    public Guid Id { get; set; }
    public string AccountCode { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public AccountType AccountType { get; set; }
    public Guid? ParentAccountId { get; set; }
    public List<ChartOfAccountDto> SubAccounts { get; set; } = new();
    public bool IsHidden { get; set; }

    public decimal BalanceIQD { get; set; }
    public decimal BalanceUSD { get; set; }
    public decimal BalanceGold { get; set; }
}
