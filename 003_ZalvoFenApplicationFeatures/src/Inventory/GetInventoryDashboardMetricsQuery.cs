/*
 * Parameterless MediatR request with no inputs, answered with an InventoryDashboardMetricsDto.
 */
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using Microsoft.EntityFrameworkCore;
using MediatR;

namespace ZalvoFen.Application.Features.Inventory;

public record GetInventoryDashboardMetricsQuery() : IRequest<InventoryDashboardMetricsDto>;
