/*
 * Result records for database upgrades: the preflight record reports schema compatibility and
 * differences, admin rights and backup checks, and the execution record reports the outcome, the
 * version range, the number of migrations applied, the backup path and any exception.
 */
namespace ZalvoFen.Application.Common.Interfaces;

public record DatabaseUpgradePreflightResult(
    bool SchemaCompatible,
    string DatabaseName,
    string SqlServerVersion,
    string DetectedMigrationId,
    IReadOnlyList<string> SchemaDifferences,
    bool CurrentIdentityCanAdminister,
    bool BackupMustBeCreatedAndVerifiedBeforeChanges,
    bool BackupDestinationWriteabilityVerified = false,
    bool AvailableStorageVerified = false,
    string Message = "",
    IReadOnlyList<string>? RepairableDifferences = null
);

public record UpgradeExecutionResult(
    bool Success,
    string FromVersion,
    string ToVersion,
    int MigrationsAppliedCount,
    string BackupFilePath,
    string Message,
    Exception? Exception = null
);
