namespace ZalvoFen.Application.Features.Accounting.Commands;

/// <summary>
/// Centralises the rules that decide whether a particular journal entry is eligible for reversal.
/// </summary>
public static class JournalReversalRules
{
    public const string ReversalReferencePrefix = "Reversal of";

    /// <summary>
    /// The match is case-sensitive and only at the start, so "reversal of" is not treated as a
    /// reversal.
    /// </summary>
    public static bool IsReversalEntry(string? referenceNumber)
        => referenceNumber is not null && referenceNumber.StartsWith(ReversalReferencePrefix);

    /// <summary>
    /// Source match ignores case; the description test matches the Arabic fragment anywhere in the
    /// text.
    /// </summary>
    public static bool IsOpeningEntry(string source, string? description)
        => string.Equals(source, "OpeningBalance", StringComparison.OrdinalIgnoreCase)
           || (description is not null && description.Contains("افتتاحي"));
}
