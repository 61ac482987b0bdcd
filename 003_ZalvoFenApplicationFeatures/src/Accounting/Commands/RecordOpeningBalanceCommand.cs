/*
 * Defines the journal line shared by the posting commands, and an opening-balance request that
 * carries a date, a default description and a list of those lines.
 */
using ZalvoFen.Application.Common.Interfaces;
using MediatR;

namespace ZalvoFen.Application.Features.Accounting.Commands;

/// <summary>
/// Holds debit and credit amounts per currency and for gold; any amount not set stays 0.
/// </summary>
public class OpeningBalanceItem
{
    public Guid AccountId { get; set; }
    public decimal DebitIQD { get; set; }
    public decimal CreditIQD { get; set; }
    public decimal DebitUSD { get; set; }
    public decimal DebitEUR { get; set; }
    public decimal CreditUSD { get; set; }
    public decimal CreditEUR { get; set; }
    public decimal DebitGold { get; set; }
    public decimal CreditGold { get; set; }
    /// <summary>
    /// EntityId ties a line to a party, as the customer handlers do on their receivable lines.
    /// </summary>
    public Guid? EntityId { get; set; }
    /// <summary>
    /// Karat 21 and purity 875 are the defaults for any line that doesn't set them, such as cash
    /// and receivable lines.
    /// </summary>
    public int Karat { get; set; } = 21;
    public decimal Purity { get; set; } = 875;
}

public class RecordOpeningBalanceCommand : IRequest<bool>
{
    public DateTime EntryDate { get; set; }
    public string Description { get; set; } = "رصيد افتتاحي (Opening Balance)";
    public List<OpeningBalanceItem> Balances { get; set; } = new();
}
