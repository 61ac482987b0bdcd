/*
 * MediatR request carrying a new customer's contact details, notes and opening IQD balance,
 * answered with a CustomerLedgerCommandResult.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Accounting.Commands;

public record AddCustomerWithOpeningBalanceCommand(
    string Name,
    string? Phone,
    string? Address,
    decimal OpeningBalanceIQD,
    string? Notes = null
) : IRequest<CustomerLedgerCommandResult>;
