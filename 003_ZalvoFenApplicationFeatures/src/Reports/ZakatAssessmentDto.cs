/*
 * Immutable record of zakat results: gold weight, vault cash, nisab flag and estimate.
 */
namespace ZalvoFen.Application.Features.Reports;

public record ZakatAssessmentDto(
    decimal Total24kEquivalentWeight,
    decimal TotalVaultCash,
    bool IsNisabReached,
    decimal EstimatedZakatAmount
);
