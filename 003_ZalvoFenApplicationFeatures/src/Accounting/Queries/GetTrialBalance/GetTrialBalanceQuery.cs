/*
 * MediatR request for trial balance lines, with optional date bounds and a flag that excludes
 * deliveries.
 */
using MediatR;
using ZalvoFen.Application.Common;

namespace ZalvoFen.Application.Features.Accounting.Queries.GetTrialBalance;

public record GetTrialBalanceQuery(
    DateTime? FromDate = null,
    DateTime? ToDate = null,
    bool ExcludeDeliveries = false
) : IRequest<Result<List<TrialBalanceLineDto>>>;
