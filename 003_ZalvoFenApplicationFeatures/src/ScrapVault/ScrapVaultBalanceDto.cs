/*
 * Immutable record giving the total scrap weight for one karat and purity pair.
 */
namespace ZalvoFen.Application.Features.ScrapVault;

public record ScrapVaultBalanceDto(
    int Karat,
    decimal Purity,
    decimal TotalWeight
);
