/*
 * Holds one general-ledger row for display: entry details, and debits, credits and running
 * balances in IQD, USD, EUR and gold. CanReverse combines the reversal flags with the
 * opening-entry checks. The Display properties turn each debit/credit pair into a single signed
 * string.
 */
namespace ZalvoFen.Application.Features.Accounting.Queries;

public class GeneralLedgerLineDto
{
    public Guid JournalEntryId { get; set; }
    public DateTime EntryDate { get; set; }
    public string EntryNumber { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string ReferenceNumber { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;

    /// <summary>Purchase entries only — karat of the gold currency line (18, 21, 24).</summary>
    public int Karat { get; set; }

    /// <summary>Purchase gold lines only — fraction purity (0.75 / 0.875 / 1.000). Unused for other sources.</summary>
    public decimal Purity { get; set; }
    public bool IsReversed { get; set; }
    public bool IsReversal { get; set; }
    /// <summary>
    /// False for an empty entry id, an entry already reversed, an entry that is itself a reversal,
    /// entry number "OB", or anything JournalReversalRules.IsOpeningEntry flags from source and
    /// description.
    /// </summary>
    public bool CanReverse =>
        JournalEntryId != Guid.Empty
        && !IsReversed
        && !IsReversal
        && EntryNumber != "OB"
        && !ZalvoFen.Application.Features.Accounting.Commands.JournalReversalRules.IsOpeningEntry(Source, Description);
    public bool IsSupplierSource => Source == "Supplier";
    public decimal DebitIQD { get; set; }
    public decimal CreditIQD { get; set; }
    public decimal RunningBalanceIQD { get; set; }
    public decimal DebitUSD { get; set; }
    public decimal CreditUSD { get; set; }
    public decimal RunningBalanceUSD { get; set; }
    public decimal DebitEUR { get; set; }
    public decimal CreditEUR { get; set; }
    public decimal RunningBalanceEUR { get; set; }
    public decimal DebitGold { get; set; }
    public decimal CreditGold { get; set; }
    public decimal RunningBalanceGold { get; set; }

    /// <summary>Gold weight as entered on via / via USD when those line types are set (for UI columns).</summary>
    public decimal EnteredDebitGold { get; set; }
    public decimal EnteredCreditGold { get; set; }

    /// <summary>
    /// A positive debit takes precedence: debit 0 and credit 12.5 gives "-12.50$", and both zero
    /// gives an empty string.
    /// </summary>
    public string DisplayUsd =>
        DebitUSD == 0 && CreditUSD == 0 ? ""
        : DebitUSD > 0 ? $"+{DebitUSD:N2}$" : $"-{CreditUSD:N2}$";

    /// <summary>
    /// Uses the same sign rule and empty case as DisplayUsd, with its own unit suffix.
    /// </summary>
    public string DisplayGold =>
        DebitGold == 0 && CreditGold == 0 ? ""
        : DebitGold > 0 ? $"+{DebitGold:N2}غ" : $"-{CreditGold:N2}غ";
}
