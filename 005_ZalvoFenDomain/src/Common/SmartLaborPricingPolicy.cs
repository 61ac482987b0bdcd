using System.Collections.Generic;
using System.Linq;
using ZalvoFen.Domain.Entities;

namespace ZalvoFen.Domain.Common;

/// <summary>
/// Pure pricing policy for converting business labor rules into a grams-based
/// matcher input per invoice line. "Smart" rules are fixed piece prices, not percentages.
/// </summary>
public static class SmartLaborPricingPolicy
{
    /// <summary>
    /// Returns a labour rate per gram, or null when neither a matching rule nor a positive fixed
    /// rate applies.
    /// </summary>
    public static decimal? ResolveConfiguredLaborPerGram(
        decimal matchWeight,
        decimal billedWeight,
        int piecesSold,
        int karat,
        string? itemType,
        decimal? fixedLaborPerGram,
        bool enableRules,
        IEnumerable<PricingRule>? rules)
    {
        // Rules only apply to single-piece lines with positive weights; billedWeight is the
        // divisor below, so zero is excluded.
        if (enableRules && matchWeight > 0 && billedWeight > 0 && piecesSold == 1)
        {
            // The highest priority wins; ties go to the narrowest MaxWeight, then the oldest, then
            // Id, so the pick is deterministic.
            var rule = (rules ?? Enumerable.Empty<PricingRule>())
                .Where(rule => rule.Matches(karat, itemType ?? string.Empty, matchWeight))
                .OrderByDescending(rule => rule.Priority)
                .ThenBy(rule => rule.MaxWeight)
                .ThenBy(rule => rule.CreatedAt)
                .ThenBy(rule => rule.Id)
                .FirstOrDefault();

            // A flat piece fee is spread over billed grams: a fee of 500 on 10 g gives 50 per
            // gram.
            if (rule is not null)
                return rule.FlatFeePerPiece * piecesSold / billedWeight;
        }

        // A fixed rate of zero or below counts as unset.
        return fixedLaborPerGram is > 0 ? fixedLaborPerGram : null;
    }
}
