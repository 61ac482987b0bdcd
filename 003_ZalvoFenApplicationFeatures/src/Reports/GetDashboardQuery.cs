/*
 * Defines the dashboard request and its result: a MediatR query with no inputs that returns
 * today's totals, a weekly sales series and alert texts.
 */
using System.Collections.Generic;
using MediatR;

namespace ZalvoFen.Application.Features.Reports;

public record GetDashboardQuery : IRequest<DashboardDto>;

public record DashboardDto(
    decimal VaultBalance,
    decimal TodaySales,
    int ItemsInStore,
    decimal TodayExpenses,
    decimal TodayGoldBought,
    decimal TodayGoldSold,
    decimal NetGoldMovement,
    List<DailySalesPoint> WeeklySalesChart,
    List<string> Alerts,
    decimal TodayScrapBoughtWeight = 0,
    decimal TodayScrapBought21K = 0,
    decimal TodayStoreSoldWeight = 0,
    decimal TodayStoreSold21K = 0);

/// <summary>
/// One labelled point of the weekly sales chart.
/// </summary>
public record DailySalesPoint(string DayLabel, decimal Amount);
