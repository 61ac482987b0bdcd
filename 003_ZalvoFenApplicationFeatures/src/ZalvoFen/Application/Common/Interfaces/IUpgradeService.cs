namespace ZalvoFen.Application.Common.Interfaces;

/// <summary>
/// Only RestoreRequired is documented as recoverable solely from a fresh backup.
/// </summary>
public enum UpgradeCheckStatus
{
    UpToDate,
    Pending,
    Blocked,
    /// <summary>Database state cannot prove post-upgrade integrity; only a fresh backup can recover safely.</summary>
    RestoreRequired,
    Error
}
