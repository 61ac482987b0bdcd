using MediatR;

namespace ZalvoFen.Application.Features.Manufacturing;

// Fetches job orders that are currently active
public record GetActiveJobOrdersQuery() : IRequest<List<ManufacturingOrderDto>>;

// Fetches the weight of gold currently sitting in workshops
public record GetTotalGoldInWorkshopsQuery() : IRequest<decimal>;
