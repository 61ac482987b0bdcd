/*
 * MediatR request carrying a profit total and a start and end date for the period, answered with a
 * bool.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Partners;

public record DistributeProfitCommand(
    decimal TotalProfitIQD,
    DateTime PeriodStart,
    DateTime PeriodEnd) : IRequest<bool>;
