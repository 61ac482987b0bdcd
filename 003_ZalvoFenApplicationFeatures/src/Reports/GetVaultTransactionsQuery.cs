/*
 * Declares the vault ledger request: a date range and a type filter, answered with ledger rows.
 */
using System;
using System.Collections.Generic;
using MediatR;

namespace ZalvoFen.Application.Features.Reports;

public record GetVaultTransactionsQuery(
    DateTime StartDate,
    DateTime EndDate,
    TransactionTypeFilter Filter) : IRequest<List<VaultLedgerTransactionDto>>;
