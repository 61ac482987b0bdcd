/*
 * MediatR request to record a typed transaction amount, with optional reference and notes, against
 * the customer ledger with CustomerId.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Accounting.Commands;

public record ProcessCustomerTransactionCommand(
    Guid CustomerId,
    string TransactionType,
    decimal Amount,
    string? Reference,
    string? Notes
) : IRequest<CustomerLedgerCommandResult>;
