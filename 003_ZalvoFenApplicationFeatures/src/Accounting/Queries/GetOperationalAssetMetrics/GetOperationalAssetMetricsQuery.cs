/*
 * MediatR request for operational asset metrics; CurrentQuotePerGram defaults to zero when
 * omitted.
 */
using MediatR;
using ZalvoFen.Application.Common;

namespace ZalvoFen.Application.Features.Accounting.Queries.GetOperationalAssetMetrics;

public record GetOperationalAssetMetricsQuery(decimal CurrentQuotePerGram = 0) : IRequest<Result<OperationalAssetMetricsDto>>;
