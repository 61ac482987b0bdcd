/*
 * Supplier balances per currency, each split into a creditor amount (positive balance) and a
 * debtor amount (negative balance, as absolute value).
 */
namespace ZalvoFen.Application.Features.Suppliers;

public record SupplierDto(
    Guid Id,
    string Name,
    string? Phone,
    string? Address,
    decimal BalanceIQD,
    decimal BalanceUSD,
    decimal BalanceGold,
    decimal BalanceGold24K = 0)
{
    /// <summary>
    /// A zero balance gives zero on both sides; e.g. BalanceIQD -500 gives creditor 0, debtor 500.
    /// </summary>
    public decimal CreditorAmount => BalanceIQD > 0 ? BalanceIQD : 0;
    public decimal DebtorAmount => BalanceIQD < 0 ? Math.Abs(BalanceIQD) : 0;
    
    public decimal CreditorAmountUSD => BalanceUSD > 0 ? BalanceUSD : 0;
    public decimal DebtorAmountUSD => BalanceUSD < 0 ? Math.Abs(BalanceUSD) : 0;
    
    public decimal CreditorAmountGold => BalanceGold > 0 ? BalanceGold : 0;
    public decimal DebtorAmountGold => BalanceGold < 0 ? Math.Abs(BalanceGold) : 0;
    
    /// <summary>المبالغ معادلة 24K</summary>
    public decimal CreditorAmountGold24K => BalanceGold24K > 0 ? BalanceGold24K : (CreditorAmountGold * 0.875m);
    /// <summary>
    /// Like the creditor side above, falls back to plain gold times 0.875 unless BalanceGold24K has
    /// this side's sign; e.g. BalanceGold -8 with default 0 gives 7.
    /// </summary>
    public decimal DebtorAmountGold24K => BalanceGold24K < 0 ? Math.Abs(BalanceGold24K) : (DebtorAmountGold * 0.875m);
}
