/*
 * Builds an account statement for one account by loading its journal entry lines, filtered by
 * optional entity and inclusive date bounds, and ordering them by entry date. Gold grams can
 * optionally be rescaled to a chosen display karat. Each line is then flagged as a reversal or as
 * reversed, using a second query over reversal-prefixed journal entries. When a start date is
 * given, a third, aggregate query sums all earlier lines into a synthetic "OB" line placed first,
 * and that line seeds the running balances computed in the final pass.
 */
using System.Linq.Expressions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Application.Features.Accounting.Commands;

namespace ZalvoFen.Application.Features.Accounting.Queries;

/// <summary>
/// Handler for getting a General Ledger (Account Statement)
/// Returns chronological list of transactions with running balances
/// </summary>
public class GetGeneralLedgerQueryHandler : IRequestHandler<GetGeneralLedgerQuery, List<GeneralLedgerLineDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;

    public GetGeneralLedgerQueryHandler(IUnitOfWork unitOfWork, IAuthorizationService auth)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
    }

    public async Task<List<GeneralLedgerLineDto>> Handle(GetGeneralLedgerQuery request, CancellationToken cancellationToken)
    {
        // The role check comes before any query is built, so no data is read for callers without
        // the Accountant role.
        _auth.RequireRole(UserRole.Accountant);
        // Build query
        var query = _unitOfWork.Repository<JournalEntryLine>().Query()
            .Include(x => x.JournalEntry)
            .Where(x => x.AccountId == request.AccountId);

        // Apply filters
        if (request.EntityId.HasValue)
        {
            query = query.Where(x => x.EntityId == request.EntityId.Value);
        }

        if (request.FromDate.HasValue)
        {
            // Both date bounds compare against the full EntryDate value and are inclusive.
            query = query.Where(x => x.JournalEntry.EntryDate >= request.FromDate.Value);
        }

        if (request.ToDate.HasValue)
        {
            query = query.Where(x => x.JournalEntry.EntryDate <= request.ToDate.Value);
        }

        // Get lines ordered by date
        var lines = await query
            .OrderBy(x => x.JournalEntry.EntryDate)
            .Select(x => new GeneralLedgerLineDto
            {
                JournalEntryId = x.JournalEntryId,

                Karat = x.Karat,
                Purity = x.Purity,

                // Date
                EntryDate = x.JournalEntry.EntryDate,

                // Reference
                EntryNumber = x.JournalEntry.EntryNumber,
                Source = x.JournalEntry.Source,
                ReferenceNumber = x.JournalEntry.ReferenceNumber,

                // Description
                Description = x.Description,

                DebitIQD = x.DebitIQD,
                CreditIQD = x.CreditIQD,

                DebitUSD = x.DebitUSD,
                CreditUSD = x.CreditUSD,

                DebitEUR = x.DebitEUR,
                CreditEUR = x.CreditEUR,

                DebitGold = x.DebitGold,
                CreditGold = x.CreditGold,

                // Store entered grams for display
                EnteredDebitGold = x.DebitGold,
                EnteredCreditGold = x.CreditGold
            })
            .ToListAsync(cancellationToken);

        // Convert gold to display karat if requested
        if (request.GoldDisplayKarat.HasValue)
        {
            var displayPurity = GoldHelper.GetPurity(request.GoldDisplayKarat.Value);
            foreach (var line in lines)
            {
                // Grams are rescaled by line purity over display purity; a purity of zero or less
                // falls back to 875. For example, 10 g at purity 750 shown at a display purity of
                // 875 becomes 10 × 750 / 875 ≈ 8.571 g. EnteredDebitGold and EnteredCreditGold
                // keep the original grams.
                var linePurity = line.Purity > 0 ? line.Purity : 875m;
                line.DebitGold = line.DebitGold * linePurity / displayPurity;
                line.CreditGold = line.CreditGold * linePurity / displayPurity;
            }
        }

        // Mark reversal entries and entries that have been reversed
        var distinctEntryNumbers = lines
            .Select(l => l.EntryNumber)
            .Distinct()
            .ToList();

        // DateTime.MaxValue is only a placeholder for an empty result, and the reversal query
        // below is skipped in that case.
        var earliestEntry = lines.Count == 0
            ? DateTime.MaxValue
            : lines.Min(l => l.EntryDate);

        List<string> reversalDescriptions;
        if (distinctEntryNumbers.Count == 0)
        {
            reversalDescriptions = new List<string>();
        }
        else
        {
            // Only reversal entries dated on or after the earliest loaded line are fetched, and
            // only their descriptions are read.
            reversalDescriptions = await _unitOfWork.Repository<JournalEntry>().Query()
                .AsNoTracking()
                .Where(x => x.EntryDate >= earliestEntry
                         && x.ReferenceNumber.StartsWith(JournalReversalRules.ReversalReferencePrefix))
                .Select(x => x.Description)
                .ToListAsync(cancellationToken);
        }

        // An entry counts as reversed when any reversal description contains its entry number as a
        // substring.
        var reversedEntryNumbers = distinctEntryNumbers
            .Where(n => reversalDescriptions.Any(d => d.Contains(n)))
            .ToHashSet();

        foreach (var line in lines)
        {
            // IsReversal comes from the line's own reference number, while IsReversed depends on
            // other entries pointing back to it.
            line.IsReversal = JournalReversalRules.IsReversalEntry(line.ReferenceNumber);
            line.IsReversed = reversedEntryNumbers.Contains(line.EntryNumber);
        }

        // Calculate running balances
        decimal runningIQD = 0;
        // Balances start at zero and are replaced by the opening totals when an earlier period
        // exists.
        decimal runningUSD = 0;
        decimal runningEUR = 0;
        decimal runningGold = 0;

        // If there's a date filter, calculate opening balance from prior entries
        // We add it as a special "opening balance" line
        if (request.FromDate.HasValue)
        {
            // Build opening-balance query from entries before the start date
            var openingQuery = _unitOfWork.Repository<JournalEntryLine>().Query()
                .Include(x => x.JournalEntry)
                .Where(x => x.AccountId == request.AccountId
                         && x.JournalEntry.EntryDate < request.FromDate.Value);

            if (request.EntityId.HasValue)
            {
                // This repeats the main query's entity filter, so the opening balance covers the
                // same scope as the listed lines.
                openingQuery = openingQuery.Where(x => x.EntityId == request.EntityId.Value);
            }

            // Grouping on a constant folds every earlier line into one row of sums. With no
            // earlier lines the result is null, so no opening line is added. PureGold weights each
            // line's net grams by its purity, so a karat conversion reflects mixed purities.
            var openingTotals = await openingQuery
                .GroupBy(x => 1)
                .Select(g => new
                {
                    IQD = g.Sum(x => x.DebitIQD - x.CreditIQD),
                    USD = g.Sum(x => x.DebitUSD - x.CreditUSD),
                    EUR = g.Sum(x => x.DebitEUR - x.CreditEUR),
                    Gold = g.Sum(x => x.DebitGold - x.CreditGold),
                    PureGold = g.Sum(x => (x.DebitGold - x.CreditGold) * (x.Purity > 0 ? x.Purity : 875m))
                })
                .FirstOrDefaultAsync(cancellationToken);

            if (openingTotals != null)
            {
                // Apply money balances
                runningIQD = openingTotals.IQD;
                runningUSD = openingTotals.USD;
                runningEUR = openingTotals.EUR;

                // Apply gold balance with optional display conversion
                if (request.GoldDisplayKarat.HasValue)
                {
                    var displayPurity = GoldHelper.GetPurity(request.GoldDisplayKarat.Value);
                    // For example, a net 10 g at purity 750 gives PureGold 7500, which is divided
                    // by the display purity. CleanZero then removes the tiny residue the division
                    // leaves.
                    runningGold = CleanZero(openingTotals.PureGold / displayPurity);
                }
                else
                {
                    // Without conversion the opening gold is the raw net grams, with mixed karats
                    // added together.
                    runningGold = openingTotals.Gold;
                }

                // Add opening balance line
                var openingLine = new GeneralLedgerLineDto
                {
                    EntryDate = request.FromDate.Value.AddSeconds(-1),
                    EntryNumber = "OB",
                    Source = "System",
                    Description = "رصيد مدور (افتتاحي للفترة)",
                    DebitIQD = runningIQD > 0 ? runningIQD : 0,
                    CreditIQD = runningIQD < 0 ? Math.Abs(runningIQD) : 0,
                    DebitUSD = runningUSD > 0 ? runningUSD : 0,
                    CreditUSD = runningUSD < 0 ? Math.Abs(runningUSD) : 0,
                    DebitEUR = runningEUR > 0 ? runningEUR : 0,
                    CreditEUR = runningEUR < 0 ? Math.Abs(runningEUR) : 0,
                    DebitGold = runningGold > 0 ? runningGold : 0,
                    CreditGold = runningGold < 0 ? Math.Abs(runningGold) : 0,
                    RunningBalanceIQD = runningIQD,
                    RunningBalanceUSD = runningUSD,
                    RunningBalanceEUR = runningEUR,
                    RunningBalanceGold = runningGold
                };

                // The opening line's balances are split by sign: a negative IQD total of -500
                // becomes CreditIQD 500 and DebitIQD 0. Its date is one second before FromDate,
                // and inserting it at index 0 places it ahead of every dated line.
                lines.Insert(0, openingLine);
            }
        }

        // Calculate running balance for each line
        foreach (var line in lines)
        {
            // Skip the opening balance line (already calculated)
            if (line.EntryNumber == "OB") continue;

            // Update running balances
            runningIQD += line.DebitIQD - line.CreditIQD;
            // The "OB" line is skipped because its running balances were already set from the
            // opening totals. Each other line adds debit minus credit, so an opening 50 followed
            // by a debit of 100 gives a running balance of 150.
            line.RunningBalanceIQD = runningIQD;

            runningEUR += line.DebitEUR - line.CreditEUR;
            line.RunningBalanceEUR = runningEUR;

            runningUSD += line.DebitUSD - line.CreditUSD;
            line.RunningBalanceUSD = runningUSD;

            runningGold += line.DebitGold - line.CreditGold;
            if (request.GoldDisplayKarat.HasValue)
            {
                // Residue is only cleaned when gold was converted, since only the division by
                // display purity introduces small fractions.
                runningGold = CleanZero(runningGold);
            }
            line.RunningBalanceGold = runningGold;
        }

        // When an opening line was added it is the first element, followed by the period lines in
        // date order.
        return lines;
    }

    /// <summary>
    /// Snap tiny residuals to zero so the running balance column renders
    /// "0.000" instead of "0.00001" after per-line Purity rounding.
    /// </summary>
    private static decimal CleanZero(decimal grams)
    {
        // Values below 0.0005 in magnitude become zero: 0.0004 becomes 0, while 0.0005 is kept.
        return Math.Abs(grams) < 0.0005m ? 0m : grams;
    }
}
