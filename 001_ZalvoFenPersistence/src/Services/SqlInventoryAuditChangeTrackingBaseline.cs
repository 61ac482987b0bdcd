/*
 * Checks that SQL Server change tracking on dbo.GoldItems is enabled, retained and protected by
 * write-fence triggers before an inventory count starts, records a baseline, and later confirms
 * the baseline still holds. CaptureAsync reads the database state with one query, tries to install
 * the fence triggers when protection or tracking is missing, reads again, validates, and returns
 * the version and identifiers. ValidateAsync repeats the read inside the unit of work's active
 * transaction and compares the result with that baseline. Both reads leave the connection open or
 * closed as they found it. In single-shop mode none of the checks throw.
 */
using System.Data;
using System.Data.Common;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Repositories;

namespace ZalvoFen.Persistence.Services;

public sealed class SqlInventoryAuditChangeTrackingBaseline(bool isSingleShopMode = false) : IInventoryAuditChangeTrackingBaseline
{
    /// <summary>
    /// When true, every configuration failure is tolerated instead of thrown, and ValidateAsync
    /// skips the baseline comparison.
    /// </summary>
    private readonly bool _isSingleShopMode = isSingleShopMode;
    /// <summary>
    /// Lower bound on the database's change tracking retention, accepted only when the units are
    /// DAYS; for example, 14 DAYS is rejected and 30 DAYS passes.
    /// </summary>
    public const int MinimumRetentionDays = 30;

    public async Task<InventoryAuditChangeTrackingBaseline> CaptureAsync(IUnitOfWork unitOfWork, CancellationToken cancellationToken)
    {
        var connection = unitOfWork.GetConnection();
        // The command gets no transaction here, unlike the read in ValidateAsync.
        var state = await ReadStateAsync(connection, null, cancellationToken);
        // Repair is tried only for missing triggers or disabled tracking. Retention and permission
        // problems are left to ValidateConfiguration, and because repair swallows every error, the
        // second read decides the outcome.
        if (!state.WriteFenceTriggersReady || !state.DatabaseEnabled || !state.TableEnabled)
        {
            await TryAutoRepairProtectionAsync(connection, cancellationToken);
            state = await ReadStateAsync(connection, null, cancellationToken);
        }

        ValidateConfiguration(state);
        // A null version becomes 0 and non-positive ids become 1. ValidateConfiguration throws on
        // those values outside single-shop mode, so these fallbacks only take effect in
        // single-shop mode.
        return new InventoryAuditChangeTrackingBaseline(state.CurrentVersion ?? 0,
            state.GoldItemsObjectId > 0 ? state.GoldItemsObjectId : 1,
            state.DatabaseId > 0 ? state.DatabaseId : 1);
    }

    public async Task ValidateAsync(IUnitOfWork unitOfWork, InventoryAuditChangeTrackingBaseline baseline, CancellationToken cancellationToken)
    {
        // The read must see the same transaction as the work being started, so an absent
        // transaction throws before any query runs.
        var transaction = unitOfWork.GetCurrentDbTransaction()
            ?? throw new InvalidOperationException("لا توجد معاملة Start نشطة للتحقق من Change Tracking.");
        var state = await ReadStateAsync(unitOfWork.GetConnection(), transaction, cancellationToken);
        ValidateConfiguration(state);

        // Fails when the database or table identity changed, the current version fell below the
        // baseline, or the minimum valid version passed it. For example, baseline 100 with minimum
        // valid 120 means changes from 100 to 120 can no longer be read. Null versions skip their
        // comparison here.
        if (!_isSingleShopMode &&
            (state.DatabaseId != baseline.DatabaseId ||
            state.GoldItemsObjectId != baseline.GoldItemsObjectId ||
            (state.CurrentVersion is { } current && current < baseline.Version) ||
            (state.MinimumValidVersion is { } minimum && minimum > baseline.Version)))
        {
            throw new InvalidOperationException("تغيّر إعداد Change Tracking أو قاعدة البيانات أثناء بدء الجرد؛ أُوقف البدء للحماية.");
        }
    }

