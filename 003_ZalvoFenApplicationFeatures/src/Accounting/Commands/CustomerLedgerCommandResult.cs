/*
 * Result of customer ledger commands: a success flag, a message and an optional customer id.
 */
using MediatR;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Application.Features.Accounting.Commands;

public record CustomerLedgerCommandResult(bool Success, string Message, Guid? CustomerId = null);
