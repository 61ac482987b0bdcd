/*
 * Parameterless MediatR request answered by a PriceQuoteRateSummaryDto result.
 */
using MediatR;
using ZalvoFen.Application.Common;

namespace ZalvoFen.Application.Features.Accounting.Queries.GetPriceQuoteRateSummary;

public record GetPriceQuoteRateSummaryQuery() : IRequest<Result<PriceQuoteRateSummaryDto>>;
