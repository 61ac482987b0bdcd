/*
 * Outcome states for an audit line; Pending is the default value.
 */
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Domain.Entities;

public enum AuditLineStatus
{
    Pending,
    Matched,
    Missing,
    Extra,
    Shortage,
    CountOnlyNeedsReview
}
