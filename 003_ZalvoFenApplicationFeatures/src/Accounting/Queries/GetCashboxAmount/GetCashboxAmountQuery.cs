/*
 * MediatR request with no parameters, answered by a CashboxAmountDto result.
 */
using MediatR;
using ZalvoFen.Application.Common;

namespace ZalvoFen.Application.Features.Accounting.Queries.GetCashboxAmount;

public record GetCashboxAmountQuery : IRequest<Result<CashboxAmountDto>>;
