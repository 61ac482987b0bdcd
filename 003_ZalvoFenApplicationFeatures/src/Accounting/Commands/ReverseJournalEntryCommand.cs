using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Accounting.Commands;

/// <summary>
/// Command to reverse a posted journal entry by creating a counter-entry.
/// Accounting compliance: never delete - only reverse.
/// </summary>
public record ReverseJournalEntryCommand(Guid JournalEntryId, string Reason) : IRequest<bool>;
