using System.Threading;

namespace ZalvoFen.Application.Common.Interfaces;

public interface ISafeDatabaseUpgradeRunner
{
    Task<UpgradeCheckResult> CheckStatusAsync(CancellationToken cancellationToken = default);
    Task<DatabaseUpgradePreflightResult> PreflightAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// A null backup directory leaves the backup location to the implementation.
    /// </summary>
    Task<UpgradeExecutionResult> PerformUpgradeAsync(string? backupDirectory = null, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Startup database creation — schema creation and baseline recording only.
    /// Does NOT include business data seeding. Business accounts are seeded via CreateAdminUserCommand.
    /// </summary>
    Task<UpgradeExecutionResult> PerformStartupDatabaseCreationAsync(CancellationToken cancellationToken = default);
}
