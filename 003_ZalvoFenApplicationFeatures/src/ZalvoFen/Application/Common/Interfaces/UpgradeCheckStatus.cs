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
    DatabaseNotFound = 7
}
