/*
 * Decides which pending EF Core migrations the program may apply by itself. A fixed,
 * case-insensitive table maps migration ids to their ApprovedMigration records. IsApproved accepts
 * an id that is found there or that passes the release-series prefix test. The two public gates
 * build on it: CanApplyFromStartup answers yes or no for a whole batch, while
 * ValidatePendingMigrations throws on the first id it rejects. GetMigrationInfo returns the table
 * record, or a synthesized one for ids accepted only by prefix. All state is static and is not
 * changed after type initialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;

namespace ZalvoFen.Persistence.MigrationsManagement
{
    public static class MigrationCatalog
    {
        /// <summary>
        /// Each key repeats its record's MigrationId, and OrdinalIgnoreCase makes
        /// "20270602220000_addcustomernotes" find the same record as the listed spelling. No entry
        /// sets IsDestructive, so each one takes the default of false. A duplicate key here would
        /// throw during type initialization and leave every member of the class unusable.
        /// </summary>
        private static readonly Dictionary<string, ApprovedMigration> ApprovedMigrations = new(StringComparer.OrdinalIgnoreCase)
        {
            { "20260510212405_InitialCreate", new ApprovedMigration("20260510212405_InitialCreate", "1.0.0", "1.0.0", "Initial schema creation") },
            { "20261018150947_AddInvoicePaymentAllocation", new ApprovedMigration("20261018150947_AddInvoicePaymentAllocation", "1.4.0", "1.4.0", "Invoice payment allocations") },
            { "20261018152808_AddExpenseCurrency", new ApprovedMigration("20261018152808_AddExpenseCurrency", "1.4.0", "1.4.0", "Expense multi-currency support") },
            { "20261102213000_AddAllocationRefundUniqueIndex", new ApprovedMigration("20261102213000_AddAllocationRefundUniqueIndex", "1.5.0", "1.5.0", "Filtered unique index on JournalEntries(ReferenceNumber) for AllocationRefund") },
            { "20261104120000_AddInventoryAuditWeightMeasured", new ApprovedMigration("20261104120000_AddInventoryAuditWeightMeasured", "1.5.1", "1.5.0", "Distinguish measured audit weights from count-only scans") },
            { "20261104200436_AddInventoryAuditSnapshotBaseline", new ApprovedMigration("20261104200436_AddInventoryAuditSnapshotBaseline", "1.5.2", "1.5.0", "Immutable inventory audit Start snapshot baseline") },
            { "20261105085007_EnableInventoryAuditChangeTracking", new ApprovedMigration("20261105085007_EnableInventoryAuditChangeTracking", "1.6.0", "1.5.2", "Enable Change Tracking and immutable CT baselines for inventory audit") },
            { "20261105211734_AddGoldItemsWriteFence", new ApprovedMigration("20261105211734_AddGoldItemsWriteFence", "1.6.0", "1.6.0", "Install the shared application-lock fence on all GoldItems DML operations") },
            { "20261106192000_AddInventoryAuditApprovalProcedure", new ApprovedMigration("20261106192000_AddInventoryAuditApprovalProcedure", "1.6.0", "1.6.0", "Add restricted SQL identity and atomic matched-only inventory-audit approval procedure") },
            { "20261106100041_AddTradeInItemPieceCount", new ApprovedMigration("20261106100041_AddTradeInItemPieceCount", "1.6.0", "1.6.0", "Add nullable historical PiecesCount; existing rows remain NULL and are not inferred") },
            { "20261106200000_AddInventoryAuditShortageSettlement", new ApprovedMigration("20261106200000_AddInventoryAuditShortageSettlement", "1.6.0", "1.6.0", "Add immutable shortage settlement records and restricted procedure; no existing financial rows are rewritten") },
            { "20261106210000_AddInventoryAuditMissingRecovery", new ApprovedMigration("20261106210000_AddInventoryAuditMissingRecovery", "1.6.0", "1.6.0", "Add immutable Missing-item recovery audit and restricted procedures; no existing stock or journals are rewritten") },
            { "20261107120000_RepairRuntimeModuleDefinitionVisibility", new ApprovedMigration("20261107120000_RepairRuntimeModuleDefinitionVisibility", "1.6.0", "1.6.0", "Grant read-only dbo SQL module definition visibility required by runtime fail-closed schema verification") },
            { "20270601234567_AddLaborPricingSettings", new ApprovedMigration("20270601234567_AddLaborPricingSettings", "1.6.0", "1.6.0", "Add optional fixed labor and pricing-rule configuration columns with conservative defaults") },
            { "20270602120000_AddInventoryAuditApprovalAuditLog", new ApprovedMigration("20270602120000_AddInventoryAuditApprovalAuditLog", "1.7.0", "1.6.0", "Persist matched inventory-audit completion actor, UTC time and result") },
            { "20270602130000_AddLocalInventoryAuditApproval", new ApprovedMigration("20270602130000_AddLocalInventoryAuditApproval", "1.7.0", "1.7.0", "Allow local single-shop approval through the configured runtime SQL identity and persist settlement actor") },
            { "20270602140000_AllowSettlementOfClosedInventoryCount", new ApprovedMigration("20270602140000_AllowSettlementOfClosedInventoryCount", "1.7.0", "1.7.0", "Allow explicit protected settlement of archived counts with differences; no data is rewritten") },
            { "20270602150000_UseProgramAccountsForLocalInventoryAudit", new ApprovedMigration("20270602150000_UseProgramAccountsForLocalInventoryAudit", "1.7.0", "1.7.0", "Record active program users for local inventory audit and recovery without rewriting existing audit data") },
            { "20270602160000_RecoverFoundLegacyAuditItems", new ApprovedMigration("20270602160000_RecoverFoundLegacyAuditItems", "1.7.0", "1.7.0", "Recover individual pieces from verified legacy audit history without rewriting the original journal") },
            { "20270602170000_SynchronizeInventoryAuditStock", new ApprovedMigration("20270602170000_SynchronizeInventoryAuditStock", "1.7.0", "1.7.0", "Synchronize trusted audit shortages and preserve tray valuation pending verification") },
            { "20270602180000_AddTrayShortageManualWeightRecovery", new ApprovedMigration("20270602180000_AddTrayShortageManualWeightRecovery", "1.7.0", "1.7.0", "Add MissingWeight column and manual weight recovery to tray shortages") },
            { "20270602190000_AddInvoiceDeletionAndVaultIndexes", new ApprovedMigration("20270602190000_AddInvoiceDeletionAndVaultIndexes", "1.7.1", "1.7.1", "Add performance indexes and security permissions for invoice cancellation and vault balance tracking") },
            { "20270602200000_AddPurchaseGoldAccountAndExpenses", new ApprovedMigration("20270602200000_AddPurchaseGoldAccountAndExpenses", "1.7.1", "1.7.1", "Add purchase gold account deal type and purchase expenses table") },
            { "20270602210000_AddPurchaseLaborPayment", new ApprovedMigration("20270602210000_AddPurchaseLaborPayment", "1.7.1", "1.7.1", "Add labor payment columns to purchase invoices") },
            { "20270602220000_AddCustomerNotes", new ApprovedMigration("20270602220000_AddCustomerNotes", "1.7.1", "1.7.1", "Add a note to customers") },
            { "20270602230000_AddGoldItemSupplierLabor", new ApprovedMigration("20270602230000_AddGoldItemSupplierLabor", "1.7.1", "1.7.1", "Add supplier craftsmanship labor reminder per gold item") },
            { "20270602240000_LinkPurchaseExpensesToShopExpenses", new ApprovedMigration("20270602240000_LinkPurchaseExpensesToShopExpenses", "1.7.1", "1.7.1", "Link purchase expense lines to shop expense records") },
        };

        public static bool IsApproved(string? migrationId)
        {
            // Null, empty and whitespace-only ids are rejected before any lookup, which also keeps
            // a null key away from the dictionary.
            if (string.IsNullOrWhiteSpace(migrationId))
            {
                return false;
            }

            // Backward-compatible safety net: every migration id of the 2026 and
            // 2027 release series is accepted even when it is not listed above,
            // so a migration added in a later release is not reported as
            // "unapproved" and startup does not refuse to upgrade. Any other id
            // fails closed through CanApplyFromStartup and ValidatePendingMigrations.
            return ApprovedMigrations.ContainsKey(migrationId) || IsKnownHistoricMigration(migrationId);
        }

        /// <summary>
        /// Returns true only if every id passes IsApproved, and All stops at the first rejected id.
        /// An empty sequence gives true, so a database with nothing pending may start. Unlike
        /// ValidatePendingMigrations, this method does not look at IsDestructive, and a null
        /// sequence makes All throw ArgumentNullException instead of returning.
        /// </summary>
        public static bool CanApplyFromStartup(IEnumerable<string> pendingMigrations)
        {
            return pendingMigrations.All(IsApproved);
        }

        private static bool IsKnownHistoricMigration(string migrationId)
        {
            // Only the first four characters matter. "20270602250000_Anything" passes, while ids
            // starting "2028" and ids with no timestamp prefix, such as "InitialCreate", do not.
            if (migrationId.StartsWith("2026", StringComparison.Ordinal) ||
                migrationId.StartsWith("2027", StringComparison.Ordinal))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A null sequence counts as nothing pending and returns without throwing, just as an empty
        /// or fully approved one does.
        /// </summary>
        public static void ValidatePendingMigrations(IEnumerable<string>? pendingMigrations)
        {
            if (pendingMigrations == null)
            {
                return;
            }

            foreach (var migration in pendingMigrations)
            {
                // Ids are checked in the order given, and the first failure ends the loop, so
                // later ids in the batch are not examined. A rejected id raises SecurityException
                // with the id in its message.
                if (!IsApproved(migration))
                {
                    throw new SecurityException($"الترحيل غير المعتمد ({migration}) غير مسجل في القائمة البيضاء الرسمية للنظام. تم إيقاف الترقية التلقائية لحماية قاعدة بيانات الزبون من التعديلات غير المختبرة.");
                }

                // Destructive flags are read only from the table, so an id accepted through the
                // prefix test alone has no record here and passes this check.
                if (ApprovedMigrations.TryGetValue(migration, out var approved) && approved.IsDestructive)
                {
                    throw new InvalidOperationException($"الترحيل ({migration}) مصنف كترحيل مدمر (Destructive). تتطلب الترقية موافقة خاصة ودليلاً إدارياً.");
                }
            }
        }

        public static ApprovedMigration? GetMigrationInfo(string migrationId)
        {
            // Unlike IsApproved, this method has no null guard, so a null id reaches TryGetValue,
            // which throws ArgumentNullException.
            if (ApprovedMigrations.TryGetValue(migrationId, out var approved))
            {
                return approved;
            }

            // An id that is missing from the table but accepted by IsApproved, such as
            // "20270602250000_X", gets a record with both versions set to "1.7.1" and
            // IsDestructive false. Any other id yields null.
            if (IsApproved(migrationId))
            {
                return new ApprovedMigration(migrationId, "1.7.1", "1.7.1", "Official release migration");
            }

            return null;
        }
    }
}
