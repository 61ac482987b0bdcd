using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Common;

/// <summary>
/// Enforces accounting-period integrity: once a business day's Z-close record
/// exists (a DailyClosure row), no transaction may be posted, edited, or
/// deleted on or before that day.
/// </summary>
public static class DailyClosureGuard
{
    public static async Task<bool> IsDayClosedAsync(
        IUnitOfWork unitOfWork,
        DateTime businessDate,
        CancellationToken ct = default)
    {
        var (startUtc, endUtc) = BusinessClock.DayRangeUtc(businessDate);
        // The window is half-open, so a closure stamped exactly at 04:00 belongs to the next day
        // only.
        return await unitOfWork.Repository<DailyClosure>().Query()
            .AnyAsync(c => c.ClosureDate >= startUtc && c.ClosureDate < endUtc, ct);
    }

    public static Task<bool> IsTodayClosedAsync(IUnitOfWork unitOfWork, CancellationToken ct = default)
        => IsDayClosedAsync(unitOfWork, BusinessClock.Today, ct);

    /// <summary>
    /// The business day of the most recent Z-close record, or null when no day
    /// has ever been closed - in which case there is nothing yet to protect.
    /// </summary>
    public static async Task<DateTime?> LastClosedDateAsync(
        IUnitOfWork unitOfWork,
        CancellationToken ct = default)
    {
        // Only the newest closure matters, because every earlier day counts as closed too.
        var lastClose = await unitOfWork.Repository<DailyClosure>().Query()
            .AsNoTracking()
            .OrderByDescending(c => c.ClosureDate)
            .Select(c => (DateTime?)c.ClosureDate)
            .FirstOrDefaultAsync(ct);

        return lastClose.HasValue
            ? BusinessClock.DateOfUtc(lastClose.Value)
            : null;
    }

    public static async Task EnsureDateOpenAsync(
        IUnitOfWork unitOfWork,
        DateTime businessDate,
        CancellationToken ct = default)
    {
        // The date is normalised first so UTC or Local inputs are compared as business days, not
        // raw instants.
        businessDate = BusinessClock.DateOf(businessDate);
        var lastClosed = await LastClosedDateAsync(unitOfWork, ct);
        // Uses <= because closing a day also freezes every day before it, even days that have no
        // closure row.
        if (lastClosed.HasValue && businessDate <= lastClosed.Value)
        {
            throw new InvalidOperationException(
                $"لا يمكن تسجيل أو تعديل أو حذف حركة بتاريخ {businessDate:yyyy-MM-dd} لأن الصندوق مغلق حتى {lastClosed.Value:yyyy-MM-dd} (آخر تقرير Z).");
        }
    }

    /// <summary>Guard by UTC timestamp (e.g. a transfer's ReceiveDateUtc).</summary>
    public static Task EnsureUtcTimestampOpenAsync(
        IUnitOfWork unitOfWork,
        DateTime utc,
        CancellationToken ct = default)
        => EnsureDateOpenAsync(unitOfWork, BusinessClock.DateOfUtc(utc), ct);

    /// <summary>Guard the current business day.</summary>
    public static Task EnsureTodayOpenAsync(
        IUnitOfWork unitOfWork,
        CancellationToken ct = default)
        => EnsureDateOpenAsync(unitOfWork, BusinessClock.Today, ct);
}
