/*
 * Lists today's journal entries from the requested sources for an admin, newest first, with
 * debit-side totals per currency and reversal flags. Filtering, sorting and projection run in the
 * database. The materialised rows are then converted back to local time in memory. Each row is
 * also marked as a reversal, or as reversed when a reversal entry's description mentions its entry
 * number.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Accounting.Commands;
using ZalvoFen.Domain.Repositories;

namespace ZalvoFen.Application.Features.Accounting.Queries;

public class GetTodayJournalLogQueryHandler : IRequestHandler<GetTodayJournalLogQuery, List<JournalLogItemDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public GetTodayJournalLogQueryHandler(IUnitOfWork unitOfWork, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<List<JournalLogItemDto>> Handle(GetTodayJournalLogQuery request, CancellationToken cancellationToken)
    {
        // The role check runs before any data is read.
        _auth.RequireRole(Domain.Enums.UserRole.Admin);

        // EntryDate is persisted as UTC; filter against a UTC-aligned local-day
        // window so the voucher log shows the correct Baghdad-day set.
        var sources = request.Sources.ToList();
        var today = DateTime.Today; // local Baghdad day
        // DateTime.Today has Kind Local, so this converts it to UTC; at UTC+3, local midnight
        // becomes 21:00 UTC of the previous day. There is no upper bound, so later-dated entries
        // are also returned.
        var fromUtc = today.ToUniversalTime();

        var query = _unitOfWork.Repository<Domain.Entities.JournalEntry>()
            .Query()
            .AsNoTracking()
            .Where(x => sources.Contains(x.Source) && x.EntryDate >= fromUtc);

        // Keeps only entries where at least one line moves gold, on either side.
        if (request.GoldOnly)
            query = query.Where(x => x.Lines.Any(l => l.DebitGold > 0 || l.CreditGold > 0));

        // Amounts sum only debit columns, and Karat comes from a gold-debit line, or the default
        // when there is none.
        var entries = await query
            .OrderByDescending(x => x.EntryDate)
            .Select(x => new JournalLogItemDto
            {
                JournalEntryId = x.Id,
                EntryDate = x.EntryDate,
                EntryNumber = x.EntryNumber,
                ReferenceNumber = x.ReferenceNumber,
                Source = x.Source,
                Description = x.Description,
                AmountIQD = x.Lines.Sum(l => l.DebitIQD),
                AmountUSD = x.Lines.Sum(l => l.DebitUSD),
                AmountGold = x.Lines.Sum(l => l.DebitGold),
                Karat = x.Lines.Where(l => l.DebitGold > 0).Select(l => l.Karat).FirstOrDefault()
            }).ToListAsync(cancellationToken);

        // Mark Reversed: entries that have a reversal pair
        var reversalDescriptions = entries.Where(e => JournalReversalRules.IsReversalEntry(e.ReferenceNumber)).Select(e => e.Description).ToList();
        foreach (var e in entries)
        {
            // The stored UTC value is tagged as UTC so that ToLocalTime actually shifts it.
            e.EntryDate = DateTime.SpecifyKind(e.EntryDate, DateTimeKind.Utc).ToLocalTime();
            e.IsReversal = JournalReversalRules.IsReversalEntry(e.ReferenceNumber);
            // This is a plain substring test on reversal descriptions, and reversal entries
            // themselves are never flagged as reversed.
            e.IsReversed = !e.IsReversal && reversalDescriptions.Any(d => d.Contains(e.EntryNumber));
        }

        return entries;
    }
}