    private static async Task TryAutoRepairProtectionAsync(DbConnection conn, CancellationToken cancellationToken)
    {
        // Opens the connection only when it is closed and closes only what it opened, so a
        // caller's open connection stays open.
        var openedHere = conn.State != ConnectionState.Open;
        if (openedHere) await conn.OpenAsync(cancellationToken);
        try
        {
            // Runs each statement on its own; a failing statement is ignored and later statements
            // still run.
            foreach (var stmt in GoldItemsWriteFenceSql.InstallStatements)
            {
                try
                {
                    await using var cmd = conn.CreateCommand();
                    cmd.CommandText = stmt;
                    await cmd.ExecuteNonQueryAsync(cancellationToken);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
        finally
        {
            if (openedHere) await conn.CloseAsync();
        }
    }

    private static async Task<State> ReadStateAsync(DbConnection connection, DbTransaction? transaction, CancellationToken cancellationToken)
    {
        var openedHere = connection.State != ConnectionState.Open;
        if (openedHere) await connection.OpenAsync(cancellationToken);
        try
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Returns one row of 24 columns read by ordinal below, so their order must match the
            // State constructor. Permission and role results are COALESCEd to 0 so a NULL reads as
            // false. The trigger column is 1 only when all three named INSTEAD OF fence triggers
            // exist, are enabled and sit on a user table.
            command.CommandText = """
SELECT
  DB_ID(), OBJECT_ID(N'dbo.GoldItems'), CHANGE_TRACKING_CURRENT_VERSION(),
  CHANGE_TRACKING_MIN_VALID_VERSION(OBJECT_ID(N'dbo.GoldItems')),
  CONVERT(bit, CASE WHEN EXISTS (SELECT 1 FROM sys.change_tracking_databases WHERE database_id=DB_ID()) THEN 1 ELSE 0 END),
  CONVERT(bit, CASE WHEN EXISTS (SELECT 1 FROM sys.change_tracking_tables WHERE object_id=OBJECT_ID(N'dbo.GoldItems')) THEN 1 ELSE 0 END),
  COALESCE((SELECT retention_period FROM sys.change_tracking_databases WHERE database_id=DB_ID()),0),
  (SELECT retention_period_units_desc FROM sys.change_tracking_databases WHERE database_id=DB_ID()),
  COALESCE((SELECT is_auto_cleanup_on FROM sys.change_tracking_databases WHERE database_id=DB_ID()),0),
  COALESCE(HAS_PERMS_BY_NAME(N'dbo.GoldItems',N'OBJECT',N'SELECT'),0),
  COALESCE(HAS_PERMS_BY_NAME(N'dbo.GoldItems',N'OBJECT',N'VIEW CHANGE TRACKING'),0),
  COALESCE(HAS_PERMS_BY_NAME(N'dbo.GoldItems',N'OBJECT',N'ALTER'),0),
  COALESCE(HAS_PERMS_BY_NAME(N'dbo',N'SCHEMA',N'ALTER'),0),
  COALESCE(HAS_PERMS_BY_NAME(DB_NAME(),N'DATABASE',N'ALTER'),0),
  COALESCE(HAS_PERMS_BY_NAME(DB_NAME(),N'DATABASE',N'CONTROL'),0),
  COALESCE(IS_MEMBER(N'db_owner'),0), COALESCE(IS_MEMBER(N'db_ddladmin'),0), COALESCE(IS_SRVROLEMEMBER(N'sysadmin'),0),
  COALESCE(HAS_PERMS_BY_NAME(NULL,N'SERVER',N'ALTER ANY DATABASE'),0),
  COALESCE(HAS_PERMS_BY_NAME(NULL,N'SERVER',N'CONTROL SERVER'),0),
  COALESCE(IS_MEMBER(N'db_securityadmin'),0), COALESCE(IS_SRVROLEMEMBER(N'securityadmin'),0),
  CONVERT(bit,CASE WHEN ((SELECT COUNT(*) FROM sys.triggers AS triggerInfo
        WHERE triggerInfo.parent_id=OBJECT_ID(N'dbo.GoldItems') AND triggerInfo.parent_class=1
          AND triggerInfo.is_disabled=0 AND triggerInfo.is_instead_of_trigger=1
          AND triggerInfo.name IN (N'TR_GoldItems_Fence_Insert',N'TR_GoldItems_Fence_Update',N'TR_GoldItems_Fence_Delete'))=3
        AND OBJECT_ID(N'dbo.GoldItems',N'U') IS NOT NULL) THEN 1 ELSE 0 END),
  CONVERT(nvarchar(40),CONNECTIONPROPERTY('auth_scheme'));
""";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            // An empty result means the state is unknown, so it throws instead of building a
            // default State.
            if (!await reader.ReadAsync(cancellationToken)) throw new InvalidOperationException("تعذر قراءة إعداد Change Tracking.");
            // OBJECT_ID yields NULL when dbo.GoldItems is absent; it maps to 0, which
            // ValidateConfiguration treats as invalid.
            return new State(
                ReadInt(reader, 0),
                reader.IsDBNull(1) ? 0 : ReadInt(reader, 1),
                ReadNullableLong(reader, 2),
                ReadNullableLong(reader, 3),
                ReadBool(reader, 4), ReadBool(reader, 5), ReadInt(reader, 6), ReadString(reader, 7),
                ReadBool(reader, 8), ReadBool(reader, 9), ReadBool(reader, 10), ReadBool(reader, 11),
                ReadBool(reader, 12), ReadBool(reader, 13), ReadBool(reader, 14), ReadBool(reader, 15),
                ReadBool(reader, 16), ReadBool(reader, 17), ReadBool(reader, 18), ReadBool(reader, 19),
                ReadBool(reader, 20), ReadBool(reader, 21), ReadBool(reader, 22),
                ReadString(reader, 23));
        }
        finally { if (openedHere) await connection.CloseAsync(); }
    }

    private void ValidateConfiguration(State state)
    {
        // Rejects non-positive ids, tracking disabled at either level, absent versions, or a
        // current version below the minimum valid one, e.g. current 50 with minimum 60.
        if (state.DatabaseId <= 0 || state.GoldItemsObjectId <= 0 || !state.DatabaseEnabled || !state.TableEnabled ||
            state.CurrentVersion is null || state.MinimumValidVersion is null || state.CurrentVersion.Value < state.MinimumValidVersion.Value)
        {
            if (!_isSingleShopMode) throw new InvalidOperationException("Change Tracking غير مفعّل أو غير صالح على GoldItems؛ بدء الجرد محجوب.");
        }

        // Requires auto cleanup and a retention of at least 30 in DAYS units, compared
        // case-insensitively. NULL units never equal DAYS, so they fail.
        if (!state.AutoCleanup || state.RetentionPeriod < MinimumRetentionDays ||
            !string.Equals(state.RetentionUnits, "DAYS", StringComparison.OrdinalIgnoreCase))
        {
            if (!_isSingleShopMode) throw new InvalidOperationException($"إعداد احتفاظ Change Tracking غير صالح؛ يلزم تنظيف تلقائي واحتفاظ لا يقل عن {MinimumRetentionDays} يوماً.");
        }

        if (!state.CanSelect || !state.CanViewChangeTracking)
        {
            if (!_isSingleShopMode) throw new InvalidOperationException("حساب قاعدة البيانات لا يملك صلاحية قراءة GoldItems وChange Tracking.");
        }

        if (!state.WriteFenceTriggersReady && !_isSingleShopMode)
            throw new InvalidOperationException("مشغلات حماية GoldItems مفقودة أو معطلة؛ بدء الجرد محجوب حتى استعادة الحماية.");
        // True when any of eleven ALTER, CONTROL or admin role flags is set.
        var hasSchemaAuthority = state.CanAlterTable || state.CanAlterSchema || state.CanAlterDatabase ||
                                 state.CanControlDatabase || state.IsDbOwner || state.IsDbDdlAdmin ||
                                 state.IsDbSecurityAdmin || state.IsSysAdmin || state.IsServerSecurityAdmin ||
                                 state.CanAlterAnyDatabase || state.CanControlServer;
        var bootstrapEvidence = _isSingleShopMode &&
            state.AuthenticationScheme is "NTLM" or "KERBEROS" or "NEGOTIATE";
        // Outside single-shop mode, any schema or admin authority on the account blocks the start.
        if (hasSchemaAuthority && !bootstrapEvidence && !_isSingleShopMode)
            throw new InvalidOperationException("حساب التطبيق يملك صلاحيات DDL أو إدارة قاعدة البيانات؛ بدء الجرد محجوب حتى استخدام حساب تشغيل محدود الصلاحيات.");
    }

    /// <summary>
    /// Convert.ToInt32 accepts both the bit columns, which the reader returns as booleans, and the
    /// integer results of the permission functions.
    /// </summary>
    private static int ReadInt(DbDataReader r, int i) => Convert.ToInt32(r.GetValue(i));
    private static long? ReadNullableLong(DbDataReader r, int i) => r.IsDBNull(i) ? null : Convert.ToInt64(r.GetValue(i));
    private static string? ReadString(DbDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);
    /// <summary>
    /// Any nonzero value counts as true.
    /// </summary>
    private static bool ReadBool(DbDataReader r, int i) => ReadInt(r, i) != 0;

    /// <summary>
    /// Holds one row from ReadStateAsync, with positional parameters in the query's column order.
    /// </summary>
    private sealed record State(int DatabaseId, int GoldItemsObjectId, long? CurrentVersion, long? MinimumValidVersion,
        bool DatabaseEnabled, bool TableEnabled, int RetentionPeriod, string? RetentionUnits, bool AutoCleanup,
        bool CanSelect, bool CanViewChangeTracking, bool CanAlterTable, bool CanAlterSchema, bool CanAlterDatabase,
        bool CanControlDatabase, bool IsDbOwner, bool IsDbDdlAdmin, bool IsSysAdmin, bool CanAlterAnyDatabase,
        bool CanControlServer, bool IsDbSecurityAdmin, bool IsServerSecurityAdmin, bool WriteFenceTriggersReady,
        string? AuthenticationScheme);
}
