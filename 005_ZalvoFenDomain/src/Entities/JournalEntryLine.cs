/*
 * Holds one posting of a journal entry: separate debit and credit amounts for IQD, USD, EUR and
 * gold, plus the karat and purity that JournalEntry uses to put gold on a 24k basis.
 */
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Domain.Entities;

/// <summary>
/// سطر من أسطر قيد اليومية / Journal Entry Line
/// </summary>
public class JournalEntryLine : BaseEntity
{
    private JournalEntryLine() { } // For EF Core

    public Guid JournalEntryId { get; private set; }
    public JournalEntry JournalEntry { get; private set; } = null!;

    public Guid AccountId { get; private set; }
    public ChartOfAccount Account { get; private set; } = null!;

    public Guid? EntityId { get; private set; }

    // Multi-Currency Amounts
    public decimal DebitIQD { get; private set; }
    public decimal CreditIQD { get; private set; }
    public decimal DebitUSD { get; private set; }
    public decimal CreditUSD { get; private set; }
    public decimal DebitEUR { get; private set; }
    public decimal CreditEUR { get; private set; }
    public decimal DebitGold { get; private set; }
    public decimal CreditGold { get; private set; }

    // Karat and Purity details for weighted average cost tracking
    public int Karat { get; private set; }
    /// <summary>
    /// The balance checks use Purity, reading a zero or negative value as 875; Karat plays no part
    /// in balancing.
    /// </summary>
    public decimal Purity { get; private set; }

    public string? Description { get; private set; }

    /// <summary>
    /// Internal, so lines are built within this assembly, as JournalEntry.AddLine does. Every value
    /// is stored as given, because the negativity checks and the purity default live in AddLine.
    /// </summary>
    internal JournalEntryLine(
        Guid journalEntryId,
        Guid accountId,
        decimal debitIQD,
        decimal creditIQD,
        decimal debitUSD,
        decimal creditUSD,
        decimal debitEUR,
        decimal creditEUR,
        decimal debitGold,
        decimal creditGold,
        int karat,
        decimal purity,
        string? description,
        Guid? entityId)
    {
        JournalEntryId = journalEntryId;
        AccountId = accountId;
        DebitIQD = debitIQD;
        CreditIQD = creditIQD;
        DebitUSD = debitUSD;
        CreditUSD = creditUSD;
        DebitEUR = debitEUR;
        CreditEUR = creditEUR;
        DebitGold = debitGold;
        CreditGold = creditGold;
        Karat = karat;
        Purity = purity;
        Description = description;
        EntityId = entityId;
    }
}
