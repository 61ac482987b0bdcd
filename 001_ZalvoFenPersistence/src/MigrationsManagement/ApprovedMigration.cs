/*
 * An immutable record for one approved migration and the app and minimum client versions it
 * targets.
 */
namespace ZalvoFen.Persistence.MigrationsManagement
{
    public record ApprovedMigration(
        string MigrationId,
        string TargetAppVersion,
        string MinSupportedClientVersion,
        string Description,
        bool IsDestructive = false);
}
