namespace ZalvoFen.Application.Common.Interfaces;

/// <summary>
/// Provides the current UTC time from the middle 3-tier server or, as a fail-closed test/fallback, the local clock.
/// </summary>
public interface IDateTimeProvider
{
    /// <summary>
    /// Callers should read time from here rather than from the local clock directly.
    /// </summary>
    DateTime UtcNow { get; }
}
