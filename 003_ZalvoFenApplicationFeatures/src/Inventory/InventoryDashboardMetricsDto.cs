/*
 * Holds dashboard inventory totals: gross and 24-karat-equivalent weight, item count, weight per
 * karat, and optional IQD and scrap-weight totals that default to zero.
 */
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using MediatR;

namespace ZalvoFen.Application.Features.Inventory;

public record InventoryDashboardMetricsDto(
    decimal TotalGrossWeight,
    decimal Total24kEquivalentWeight,
    int TotalItemCount,
    decimal Weight18K,
    decimal Weight21K,
    decimal Weight22K,
    decimal Weight24K,
    decimal TotalAvailableIQD = 0,
    decimal TotalScrapGoldWeight = 0);
