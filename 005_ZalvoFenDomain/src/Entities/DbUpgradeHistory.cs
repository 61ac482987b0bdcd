/*
 * Logs one database migration run from start to outcome. The constructor opens the entry as
 * InProgress with a UTC start time. MarkSuccess, MarkFailed and MarkRolledBack close it by setting
 * Status and CompletedAt; none of them checks the current status, so a later call overwrites an
 * earlier outcome.
 */
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Domain.Entities
{
    /// <summary>
    /// سجل تاريخ عمليات ترقية قاعدة البيانات
    /// </summary>
    public class DbUpgradeHistory : BaseEntity
    {
        public string FromVersion { get; private set; } = string.Empty;
        public string ToVersion { get; private set; } = string.Empty;
        public string MigrationId { get; private set; } = string.Empty;
        public string ExecutedByHost { get; private set; } = string.Empty;
        public string ExecutedByAppVersion { get; private set; } = string.Empty;
        public DateTime StartedAt { get; private set; } = DateTime.UtcNow;
        public DateTime? CompletedAt { get; private set; }
        public string Status { get; private set; } = "InProgress";
        public string? ErrorMessage { get; private set; }
        public string? BackupFilePath { get; private set; }

        // For EF Core deserialization
        protected DbUpgradeHistory() { }

        public DbUpgradeHistory(
            string fromVersion,
            string toVersion,
            string migrationId,
            string executedByHost,
            string executedByAppVersion,
            string? backupFilePath = null)
        {
            FromVersion = fromVersion ?? string.Empty;
            ToVersion = toVersion ?? string.Empty;
            MigrationId = migrationId ?? string.Empty;
            // Null strings become empty, except a null host, which falls back to this machine's
            // name.
            ExecutedByHost = executedByHost ?? Environment.MachineName;
            ExecutedByAppVersion = executedByAppVersion ?? string.Empty;
            BackupFilePath = backupFilePath;
            StartedAt = DateTime.UtcNow;
            Status = "InProgress";
        }

        public void MarkSuccess()
        {
            Status = "Success";
            CompletedAt = DateTime.UtcNow;
            // Clears any message left by an earlier failure or rollback mark.
            ErrorMessage = null;
        }

        public void MarkFailed(string errorMessage)
        {
            Status = "Failed";
            CompletedAt = DateTime.UtcNow;
            ErrorMessage = errorMessage;
        }

        public void MarkRolledBack(string reason)
        {
            Status = "RolledBack";
            CompletedAt = DateTime.UtcNow;
            // The rollback reason shares ErrorMessage with failure text; Status tells the two
            // apart.
            ErrorMessage = reason;
        }
    }
}
