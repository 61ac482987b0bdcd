/*
 * Entity shapes for journal entries: a header with reference, date, source module and debit/credit
 * totals, and lines that each name a header by JournalEntryId and carry one account's debit and
 * credit amounts.
 */
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Domain.Entities;

public class JournalEntry : BaseEntity
{
    public string Reference { get; set; } = null!;
    public string? Description { get; set; }
    public string? ModuleSource { get; set; }
    public Guid? SourceId { get; set; }
    public DateOnly EntryDate { get; set; }
    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }
    /// <summary>
    /// Reversal state is held as two flag-and-id pairs: IsReversed with ReversedByEntryId, and
    /// IsReversal with ReversalOfEntryId.
    /// </summary>
    public bool IsReversed { get; set; }
    public Guid? ReversedByEntryId { get; set; }
    public bool IsReversal { get; set; }
    public Guid? ReversalOfEntryId { get; set; }
}

public class JournalEntryLine : BaseEntity
{
    public Guid JournalEntryId { get; set; }
    public Guid AccountId { get; set; }
    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
    public Guid? CustomerId { get; set; }
    public Guid? SupplierId { get; set; }
    /// <summary>
    /// Optional gram figures kept beside the money amounts; null when a line carries none.
    /// </summary>
    public decimal? Grams21kValue { get; set; }
    public decimal? Grams24kValue { get; set; }
    public string? Memo { get; set; }
}
