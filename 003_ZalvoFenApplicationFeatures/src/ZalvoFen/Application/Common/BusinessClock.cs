using System;

namespace ZalvoFen.Application.Common;

/// <summary>
/// Single source of truth for calendar-day math.
///
/// The shop works past midnight, so a moment before the day-start offset
/// belongs to the previous business day. Stored instants stay UTC; only the
/// interpretation of a calendar date is localized.
/// </summary>
public static class BusinessClock
{
    /// <summary>
    /// Asia/Baghdad — fixed UTC+3, no DST.
    /// </summary>
    public static readonly TimeZoneInfo Zone = ResolveZone();

    /// <summary>
    /// Business day start. Derived dates are computed as (instant − 04:00) so the
    /// post-midnight hours count toward the previous business day.
    /// </summary>
    public static readonly TimeSpan DayStartOffset = TimeSpan.FromHours(4);

    /// <summary>
    /// Hosts name zones differently, so both ids are tried; if neither resolves, the server's local
    /// zone is used and business days follow that offset instead.
    /// </summary>
    private static TimeZoneInfo ResolveZone()
    {
        // Try the IANA id, then the Windows id; fall back to local.
        foreach (var id in new[] { "Asia/Baghdad", "Arabic Standard Time" })
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (TimeZoneNotFoundException) { }
            catch (InvalidTimeZoneException) { }
        }
        return TimeZoneInfo.Local;
    }

    /// <summary>Current shop wall-clock time.</summary>
    public static DateTime Now => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Zone);

    /// <summary>The current business day.</summary>
    public static DateTime Today => DateTime.SpecifyKind((Now - DayStartOffset).Date, DateTimeKind.Unspecified);

    /// <summary>Business day that owns a stored UTC instant.</summary>
    public static DateTime DateOfUtc(DateTime utc)
    {
        // The Kind is forced to Utc because values read back from the database may come with
        // Unspecified, which ConvertTimeFromUtc would reject.
        var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), Zone);
        // Example: 02:30 local on the 10th minus 04:00 is 22:30 on the 9th, so the sale belongs to
        // the 9th.
        return DateTime.SpecifyKind((local - DayStartOffset).Date, DateTimeKind.Unspecified);
    }

    /// <summary>
    /// Business day of any instant. The Kind disambiguates: UTC and local values
    /// are converted, an Unspecified value is taken as a calendar date.
    /// </summary>
    public static DateTime DateOf(DateTime value)
    {
        switch (value.Kind)
        {
            case DateTimeKind.Utc:   return DateOfUtc(value);
            case DateTimeKind.Local: return DateOfUtc(value.ToUniversalTime());
            // No conversion and no offset here, so a caller passing an Unspecified wall-clock time
            // of 02:00 gets that same date, not the previous one.
            default:                 return value.Date;   // already a calendar date
        }
    }

    /// <summary>
    /// UTC window [start, end) for one business day in shop time, 04:00→04:00.
    /// </summary>
    public static (DateTime UtcStart, DateTime UtcEnd) DayRangeUtc(DateTime businessDate)
    {
        // Unspecified is required so ConvertTimeToUtc treats the value as shop time. At UTC+3, day
        // D runs from 01:00 UTC on D to 01:00 UTC on D+1.
        var localStart = DateTime.SpecifyKind(businessDate.Date + DayStartOffset, DateTimeKind.Unspecified);
        var localEnd = localStart.AddDays(1);
        return (TimeZoneInfo.ConvertTimeToUtc(localStart, Zone), TimeZoneInfo.ConvertTimeToUtc(localEnd, Zone));
    }

    /// <summary>
    /// Inclusive-end report range: from the start of the first business day to
    /// the last tick of the last business day.
    /// </summary>
    public static (DateTime UtcStart, DateTime UtcEnd) ReportRangeUtc(DateTime startDate, DateTime endDate)
    {
        var start = DayRangeUtc(DateOf(startDate)).UtcStart;
        var end = DayRangeUtc(DateOf(endDate)).UtcEnd;
        // One tick is removed so callers can filter with an inclusive <= on the end.
        return (start, end.AddTicks(-1));
    }
}
