/*
 * Immutable record describing one scrap vault movement: its weight, type, reference and date.
 */
namespace ZalvoFen.Application.Features.ScrapVault;

public record ScrapVaultTransactionDto(
    Guid Id,
    int Karat,
    decimal Purity,
    decimal Weight,
    string TransactionType,
    string Reference,
    DateTime TransactionDate
);
