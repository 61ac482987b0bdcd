/*
 * Carries a report period: local start, UTC start, exclusive UTC end and day count.
 */
namespace ZalvoFen.Infrastructure.Services;

public readonly record struct ReportWindow(
    DateTime LocalStart,
    DateTime UtcStart,
    DateTime UtcEndExclusive,
    int DayCount);
