/*
 * MediatR request for one customer's credit position by id, and the DTO answer holding current
 * debt and credit limits in IQD, USD and gold weight, with derived over-limit flags.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Sales;

public record GetCustomerCreditInfoQuery(Guid CustomerId) : IRequest<CustomerCreditInfoDto>;

public class CustomerCreditInfoDto
{
    public Guid CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;

    public decimal CurrentDebtIQD { get; set; }
    public decimal CurrentDebtUSD { get; set; }
    public decimal CurrentGoldWeight { get; set; }

    public decimal CreditLimitIQD { get; set; }
    public decimal CreditLimitUSD { get; set; }
    public decimal CreditLimitGold { get; set; }
    public bool HardLimitEnabled { get; set; }
    public decimal MonthlyInterestRate { get; set; }

    /// <summary>
    /// A limit of zero or below counts as no limit: limit 0 and debt 500 gives false, while limit
    /// 400 and debt 500 gives true.
    /// </summary>
    public bool IsOverLimitIQD => CreditLimitIQD > 0 && CurrentDebtIQD > CreditLimitIQD;
    public bool IsOverLimitUSD => CreditLimitUSD > 0 && CurrentDebtUSD > CreditLimitUSD;
    public bool IsOverLimitGold => CreditLimitGold > 0 && CurrentGoldWeight > CreditLimitGold;
    public bool IsOverAnyLimit => IsOverLimitIQD || IsOverLimitUSD || IsOverLimitGold;
}
