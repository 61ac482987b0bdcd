/*
 * Declares a parameterless MediatR request whose response is a record of four decimal totals.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Reports;

public record VaultBalancesDto(
    decimal TotalIQD,
    decimal TotalUSD,
    decimal TotalEUR,
    decimal TotalGold);

public record GetCurrentVaultBalancesQuery() : IRequest<VaultBalancesDto>;
