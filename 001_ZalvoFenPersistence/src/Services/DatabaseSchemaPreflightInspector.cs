using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Persistence.Data;
using ZalvoFen.Persistence.MigrationsManagement;

namespace ZalvoFen.Persistence.Services
{
    /// <summary>
    /// Read-only check of a SQL Server database against the last known migration applied to it.
    /// Differences block an administrative upgrade; repairable differences are protection objects
    /// that the upgrade installs again (DatabaseProtectionService).
    /// </summary>
    internal static class DatabaseSchemaPreflightInspector
    {
        internal sealed record Result(
            string? MigrationId,
            IReadOnlyList<string> Differences,
            IReadOnlyList<string> RepairableDifferences);

        /// <summary>
        /// Trigger of each protected table, as DatabaseProtectionService and GoldItemsWriteFenceSql
        /// install them. A trigger counts as missing only when its table exists.
        /// </summary>
        private static readonly (string Table, string Trigger)[] ProtectionTriggers =
        {
            ("Invoices", "TR_Invoices_VersionGuard"),
            ("JournalEntries", "TR_JournalEntries_VersionGuard"),
            ("CustomerLedgers", "TR_CustomerLedgers_VersionGuard"),
            ("GoldItems", "TR_GoldItems_VersionGuard"),
            ("InvoicePaymentAllocations", "TR_InvoicePaymentAllocations_VersionGuard"),
            ("Expenses", "TR_Expenses_VersionGuard"),
            ("PurchaseInvoices", "TR_PurchaseInvoices_VersionGuard"),
            ("ScrapGoldTransactions", "TR_ScrapGoldTransactions_VersionGuard"),
            ("DailyClosures", "TR_DailyClosures_VersionGuard"),
            ("GoldItems", "TR_GoldItems_Fence_Insert"),
            ("GoldItems", "TR_GoldItems_Fence_Update"),
            ("GoldItems", "TR_GoldItems_Fence_Delete"),
        };

        public static async Task<Result> InspectAsync(
            ZalvoFenDbContext context,
            DbConnection connection,
            CancellationToken cancellationToken)
        {
            var differences = new List<string>();
            var repairable = new List<string>();

            // An applied id is known when this build has the migration or the catalog approves it;
            // the missing historic migrations are only in the catalog.
            var knownMigrations = context.Database.GetMigrations().ToList();
            var appliedMigrations = await context.Database.GetAppliedMigrationsAsync(cancellationToken);
            foreach (var unknown in appliedMigrations.Where(id => !knownMigrations.Contains(id) && !MigrationCatalog.IsApproved(id)))
            {
                differences.Add($"الترحيل ({unknown}) مطبق على قاعدة البيانات لكنه غير معروف لهذا الإصدار من البرنامج.");
            }

            var migrationId = appliedMigrations.LastOrDefault(id => knownMigrations.Contains(id) || MigrationCatalog.IsApproved(id));

            // The model of this build is the model of its last migration, so the columns are
            // compared only when that migration is the last one applied. Older targets have no
            // stored model to compare with.
            if (migrationId != null && knownMigrations.Count > 0 && migrationId == knownMigrations[^1])
            {
                foreach (var name in await SafeDatabaseUpgradeRunner.ReadMissingSchemaObjectsAsync(context, connection, cancellationToken))
                {
                    differences.Add($"العمود ({name}) غير موجود في قاعدة البيانات.");
                }
            }

            foreach (var missing in await ReadMissingProtectionObjectsAsync(connection, cancellationToken))
            {
                repairable.Add($"عنصر الحماية ({missing}) غير موجود وسيُعاد تثبيته مع الترقية الإدارية.");
            }

            return new Result(migrationId, differences, repairable);
        }

        private static async Task<List<string>> ReadMissingProtectionObjectsAsync(
            DbConnection connection,
            CancellationToken cancellationToken)
        {
            var missing = new List<string>();
            await using var command = connection.CreateCommand();
            var triggerRows = string.Join(",", ProtectionTriggers.Select((x, i) => $"(@table{i},@trigger{i})"));
            command.CommandText = @"SELECT N'dbo.DbUpgradeStates' WHERE OBJECT_ID(N'dbo.DbUpgradeStates', N'U') IS NULL
UNION ALL SELECT N'dbo.DbUpgradeHistories' WHERE OBJECT_ID(N'dbo.DbUpgradeHistories', N'U') IS NULL
UNION ALL SELECT N'dbo.fn_CompareSemVer' WHERE OBJECT_ID(N'dbo.fn_CompareSemVer') IS NULL
UNION ALL SELECT N'dbo.' + p.TriggerName FROM (VALUES " + triggerRows + @") AS p(TableName,TriggerName)
    WHERE OBJECT_ID(N'dbo.' + p.TableName, N'U') IS NOT NULL AND OBJECT_ID(N'dbo.' + p.TriggerName, N'TR') IS NULL;";
            for (var i = 0; i < ProtectionTriggers.Length; i++)
            {
                AddParameter(command, $"@table{i}", ProtectionTriggers[i].Table);
                AddParameter(command, $"@trigger{i}", ProtectionTriggers[i].Trigger);
            }

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                missing.Add(reader.GetString(0));
            }

            return missing;
        }

        private static void AddParameter(DbCommand command, string name, string value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }
    }
}
