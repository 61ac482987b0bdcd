namespace ZalvoFen.Application.Features.Accounting.Queries;

/// <summary>
/// Per-currency debit and credit sums for one account statement. Gold holds weight, while the
/// Entered pair keeps gold weight as typed on weight-based lines.
/// </summary>
public class AccountStatementTotalsDto
{
    public decimal DebitIQD { get; set; }
    public decimal CreditIQD { get; set; }
    public decimal DebitUSD { get; set; }
    public decimal CreditUSD { get; set; }
    public decimal DebitEUR { get; set; }
    public decimal CreditEUR { get; set; }
    public decimal DebitGold { get; set; }
    public decimal CreditGold { get; set; }
    /// <summary>
    /// Only these entered-weight sums feed IsMixedWeightAndUsd. DebitGold and CreditGold do not.
    /// </summary>
    public decimal EnteredDebitGold { get; set; }
    public decimal EnteredCreditGold { get; set; }

    /// <summary>Gold weight only (via), USD document only (via USD), or both — direct rules still XOR within a line.</summary>
    public bool IsMixedWeightAndUsd =>
        (EnteredDebitGold > 0 || EnteredCreditGold > 0)
        && (DebitUSD > 0 || CreditUSD > 0);
}
