/*
 * Recognises customer settlement entries by the "CST-" prefix on their reference number.
 */
namespace ZalvoFen.Application.Features.Accounting.Commands;

public static class CustomerSettlementRules
{
    public const string ReferencePrefix = "CST-";

    /// <summary>
    /// A null reference gives false, and the match is case-sensitive, so "cst-7" is not a
    /// settlement.
    /// </summary>
    public static bool IsSettlementReference(string? referenceNumber)
        => referenceNumber != null && referenceNumber.StartsWith(ReferencePrefix);
}
