/*
 * Immutable record bundling a partner's identity, ownership share, capital and current account
 * balances, active flag and profit share due.
 */
namespace ZalvoFen.Application.Features.Partners;

public record PartnerDto(
    Guid Id,
    string FullName,
    string Phone,
    decimal OwnershipPercentage,
    decimal CapitalBalance,
    bool IsActive,
    decimal CurrentAccountBalance,
    decimal ProfitShareDue);
