/*
 * Defines the MediatR requests for vault reports. One takes a date range and a transaction-type
 * filter and returns ledger rows with IQD, USD and gold debits and credits. The other takes no
 * parameters and returns current IQD, USD, EUR and gold totals.
 */
using MediatR;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Common;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;

namespace ZalvoFen.Application.Features.Reports;

public record VaultLedgerTransactionDto(
    Guid Id,
    DateTime Date,
    string Description,
    decimal DebitIQD,
    decimal CreditIQD,
    decimal DebitUSD,
    decimal CreditUSD,
    decimal DebitGold,
    decimal CreditGold,
    string Direction)
{
    /// <summary>
    /// Signed IQD movement: a debit of 500 gives 500. With no debit, a credit of 300 gives -300.
    /// </summary>
    public decimal Amount => DebitIQD > 0 ? DebitIQD : -CreditIQD;
}

public record GetVaultTransactionsQuery(
    DateTime StartDate,
    DateTime EndDate,
    TransactionTypeFilter Filter) : IRequest<List<VaultLedgerTransactionDto>>;

public record GetCurrentVaultBalancesQuery : IRequest<VaultBalancesDto>;

public record VaultBalancesDto(decimal TotalIQD, decimal TotalUSD, decimal TotalEUR, decimal TotalGold);
