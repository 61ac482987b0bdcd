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

/// <summary>
/// CanPerformAdministrativeUpgrade defaults to false, so a result must opt in to allow the upgrade.
/// </summary>
public record UpgradeCheckResult(
    UpgradeCheckStatus Status,
    string? DatabaseName,
    string? CurrentSchemaVersion,
    string? AppVersion,
    string? UpgradingHost,
    IReadOnlyList<string> PendingMigrations,
    string? Message,
    bool CanPerformAdministrativeUpgrade = false);
