namespace ZalvoFen.Application.Features.Accounting;

/// <summary>
/// One line in a scrap purchase.
/// </summary>
public record ScrapLedgerLine(
    int Karat,
    decimal Purity,
    decimal Weight,
    // Optional override of the destination account for this line.
    System.Guid? TargetAccountId = null);
