/*
 * Tracks the current schema version, the minimum client version, and one in-progress upgrade flag
 * for the database. StartUpgrade sets the flag and refuses while it is already set.
 * CompleteUpgrade records the new versions and clears both the in-progress and failure fields.
 * FailUpgrade releases the flag and records why. ClearFailure drops the failure record without
 * touching the versions or the flag. A run calls StartUpgrade, then CompleteUpgrade or
 * FailUpgrade.
 */
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Domain.Entities
{
    /// <summary>
    /// حالة ترقية قاعدة البيانات الحالية — singleton table
    /// </summary>
    public class DbUpgradeState : BaseEntity
    {
        public string CurrentSchemaVersion { get; private set; } = "1.0.0";
        public string MinSupportedClientVersion { get; private set; } = "1.0.0";
        public bool IsUpgradeInProgress { get; private set; }
        public string? UpgradingHost { get; private set; }
        public DateTime? UpgradeStartedAt { get; private set; }
        public DateTime? LastUpgradeAt { get; private set; }
        public bool IsUpgradeFailed { get; private set; }
        public string? UpgradeFailureReason { get; private set; }
        public DateTime? FailedAt { get; private set; }
        public string? FailedMigrationId { get; private set; }

        // For EF Core deserialization
        protected DbUpgradeState() { }

        public DbUpgradeState(string currentSchemaVersion, string minSupportedClientVersion)
        {
            CurrentSchemaVersion = currentSchemaVersion ?? throw new ArgumentNullException(nameof(currentSchemaVersion));
            MinSupportedClientVersion = minSupportedClientVersion ?? throw new ArgumentNullException(nameof(minSupportedClientVersion));
            IsUpgradeInProgress = false;
            IsUpgradeFailed = false;
            // A new state counts as freshly upgraded: no lock, no failure, and LastUpgradeAt set
            // to now.
            LastUpgradeAt = DateTime.UtcNow;
        }

        /// <summary>بدء عملية الترقية — يمنع بدء أي عملية أخرى حتى تكتمل</summary>
        public void StartUpgrade(string host)
        {
            // Only the in-progress flag is checked; a recorded failure does not block a new start.
            if (IsUpgradeInProgress)
                throw new InvalidOperationException($"هناك عملية ترقية قيد التنفيذ بالفعل بواسطة الجهاز: {UpgradingHost}");

            IsUpgradeInProgress = true;
            // A null host falls back to this machine's name, so the rejection message of a later
            // call can name who holds the upgrade.
            UpgradingHost = host ?? Environment.MachineName;
            UpgradeStartedAt = DateTime.UtcNow;
        }

        /// <summary>نجاح الترقية — تحديث الإصدار وإزالة إشارة قيد التنفيذ</summary>
        public void CompleteUpgrade(string newSchemaVersion, string minSupportedClientVersion)
        {
            CurrentSchemaVersion = newSchemaVersion ?? throw new ArgumentNullException(nameof(newSchemaVersion));
            MinSupportedClientVersion = minSupportedClientVersion ?? throw new ArgumentNullException(nameof(minSupportedClientVersion));
            IsUpgradeInProgress = false;
            IsUpgradeFailed = false;
            UpgradeFailureReason = null;
            FailedMigrationId = null;
            FailedAt = null;
            UpgradingHost = null;
            UpgradeStartedAt = null;
            // LastUpgradeAt moves only here and in the constructor, so FailUpgrade leaves it at
            // the last success.
            LastUpgradeAt = DateTime.UtcNow;
        }

        /// <summary>فشل الترقية — تسجيل الفشل مع السبب</summary>
        public void FailUpgrade(string? failureReason = null, string? failedMigrationId = null)
        {
            // Releasing the flag lets StartUpgrade run again; the versions stay at their
            // pre-upgrade values.
            IsUpgradeInProgress = false;
            IsUpgradeFailed = true;
            UpgradeFailureReason = failureReason;
            FailedMigrationId = failedMigrationId;
            FailedAt = DateTime.UtcNow;
            UpgradingHost = null;
            UpgradeStartedAt = null;
        }

        /// <summary>مسح حالة الفشل لتجربة الترقية مرة أخرى</summary>
        public void ClearFailure()
        {
            IsUpgradeFailed = false;
            UpgradeFailureReason = null;
            FailedMigrationId = null;
            FailedAt = null;
        }
    }
}
