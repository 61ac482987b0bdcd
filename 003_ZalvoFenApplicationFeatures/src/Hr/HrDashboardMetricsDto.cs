/*
 * Immutable record of three HR totals: active headcount, monthly payroll and outstanding loans.
 */
namespace ZalvoFen.Application.Features.Hr;

public record HrDashboardMetricsDto(
    int TotalActiveEmployees,
    decimal TotalMonthlyPayroll,
    decimal TotalOutstandingLoans
);
