/*
 * Answers a parameterless MediatR query by running ZReportCalculator.ComputeAsync on the unit of
 * work at the current UTC time and returning only the snapshot.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using ZalvoFen.Domain.Repositories;

namespace ZalvoFen.Application.Features.Accounting;

public record GetZReportSnapshotQuery : IRequest<ZReportSnapshot>;

public class GetZReportSnapshotQueryHandler : IRequestHandler<GetZReportSnapshotQuery, ZReportSnapshot>
{
    private readonly IUnitOfWork _unitOfWork;

    public GetZReportSnapshotQueryHandler(IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    public async Task<ZReportSnapshot> Handle(GetZReportSnapshotQuery request, CancellationToken ct)
    {
        // The second tuple element is discarded, and the clock is read on each request, so
        // repeated queries can return different totals.
        var (snapshot, _) = await ZReportCalculator.ComputeAsync(
            _unitOfWork, DateTime.UtcNow, ct);
        return snapshot;
    }
}
