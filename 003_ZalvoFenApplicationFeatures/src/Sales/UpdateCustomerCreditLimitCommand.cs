/*
 * MediatR command setting a customer's credit limits, hard-limit flag and interest rate (default
 * zero); it answers with a bool.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Sales;

public record UpdateCustomerCreditLimitCommand(
    Guid CustomerId,
    decimal CreditLimitIQD,
    decimal CreditLimitUSD,
    decimal CreditLimitGold,
    bool HardLimitEnabled,
    decimal MonthlyInterestRate = 0m) : IRequest<bool>;
