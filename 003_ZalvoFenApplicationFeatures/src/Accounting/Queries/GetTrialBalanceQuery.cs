/*
 * Defines a trial-balance request with an optional date range and a row shape per account. Each
 * row carries debit and credit totals in IQD, USD, EUR and gold. It derives each balance as debit
 * minus credit.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Features.Accounting.Commands;
using ZalvoFen.Domain.Repositories;

namespace ZalvoFen.Application.Features.Accounting.Queries;

/// <summary>
/// Both bounds are nullable, so a request may leave either end open.
/// </summary>
public class GetTrialBalanceQuery : IRequest<List<TrialBalanceDto>>
{
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
}

public class TrialBalanceDto
{
    public string AccountCode { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public decimal TotalDebitIQD { get; set; }
    public decimal TotalCreditIQD { get; set; }
    /// <summary>
    /// For example, debits of 500 and credits of 200 give 300, and a negative result means credits
    /// exceed debits.
    /// </summary>
    public decimal BalanceIQD => TotalDebitIQD - TotalCreditIQD;

    public decimal TotalDebitUSD { get; set; }
    public decimal TotalCreditUSD { get; set; }
    public decimal BalanceUSD => TotalDebitUSD - TotalCreditUSD;

    public decimal TotalDebitEUR { get; set; }
    public decimal TotalCreditEUR { get; set; }
    public decimal BalanceEUR => TotalDebitEUR - TotalCreditEUR;

    public decimal TotalDebitGold { get; set; }
    public decimal TotalCreditGold { get; set; }
    /// <summary>
    /// Gold follows the same rule as the currencies and is not converted to any of them.
    /// </summary>
    public decimal BalanceGold => TotalDebitGold - TotalCreditGold;
}
