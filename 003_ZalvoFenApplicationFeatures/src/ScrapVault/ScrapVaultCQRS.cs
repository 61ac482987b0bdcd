/*
 * Declares two parameterless MediatR queries: one asks for a list of scrap vault balance DTOs, the
 * other for scrap vault transaction history DTOs.
 */
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using MediatR;
using System.Collections.Generic;

namespace ZalvoFen.Application.Features.ScrapVault
{
    // ================= Queries =================
    public record GetScrapVaultBalancesQuery() : IRequest<List<ScrapVaultBalanceDto>>;
    public record GetScrapVaultHistoryQuery() : IRequest<List<ScrapVaultTransactionDto>>;
}
