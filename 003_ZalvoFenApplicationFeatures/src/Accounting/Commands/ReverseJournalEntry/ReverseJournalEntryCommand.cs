/*
 * MediatR request to reverse one journal entry with a reason, per-currency and gold recovery
 * amounts and manual rates, answered by a Guid result; the USD and EUR rates default to zero.
 */
using MediatR;
using ZalvoFen.Application.Common;

namespace ZalvoFen.Application.Features.Accounting.Commands.ReverseJournalEntry;

public record ReverseJournalEntryCommand(
    Guid JournalEntryId,
    string Reason,
    decimal IqdRecovery,
    decimal UsdRecovery,
    decimal EurRecovery,
    decimal GoldRecovery,
    decimal ManualIqdRateApplied,
    decimal ManualUsdRateApplied = 0m,
    decimal ManualEurRateApplied = 0m
) : IRequest<Result<Guid>>;
