/*
 * Carries one vault ledger row with IQD, USD and gold debit and credit columns, plus a signed IQD
 * amount.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Enums;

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
    /// A positive debit wins; otherwise the credit is negated, so debit 0 and credit 500 give -500.
    /// </summary>
    public decimal Amount => DebitIQD > 0 ? DebitIQD : -CreditIQD;
}
