using MediatR;
using ZalvoFen.Application.Common;

namespace ZalvoFen.Application.Features.Accounting.Queries.GetLowGoldAlerts;

/// <summary>Returns gold-balance alerts that are active after dismiss-after-recovery rules.</summary>
public record GetLowGoldAlertsQuery : IRequest<Result<List<LowGoldAlert>>>;
