/*
 * Holds a named date range that can be closed and reopened, and records the UTC close time while
 * it is closed.
 */
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Domain.Entities;

/// <summary>
/// Represents a fiscal year defined by the admin user.
/// </summary>
public class FiscalYear : BaseEntity
{
    public string Name { get; private set; } = string.Empty;
    public DateTime StartDate { get; private set; }
    public DateTime EndDate { get; private set; }
    public bool IsClosed { get; private set; }
    public DateTime? ClosedAt { get; private set; }

    private FiscalYear() { }

    public FiscalYear(string name, DateTime startDate, DateTime endDate)
    {
        Name = name;
        StartDate = startDate;
        EndDate = endDate;
        IsClosed = false;
    }

    public void Close()
    {
        // Closing twice throws, so ClosedAt keeps the time of the first close.
        if (IsClosed) throw new InvalidOperationException("السنة المالية مغلقة بالفعل.");
        IsClosed = true;
        ClosedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Reopen()
    {
        // Succeeds whether or not the year is closed, and clears ClosedAt.
        IsClosed = false;
        ClosedAt = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Both ends are inclusive and the full DateTime is compared, so if EndDate is midnight, a
    /// later time on that same day falls outside.
    /// </summary>
    public bool ContainsDate(DateTime date) => date >= StartDate && date <= EndDate;
}
