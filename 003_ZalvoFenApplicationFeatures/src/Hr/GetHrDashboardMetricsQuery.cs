/*
 * Parameterless MediatR request whose handler returns a single HrDashboardMetricsDto of HR summary
 * figures.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Hr;

public record GetHrDashboardMetricsQuery : IRequest<HrDashboardMetricsDto>;
