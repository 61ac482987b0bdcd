namespace ZalvoFen.Application.Common.Interfaces;

/// <summary>
/// Values are explicit integers, so renumbering would change any stored or transmitted status.
/// </summary>
public enum UpgradeCheckStatus
{
    UpToDate = 0,
    UpgradeRequired = 1,
    UpgradeInProgressByOtherHost = 2,
    IncompatibleOlderClient = 3,
    CannotConnect = 4,
    PreviousUpgradeFailed = 5,
    SchemaIncomplete = 6,
    DatabaseNotFound = 7,
    /// <summary>An upgrade flag is set that may belong to a live runner or to one that crashed.</summary>
    Unknown = 8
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
