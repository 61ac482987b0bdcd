/*
 * Checks whether a SQL Server database is ready for the running app version and, when it is not,
 * creates or upgrades it. CheckStatusAsync opens a connection, and CheckOpenedDatabaseAsync turns
 * EF migration history, a schema inspection, the stored upgrade-state row and the minimum client
 * version into one UpgradeCheckResult. PerformUpgradeAsync and PerformStartupUpgradeAsync share
 * PerformUpgradeCoreAsync, which checks again under a lock, takes a verified backup, applies each
 * pending migration with its own history row, deploys protection triggers and writes the new
 * version. State writes need the session context set and the upgrade tables present, and any
 * failure after that marks the state row as failed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Persistence.Data;
using ZalvoFen.Persistence.MigrationsManagement;

namespace ZalvoFen.Persistence.Services
{
    /// <summary>
    /// Safe runner for database migrations against SQL Server.
    /// </summary>
    public class SafeDatabaseUpgradeRunner : ISafeDatabaseUpgradeRunner
    {
        /// <summary>
        /// Each public operation builds its own context from this factory and runs its raw SQL on
        /// that context's connection, so no connection or session is shared between calls.
        /// </summary>
        private readonly IDbContextFactory<ZalvoFenDbContext> _dbContextFactory;
        /// <summary>
        /// Only the upgrade path uses this service; it must return a backup path before the upgrade
        /// tables or schema are touched.
        /// </summary>
        private readonly IDatabaseBackupService _backupService;
        /// <summary>
        /// Read only for the DatabaseSettings:UpgradeBackupDirectory key in the startup upgrade
        /// path.
        /// </summary>
        private readonly IConfiguration _configuration;
        private readonly ILogger<SafeDatabaseUpgradeRunner> _logger;
        /// <summary>
        /// Version of the running program. It is checked against the stored minimum client version,
        /// reported in every check result and written as ToVersion and ExecutedByAppVersion in
        /// history rows.
        /// </summary>
        private readonly string _appVersion;

        /// <summary>
        /// Every dependency is null-checked and throws ArgumentNullException. appVersion is not
        /// checked; when the caller omits it, it defaults to 1.6.0.
        /// </summary>
        public SafeDatabaseUpgradeRunner(
            IDbContextFactory<ZalvoFenDbContext> dbContextFactory,
            IDatabaseBackupService backupService,
            IConfiguration configuration,
            ILogger<SafeDatabaseUpgradeRunner> logger,
            string appVersion = "1.6.0")
        {
            _dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
            _backupService = backupService ?? throw new ArgumentNullException(nameof(backupService));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _appVersion = appVersion;
        }

        /// <summary>
        /// Opens a connection only far enough to tell a missing database and an unreachable server
        /// apart, then passes the open connection to CheckOpenedDatabaseAsync. The context, and
        /// with it the connection, is disposed when this method returns.
        /// </summary>
        public async Task<UpgradeCheckResult> CheckStatusAsync(CancellationToken cancellationToken = default)
        {
            using var ctx = _dbContextFactory.CreateDbContext();
            var conn = ctx.Database.GetDbConnection();
            var dbName = conn.Database;

            try
            {
                // The connection is opened only when it is not already open, so a connection the
                // context has already opened is reused as it is.
                if (conn.State != ConnectionState.Open)
                {
                    await conn.OpenAsync(cancellationToken);
                }
            }
            catch (SqlException ex) when (ex.Number == 4060 || ex.Message.Contains("Cannot open database", StringComparison.OrdinalIgnoreCase))
            {
                // Error 4060 is SQL Server's "cannot open database" error, and the message test
                // catches the same case worded differently. The server answered, so master is
                // probed to see whether this login may create databases. The result reports schema
                // version 0.0.0, and its administrative flag is set to the create permission,
                // which PerformStartupDatabaseCreationAsync requires.
                var canCreate = await CanCreateDatabaseOnServerAsync(conn.ConnectionString, cancellationToken);
                return new UpgradeCheckResult(
                    UpgradeCheckStatus.DatabaseNotFound,
                    dbName,
                    "0.0.0",
                    _appVersion,
                    null,
                    Array.Empty<string>(),
                    canCreate
                        ? $"قاعدة البيانات «{dbName}» غير موجودة على الخادم ويمكن إنشاؤها."
                        : $"قاعدة البيانات «{dbName}» غير موجودة على الخادم، وحساب SQL الحالي لا يملك صلاحية إنشاء قاعدة بيانات جديدة. راجع مسؤول النظام لإنشاء القاعدة أو منح الصلاحيات.",
                    canCreate);
            }
            catch (SqlException ex)
            {
                // A cancelled token is rethrown here and is not turned into a CannotConnect
                // result. The 4060 case above is handled before this point and has no such check.
                cancellationToken.ThrowIfCancellationRequested();
                _logger.LogWarning(ex, "Runtime database readiness connection failed.");
                // Error 18456 is SQL Server's login failure and gets a message about credentials.
                // Every other SQL error gets a message about the server being unreachable or the
                // connection settings being wrong.
                var message = ex.Number == 18456
                    ? "فشل تسجيل الدخول إلى خادم SQL Server؛ تحقق من اسم المستخدم أو كلمة المرور أو صلاحيات حساب Windows."
                    : "تعذر الاتصال بخادم SQL Server؛ تأكد من تشغيل خادم SQL وصحة إعدادات الاتصال في appsettings.json.";
                return CannotConnect(dbName, message);
            }
            catch (Exception ex)
            {
                // Non-SQL failures, such as a malformed connection string, also become
                // CannotConnect with a generic message. They are logged with the same warning text
                // as the SQL case.
                cancellationToken.ThrowIfCancellationRequested();
                _logger.LogWarning(ex, "Runtime database readiness connection failed.");
                return CannotConnect(dbName, "تعذر التحقق من جاهزية قاعدة البيانات. تحقق من اتصال SQL ثم أعد المحاولة.");
            }

            // Reached only after the connection is open; all later readiness checks run on this
            // one session.
            return await CheckOpenedDatabaseAsync(ctx, conn, cancellationToken);
        }

        /// <summary>
        /// Checks in a fixed order, and the first one that matches decides the result: migration
        /// validation, pending migrations with no upgrade flagged, an upgrade in progress, a
        /// recorded failure, an incompatible client version, bootstrap tables missing, and finally
        /// UpToDate. Any exception inside becomes CannotConnect unless the token was cancelled.
        /// PerformUpgradeCoreAsync also calls this method under its lock and again after migrating,
        /// so its result has to stay consistent with those callers.
        /// </summary>
        private async Task<UpgradeCheckResult> CheckOpenedDatabaseAsync(
            ZalvoFenDbContext ctx,
            DbConnection conn,
            CancellationToken cancellationToken)
        {
            var dbName = conn.Database;

            try
            {
                // Computed first because every result below carries this flag, and the upgrade
                // paths refuse to run when it is false.
                var canAdminister = await CanPerformAdministrativeUpgradeAsync(conn, cancellationToken);
                var hasHistory = await HasMigrationHistoryTableAsync(conn, cancellationToken);
                // Without dbo.__EFMigrationsHistory, every migration in the assembly counts as
                // pending. For example, a database with only hand-made tables gets the full
                // migration list, which MigrationCatalog then has to accept.
                var pendingMigrations = hasHistory
                    ? (await ctx.Database.GetPendingMigrationsAsync(cancellationToken)).ToList()
                    : ctx.Database.GetMigrations().ToList();

                try
                {
                    // A list that fails catalog validation gives CannotConnect, not
                    // UpgradeRequired. PerformUpgradeCoreAsync only proceeds on UpgradeRequired or
                    // PreviousUpgradeFailed, so nothing is migrated in that case.
                    MigrationCatalog.ValidatePendingMigrations(pendingMigrations);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Pending migration validation failed during readiness check.");
                    return CannotConnect(dbName, "تعذر التحقق من تحديثات قاعدة البيانات. أوقف التشغيل واطلب فحصاً إدارياً.");
                }

                // The inspection supplies the migration id that the live schema matches, plus
                // lists of blocking and repairable differences used later in this method.
                var schemaInspection = await DatabaseSchemaPreflightInspector.InspectAsync(ctx, conn, cancellationToken);
                // Pending migrations decide the result here unless a previous upgrade is flagged
                // in progress or failed; those cases fall through to the upgrade-state checks
                // below.
                var priorUpgradeState = await IsUpgradeBootstrapSchemaReadyAsync(conn, cancellationToken)
                    ? await ReadUpgradeStateAsync(conn, cancellationToken)
                    : default;
                if (pendingMigrations.Count > 0 && !priorUpgradeState.InProgress && !priorUpgradeState.IsFailed)
                {
                    // The reported current version is the TargetAppVersion of the migration the
                    // inspector matched. It becomes Unknown when no migration id was matched or
                    // the catalog does not know the id.
                    return new UpgradeCheckResult(
                        UpgradeCheckStatus.UpgradeRequired,
                        dbName,
                        schemaInspection.MigrationId == null
                            ? "Unknown"
                            : MigrationCatalog.GetMigrationInfo(schemaInspection.MigrationId)?.TargetAppVersion ?? "Unknown",
                        _appVersion,
                        null,
                        pendingMigrations,
                        "قاعدة البيانات تحتاج إلى تحديث المخطط قبل التشغيل.",
                        canAdminister);
                }
                // Differences are only logged here and do not change this result. PreflightAsync
                // counts the same list as blocking.
                if (schemaInspection.Differences.Count > 0)
                {
                    _logger.LogWarning("Database schema preflight reported non-blocking differences for {DatabaseName}: {Differences}", dbName, string.Join("; ", schemaInspection.Differences));
                }

                bool bootstrapReady = await IsUpgradeBootstrapSchemaReadyAsync(conn, cancellationToken);
                string currentSchemaVer;
                string minClientVer;
                bool isUpgradingInProgress;
                string? upgradingHost;
                bool isUpgradeFailed;
                // Without the bootstrap tables, the minimum client version defaults to 0.0.0.
                // Every app version normalizes to at least 0.0.0, so the client-version test below
                // cannot fail in that case.
                if (bootstrapReady)
                {
                    (currentSchemaVer, minClientVer, isUpgradingInProgress, upgradingHost, isUpgradeFailed, var failureReason) =
                        await ReadUpgradeStateAsync(conn, cancellationToken);
                }
                else
                {
                    currentSchemaVer = "Unknown";
                    minClientVer = "0.0.0";
                    isUpgradingInProgress = false;
                    upgradingHost = null;
                    isUpgradeFailed = false;
                }

                // The in-progress flag is tested before the failure flag, so a row with both set
                // reports Unknown along with the host that set it. A stale flag from a crashed run
                // looks the same as a live upgrade.
                if (isUpgradingInProgress)
                {
                    return new UpgradeCheckResult(
                        UpgradeCheckStatus.Unknown,
                        dbName,
                        currentSchemaVer,
                        _appVersion,
                        upgradingHost,
                        pendingMigrations,
                        "قاعدة البيانات قيد الترقية أو توقفت ترقية سابقة؛ تحقق من حالتها قبل المتابعة.",
                        canAdminister);
                }
                // PreviousUpgradeFailed is returned whenever the failure flag is set, including
                // with no pending migrations. The manual upgrade path may re-run from this state;
                // the startup path refuses it.
                if (isUpgradeFailed)
                {
                    return new UpgradeCheckResult(
                        UpgradeCheckStatus.PreviousUpgradeFailed,
                        dbName,
                        currentSchemaVer,
                        _appVersion,
                        upgradingHost,
                        pendingMigrations,
                        "قاعدة البيانات لديها ترقية سابقة غير مكتملة. يلزم التحقق الإداري قبل التشغيل.",
                        canAdminister);
                }
                // The comparison is numeric per component. For example, app 1.6.0 against a
                // minimum of 1.10 gives 1.6.0 < 1.10.0, so IncompatibleOlderClient, where a string comparison
                // would have passed it.
                if (IsOlderThan(NormalizeVersion(_appVersion), NormalizeVersion(minClientVer)))
                {
                    // An older client is shown no pending migrations and may not migrate. This
                    // blocks an outdated program from running or upgrading a database that a newer
                    // version has already moved forward.
                    return new UpgradeCheckResult(
                        UpgradeCheckStatus.IncompatibleOlderClient,
                        dbName,
                        currentSchemaVer,
                        _appVersion,
                        null,
                        Array.Empty<string>(),
                        "إصدار البرنامج غير متوافق مع قاعدة البيانات.",
                        canAdminister);
                }

                if (pendingMigrations.Count > 0)
                {
                    return new UpgradeCheckResult(
                        UpgradeCheckStatus.UpgradeRequired,
                        dbName,
                        "Unknown",
                        _appVersion,
                        null,
                        pendingMigrations,
                        "قاعدة البيانات تحتاج إلى ترقية إدارية قبل تشغيل البرنامج.",
                        canAdminister);
                }

                // Repairable differences are written to the log with the database name, joined by
                // "; ".
                if (schemaInspection.RepairableDifferences.Count > 0)
                {
                    _logger.LogWarning("Database schema preflight reported repairable differences for {DatabaseName}: {Differences}", dbName, string.Join("; ", schemaInspection.RepairableDifferences));
                    if (pendingMigrations.Count > 0)
                    {
                        return new UpgradeCheckResult(
                            UpgradeCheckStatus.UpgradeRequired,
                            dbName,
                            schemaInspection.MigrationId == null
                                ? "Unknown"
                                : MigrationCatalog.GetMigrationInfo(schemaInspection.MigrationId)?.TargetAppVersion ?? "Unknown",
                            _appVersion,
                            null,
                            pendingMigrations,
                            "المخطط معروف، لكن توجد عناصر حماية تمهيدية قابلة للإصلاح إدارياً. " + string.Join(" | ", schemaInspection.RepairableDifferences),
                            canAdminister);
                    }

                }

                // Here the EF migrations are all applied but the bootstrap state tables are
                // missing, so the result is UpgradeRequired with an empty list.
                // PerformUpgradeCoreAsync then applies no migration, but it still creates the
                // tables, deploys the triggers and writes the version resolved from the last
                // applied migration.
                if (!bootstrapReady)
                {
                    return new UpgradeCheckResult(
                        UpgradeCheckStatus.UpgradeRequired,
                        dbName,
                        "Unknown",
                        _appVersion,
                        null,
                        Array.Empty<string>(),
                        "تحتاج قاعدة البيانات إلى تهيئة إدارية قبل تشغيل البرنامج.",
                        canAdminister);
                }

                // Compares every column of the EF relational model against the live catalog. Only
                // the count of missing columns is logged, not their names.
                var missingObjects = await ReadMissingSchemaObjectsAsync(ctx, conn, cancellationToken);
                if (missingObjects.Count > 0)
                {
                    _logger.LogWarning(
                        "Database schema readiness: {MissingCount} required objects are missing.",
                        missingObjects.Count);
                    if (pendingMigrations.Count > 0)
                    {
                        return new UpgradeCheckResult(
                            UpgradeCheckStatus.UpgradeRequired,
                            dbName,
                            currentSchemaVer,
                            _appVersion,
                            null,
                            pendingMigrations,
                            "توجد عناصر مخطط مفقودة في قاعدة البيانات تحتاج إلى تحديث إداري قبل التشغيل.",
                            canAdminister);
                    }

                }

                // Reached only when nothing above returned. The version shown is the one stored in
                // dbo.DbUpgradeStates, not the inspector's.
                return new UpgradeCheckResult(
                    UpgradeCheckStatus.UpToDate,
                    dbName,
                    currentSchemaVer,
                    _appVersion,
                    null,
                    Array.Empty<string>(),
                    "قاعدة البيانات جاهزة للتشغيل.",
                    canAdminister);
            }
            catch (Exception ex)
            {
                // A cancelled token is rethrown. Any other failure, including a validation or
                // inspection error that was not caught earlier, is reported as CannotConnect,
                // whose administrative flag is false.
                cancellationToken.ThrowIfCancellationRequested();
                _logger.LogWarning(
                    ex,
                    "Runtime database readiness check failed.");

                return CannotConnect(
                    dbName,
                    "تعذر التحقق من جاهزية قاعدة البيانات. أوقف التشغيل واطلب فحصاً إدارياً.");
            }
        }

        /// <summary>
        /// Read-only compatibility report for an administrator. It opens the database, reads the
        /// server version and permissions, runs the schema inspector and returns the differences.
        /// The schema is not migrated here.
        /// </summary>
        public async Task<DatabaseUpgradePreflightResult> PreflightAsync(CancellationToken cancellationToken = default)
        {
            using var context = _dbContextFactory.CreateDbContext();
            var connection = context.Database.GetDbConnection();
            var databaseName = connection.Database;

            try
            {
                // DatabaseAutoUpdater.EnsureDatabaseExistsAsync runs before the connection is
                // opened, in the same order used by PerformStartupDatabaseCreationAsync.
                await DatabaseAutoUpdater.EnsureDatabaseExistsAsync(context, cancellationToken);
                if (connection.State != ConnectionState.Open)
                {
                    await connection.OpenAsync(cancellationToken);
                }

                var serverVersion = connection.ServerVersion;
                var canAdminister = await CanPerformAdministrativeUpgradeAsync(connection, cancellationToken);
                var inspection = await DatabaseSchemaPreflightInspector.InspectAsync(context, connection, cancellationToken);
                // Only blocking differences make the result incompatible. Repairable differences
                // change the message text but leave the first flag true.
                var hasBlockingDifferences = inspection.Differences.Count > 0;
                var hasRepairableDifferences = inspection.RepairableDifferences.Count > 0;
                // The message choice goes blocking first, then repairable, then clean. Repairable
                // differences are added to the message joined by " | ", while the blocking list
                // goes into the result's differences field instead.
                var message = hasBlockingDifferences
                    ? "فشل توافق المخطط؛ لن تبدأ الترقية. راجع الفروقات المدرجة قبل أي إجراء."
                    : hasRepairableDifferences
                        ? "المخطط يطابق آخر ترحيل معروف، وتوجد إصلاحات حماية إدارية معروفة فقط. يلزم إنشاء نسخة احتياطية فعلية والتحقق منها قبل بدء الإصلاح الإداري. " + string.Join(" | ", inspection.RepairableDifferences)
                        : "مخطط قاعدة البيانات يطابق نموذج آخر ترحيل معروف ومطبق. يلزم إنشاء نسخة احتياطية فعلية والتحقق منها قبل أي تغيير.";

                return new DatabaseUpgradePreflightResult(
                    !hasBlockingDifferences, databaseName, serverVersion, inspection.MigrationId,
                    inspection.Differences, canAdminister, true, false, false, message, inspection.RepairableDifferences);
            }
            catch (Exception ex)
            {
                cancellationToken.ThrowIfCancellationRequested();
                _logger.LogWarning(
                    ex,
                    "Administrative database schema preflight failed for {DatabaseName}.",
                    databaseName);

                // For a SqlException, every server error is listed as "SQL <number>: <message>"
                // and joined by "; ". Any other exception is shown as its type name and message.
                var diagnostic = ex is SqlException sqlExceptionForDiagnostics
                    ? string.Join("; ", sqlExceptionForDiagnostics.Errors.Cast<SqlError>().Select(error => $"SQL {error.Number}: {error.Message}"))
                    : ex.GetType().Name + ": " + ex.Message;

                // The failed preflight reports the server version as Unknown, no migration id and
                // no administrative permission. The diagnostic goes both into the single
                // difference entry and into the message.
                return new DatabaseUpgradePreflightResult(
                    false,
                    databaseName,
                    "Unknown",
                    null,
                    new[] { "تعذر قراءة مخطط قاعدة البيانات؛ أُوقفت الترقية. " + diagnostic },
                    false,
                    true,
                    false,
                    false,
                    "تعذر إكمال فحص توافق قاعدة البيانات. لم تُجر أي تغييرات. " + diagnostic);
            }
        }

        /// <summary>
        /// A CannotConnect result always carries no pending migrations and a false administrative
        /// flag. Because of that flag, both upgrade paths return early on it.
        /// </summary>
        private UpgradeCheckResult CannotConnect(
            string databaseName,
            string message)
        {
            return new UpgradeCheckResult(
                UpgradeCheckStatus.CannotConnect,
                databaseName,
                "Unknown",
                _appVersion,
                null,
                Array.Empty<string>(),
                message,
                false);
        }

        /// <summary>
        /// Reports whether the current login may create a database, using a separate connection to
        /// master because the target database cannot be opened.
        /// </summary>
        private static async Task<bool> CanCreateDatabaseOnServerAsync(string connectionString, CancellationToken cancellationToken)
        {
            try
            {
                // Keeps the server and credentials from the original connection string and changes
                // only the catalog and the timeout. The 10-second connect timeout limits how long
                // a readiness check can wait on this probe.
                var builder = new SqlConnectionStringBuilder(connectionString)
                {
                    InitialCatalog = "master",
                    ConnectTimeout = 10,
                };
                var masterConn = new SqlConnection(builder.ConnectionString);
                try
                {
                    await masterConn.OpenAsync(cancellationToken);
                    await using var command = masterConn.CreateCommand();
                    // True for members of the sysadmin or dbcreator server roles, or for anyone
                    // holding CREATE ANY DATABASE. COALESCE turns a NULL from these functions into
                    // 0, so an unknown answer counts as no.
                    command.CommandText = @"
                SELECT CONVERT(bit, CASE WHEN 
                    COALESCE(IS_SRVROLEMEMBER(N'sysadmin'),0)=1 
                    OR COALESCE(IS_SRVROLEMEMBER(N'dbcreator'),0)=1 
                    OR COALESCE(HAS_PERMS_BY_NAME(null, null, N'CREATE ANY DATABASE'),0)=1 
                    THEN 1 ELSE 0 END);";
                    var scalar = await command.ExecuteScalarAsync(cancellationToken);
                    // A null scalar counts as false, so an empty result never grants creation.
                    return scalar != null && Convert.ToBoolean(scalar);
                }
                finally
                {
                    // The master connection is disposed in the finally block, so it is released
                    // even when the open or the query throws.
                    await masterConn.DisposeAsync();
                }
            }
            catch
            {
                // Any exception, including a timeout, a login failure on master or cancellation,
                // turns into false. The caller then reports that the database is missing and
                // cannot be created.
                return false;
            }
        }

        /// <summary>
        /// Reports whether the current login may change this database's schema. Holding any one of
        /// these is enough: db_owner, db_ddladmin, sysadmin, ALTER, CONTROL, CREATE TABLE or ALTER
        /// ANY SCHEMA on the database, ALTER or CONTROL on the dbo schema, or ALTER or CONTROL on
        /// any single user table. For example, a login with ALTER on only one table still gets
        /// true.
        /// </summary>
        private static async Task<bool> CanPerformAdministrativeUpgradeAsync(
            DbConnection connection,
            CancellationToken cancellationToken)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = @"SELECT CONVERT(bit, CASE WHEN
            COALESCE(IS_MEMBER(N'db_owner'),0)=1 OR COALESCE(IS_MEMBER(N'db_ddladmin'),0)=1
            OR COALESCE(IS_SRVROLEMEMBER(N'sysadmin'),0)=1
            OR COALESCE(HAS_PERMS_BY_NAME(DB_NAME(),N'DATABASE',N'ALTER'),0)=1
            OR COALESCE(HAS_PERMS_BY_NAME(DB_NAME(),N'DATABASE',N'CONTROL'),0)=1
            OR COALESCE(HAS_PERMS_BY_NAME(DB_NAME(),N'DATABASE',N'CREATE TABLE'),0)=1
            OR COALESCE(HAS_PERMS_BY_NAME(DB_NAME(),N'DATABASE',N'ALTER ANY SCHEMA'),0)=1
            OR COALESCE(HAS_PERMS_BY_NAME(N'dbo',N'SCHEMA',N'ALTER'),0)=1
            OR COALESCE(HAS_PERMS_BY_NAME(N'dbo',N'SCHEMA',N'CONTROL'),0)=1
            OR EXISTS
            (
                SELECT 1 FROM sys.tables AS t
                INNER JOIN sys.schemas AS s ON s.schema_id=t.schema_id
                WHERE COALESCE(HAS_PERMS_BY_NAME(QUOTENAME(s.name)+N'.'+QUOTENAME(t.name),N'OBJECT',N'ALTER'),0)=1
                   OR COALESCE(HAS_PERMS_BY_NAME(QUOTENAME(s.name)+N'.'+QUOTENAME(t.name),N'OBJECT',N'CONTROL'),0)=1
            )
            THEN 1 ELSE 0 END);";
            // Runs on the caller's already open connection, so the answer applies to that
            // session's login in the current database.
            return Convert.ToBoolean(await command.ExecuteScalarAsync(cancellationToken));
        }

        private static async Task<bool> HasMigrationHistoryTableAsync(
            DbConnection connection,
            CancellationToken cancellationToken)
        {
            await using var command = connection.CreateCommand();
            // Looks only for a user table named __EFMigrationsHistory in the dbo schema. A history
            // table under any other schema is not found.
            command.CommandText = "SELECT CONVERT(bit, CASE WHEN OBJECT_ID(N'dbo.__EFMigrationsHistory',N'U') IS NULL THEN 0 ELSE 1 END);";
            return Convert.ToBoolean(await command.ExecuteScalarAsync(cancellationToken));
        }

        private static async Task<bool> IsUpgradeBootstrapSchemaReadyAsync(
            DbConnection connection,
            CancellationToken cancellationToken)
        {
            await using var command = connection.CreateCommand();
            // Lists every column the state and history tables must have. Each row is left-joined
            // through schema, table and column, so a missing schema, table or column leaves
            // column_id NULL. The result is 1 only when no required row has a NULL. For example, a
            // DbUpgradeStates table without IsUpgradeFailed gives 0.
            command.CommandText = @"
WITH Required(SchemaName,TableName,ColumnName) AS
(
    SELECT * FROM (VALUES
        (N'dbo',N'DbUpgradeStates',N'Id'),
        (N'dbo',N'DbUpgradeStates',N'CurrentSchemaVersion'),
        (N'dbo',N'DbUpgradeStates',N'MinSupportedClientVersion'),
        (N'dbo',N'DbUpgradeStates',N'IsUpgradeInProgress'),
        (N'dbo',N'DbUpgradeStates',N'UpgradingHost'),
        (N'dbo',N'DbUpgradeStates',N'UpgradeStartedAt'),
        (N'dbo',N'DbUpgradeStates',N'LastUpgradeAt'),
        (N'dbo',N'DbUpgradeStates',N'IsUpgradeFailed'),
        (N'dbo',N'DbUpgradeStates',N'UpgradeFailureReason'),
        (N'dbo',N'DbUpgradeStates',N'FailedAt'),
        (N'dbo',N'DbUpgradeStates',N'FailedMigrationId'),
        (N'dbo',N'DbUpgradeStates',N'CreatedAt'),
        (N'dbo',N'DbUpgradeStates',N'UpdatedAt'),
        (N'dbo',N'DbUpgradeStates',N'IsDeleted'),
        (N'dbo',N'DbUpgradeStates',N'RowVersion'),
        (N'dbo',N'DbUpgradeHistories',N'Id'),
        (N'dbo',N'DbUpgradeHistories',N'FromVersion'),
        (N'dbo',N'DbUpgradeHistories',N'ToVersion'),
        (N'dbo',N'DbUpgradeHistories',N'MigrationId'),
        (N'dbo',N'DbUpgradeHistories',N'ExecutedByHost'),
        (N'dbo',N'DbUpgradeHistories',N'ExecutedByAppVersion'),
        (N'dbo',N'DbUpgradeHistories',N'StartedAt'),
        (N'dbo',N'DbUpgradeHistories',N'CompletedAt'),
        (N'dbo',N'DbUpgradeHistories',N'Status'),
        (N'dbo',N'DbUpgradeHistories',N'ErrorMessage'),
        (N'dbo',N'DbUpgradeHistories',N'BackupFilePath'),
        (N'dbo',N'DbUpgradeHistories',N'CreatedAt'),
        (N'dbo',N'DbUpgradeHistories',N'UpdatedAt'),
        (N'dbo',N'DbUpgradeHistories',N'IsDeleted'),
        (N'dbo',N'DbUpgradeHistories',N'RowVersion')
    ) AS V(SchemaName,TableName,ColumnName)
)
SELECT CONVERT(bit, CASE WHEN NOT EXISTS
(
    SELECT 1 FROM Required R
    LEFT JOIN sys.schemas S ON S.name=R.SchemaName
    LEFT JOIN sys.tables T ON T.schema_id=S.schema_id AND T.name=R.TableName
    LEFT JOIN sys.columns C ON C.object_id=T.object_id AND C.name=R.ColumnName
    WHERE C.column_id IS NULL
) THEN 1 ELSE 0 END);";
            return Convert.ToBoolean(await command.ExecuteScalarAsync(cancellationToken));
        }

        /// <summary>
        /// Returns the EF model columns that are missing from the live database, each as
        /// "schema.table.column". CheckOpenedDatabaseAsync uses it for its final readiness check.
        /// </summary>
        internal static async Task<List<string>> ReadMissingSchemaObjectsAsync(
            ZalvoFenDbContext context,
            DbConnection connection,
            CancellationToken cancellationToken)
        {
            // A table with no schema is expected under dbo. Distinct removes duplicate triples
            // through anonymous-type value equality, for example one table that appears twice in
            // the relational model.
            var required = context.Model.GetRelationalModel().Tables
                .SelectMany(table => table.Columns.Select(column => new
                {
                    Schema = table.Schema ?? "dbo",
                    Table = table.Name,
                    Column = column.Name,
                }))
                .Distinct()
                .ToList();
            // An empty model returns before any SQL is built, because a VALUES list with no rows
            // would not be valid T-SQL.
            if (required.Count == 0)
            {
                return new List<string>();
            }

            // Each name is written into the SQL as an N'' literal through SqlLiteral, one
            // parenthesised row per column, with rows joined by a comma and a newline.
            var values = string.Join(",\n", required.Select(x =>
                $"({SqlLiteral(x.Schema)},{SqlLiteral(x.Table)},{SqlLiteral(x.Column)})"));
            await using var command = connection.CreateCommand();
            command.CommandText = @"
WITH Expected(SchemaName,TableName,ColumnName) AS
(
    SELECT * FROM (VALUES " + values + @") AS V(SchemaName,TableName,ColumnName)
)
SELECT E.SchemaName + N'.' + E.TableName + N'.' + E.ColumnName
FROM Expected E
LEFT JOIN sys.schemas S ON S.name=E.SchemaName
LEFT JOIN sys.tables T ON T.schema_id=S.schema_id AND T.name=E.TableName
LEFT JOIN sys.columns C ON C.object_id=T.object_id AND C.name=E.ColumnName
WHERE C.column_id IS NULL;";

            // Rows come back in whatever order the server returns them. An empty list means every
            // expected column exists.
            var missing = new List<string>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                missing.Add(reader.GetString(0));
            }

            return missing;
        }

        /// <summary>
        /// The manual path: there is no exclusive-maintenance check and no business-total
        /// comparison, and a null backup directory is passed on to the backup service as it is.
        /// </summary>
        public Task<UpgradeExecutionResult> PerformUpgradeAsync(string? backupDirectory = null, CancellationToken cancellationToken = default)
        {
            return PerformUpgradeCoreAsync(backupDirectory, requireExclusiveMaintenance: false, cancellationToken);
        }

        /// <summary>
        /// The startup path takes its backup directory from configuration, which is null when the
        /// key is absent. It also requires no other active transactions and unchanged business
        /// totals.
        /// </summary>
        public Task<UpgradeExecutionResult> PerformStartupUpgradeAsync(CancellationToken cancellationToken = default)
        {
            var configuredBackupDirectory = _configuration["DatabaseSettings:UpgradeBackupDirectory"];
            return PerformUpgradeCoreAsync(
                configuredBackupDirectory,
                requireExclusiveMaintenance: true,
                cancellationToken);
        }

        /// <summary>
        /// Runs only when the readiness check found no database and the account may create one.
        /// It creates the database and its schema through DatabaseAutoUpdater, the same path an
        /// upgrade ends with, then records the schema version of the last applied migration and
        /// one history row. There is no data yet, so no backup is taken, and no user is created.
        /// </summary>
        public async Task<UpgradeExecutionResult> PerformStartupDatabaseCreationAsync(CancellationToken cancellationToken = default)
        {
            // Creation goes ahead only on DatabaseNotFound with the create permission, which that
            // result stores in its administrative flag. Any other status returns failure with the
            // check's own message, and nothing is changed.
            var checkResult = await CheckStatusAsync(cancellationToken);
            if (checkResult.Status != UpgradeCheckStatus.DatabaseNotFound ||
                !checkResult.CanPerformAdministrativeUpgrade)
            {
                return new UpgradeExecutionResult(
                    false,
                    checkResult.CurrentSchemaVersion,
                    checkResult.CurrentSchemaVersion,
                    0,
                    null,
                    checkResult.Message);
            }

            using var ctx = _dbContextFactory.CreateDbContext();
            var connection = ctx.Database.GetDbConnection();
            var dbName = connection.Database;
            var host = Environment.MachineName;
            var stateInitialized = false;
            // Last throws when the assembly has no migrations. This line is outside the try block,
            // so that exception reaches the caller instead of becoming a failed result.
            var targetMigration = ctx.Database.GetMigrations().Last();

            try
            {
                await DatabaseAutoUpdater.EnsureDatabaseExistsAsync(ctx, cancellationToken);
                if (connection.State != ConnectionState.Open)
                {
                    await connection.OpenAsync(cancellationToken);
                }

                // Same session settings as an upgrade, so the guard triggers let this session
                // write while the in-progress flag keeps other hosts out.
                await SetRunnerSessionContextAsync(connection, cancellationToken);
                // stateInitialized is set only after the tables exist, so a failure before this
                // point does not try to update a state table that may not exist.
                await EnsureUpgradeTablesCreatedAsync(connection, cancellationToken);
                stateInitialized = true;
                await SetUpgradeInProgressAsync(connection, true, host, cancellationToken);
                // Creation records a single history row for the whole step, from 0.0.0 to the app
                // version, under the last migration id and with no backup path.
                var historyId = await RecordHistoryStartAsync(
                    connection, "0.0.0", _appVersion, targetMigration, host, null, cancellationToken);

                // DatabaseAutoUpdater reports its own failures in the result rather than throwing.
                var created = await DatabaseAutoUpdater.EnsureDatabaseUpToDateAsync(ctx, cancellationToken);
                if (!created.Success)
                {
                    await RecordHistoryFailedAsync(connection, historyId, created.Message, cancellationToken);
                    throw new InvalidOperationException(created.Message);
                }

                var appliedMigrations = (await ctx.Database.GetAppliedMigrationsAsync(cancellationToken)).ToArray();
                // The schema version comes from the last applied migration's catalog entry. The
                // call throws when nothing was applied or the id is not in the catalog, and the
                // creation is then reported as failed.
                var resolvedMigrationId = ResolveAppliedSchemaVersion(
                    appliedMigrations,
                    "تعذر تحديد إصدار المخطط من آخر ترحيل معتمد بعد الإنشاء؛ لم يُعلن إنشاء قاعدة البيانات مكتملاً.");

                await RecordHistorySuccessAsync(connection, historyId, cancellationToken);
                var newVersion = resolvedMigrationId.TargetAppVersion;
                // Clears the in-progress flag set earlier and stores the catalog's target and
                // minimum client versions, so later checks read the new version.
                await CompleteUpgradeStateAsync(connection, newVersion, resolvedMigrationId.MinSupportedClientVersion, cancellationToken);
                _logger.LogInformation("Database {DbName} created at schema version {Version} ({Count} migrations).", dbName, newVersion, appliedMigrations.Length);

                return new UpgradeExecutionResult(
                    true,
                    "0.0.0",
                    newVersion,
                    appliedMigrations.Length,
                    null,
                    $"تم إنشاء قاعدة البيانات ({dbName}) وتهيئة مخططها بنجاح على الإصدار ({newVersion}) مع تفعيل حماية الجداول.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Database creation failed on database {DbName}", dbName);
                // The state row is flagged as failed only when the tables were created. The result
                // reports 0.0.0 for both versions and carries the exception.
                await TryMarkUpgradeFailedAsync(connection, stateInitialized, ex.Message, targetMigration, cancellationToken);

                return new UpgradeExecutionResult(
                    false,
                    "0.0.0",
                    "0.0.0",
                    0,
                    null,
                    "فشل إنشاء قاعدة البيانات: " + ex.Message,
                    ex);
            }
        }

        /// <summary>
        /// Checks status, takes an exclusive lock, checks again on the locked connection, backs up,
        /// then applies the pending migrations one at a time. After that it deploys the triggers,
        /// resolves the new version and writes it. In startup mode it also requires an idle
        /// database and matching business totals before and after. The lock is released on every
        /// exit from the try block, including early returns.
        /// </summary>
        private async Task<UpgradeExecutionResult> PerformUpgradeCoreAsync(
            string? backupDirectory,
            bool requireExclusiveMaintenance,
            CancellationToken cancellationToken)
        {
            // This first check runs on its own context before any lock is taken, so an up-to-date
            // or blocked database returns without opening the upgrade connection.
            var checkResult = await CheckStatusAsync(cancellationToken);
            if (checkResult.Status == UpgradeCheckStatus.UpToDate)
            {
                return new UpgradeExecutionResult(
                    true,
                    checkResult.CurrentSchemaVersion,
                    checkResult.CurrentSchemaVersion,
                    0,
                    null,
                    "قاعدة البيانات محدثة بالفعل.");
            }

            // Any status other than UpgradeRequired or PreviousUpgradeFailed returns failure with
            // the check's own message and no changes.
            if (checkResult.Status != UpgradeCheckStatus.UpgradeRequired &&
                checkResult.Status != UpgradeCheckStatus.PreviousUpgradeFailed)
            {
                return new UpgradeExecutionResult(
                    false,
                    checkResult.CurrentSchemaVersion,
                    checkResult.CurrentSchemaVersion,
                    0,
                    null,
                    checkResult.Message);
            }

            if (!checkResult.CanPerformAdministrativeUpgrade)
            {
                return new UpgradeExecutionResult(
                    false,
                    checkResult.CurrentSchemaVersion,
                    checkResult.CurrentSchemaVersion,
                    0,
                    null,
                    "حساب التشغيل لا يملك صلاحية تنفيذ الترقية الإدارية. لم تُجر أي تغييرات على قاعدة البيانات.");
            }

            using var ctx = _dbContextFactory.CreateDbContext();
            string? backupPath = null;
            string? targetMigration = null;
            var connection = ctx.Database.GetDbConnection();
            var dbName = connection.Database;
            // In startup mode the pool for this connection string is cleared and pooling is turned
            // off on this connection, so it opens its own physical session instead of reusing a
            // pooled one.
            if (requireExclusiveMaintenance &&
                connection is SqlConnection startupSqlConnection)
            {
                SqlConnection.ClearPool(startupSqlConnection);
                startupSqlConnection.ConnectionString = new SqlConnectionStringBuilder(startupSqlConnection.ConnectionString)
                {
                    Pooling = false,
                }.ConnectionString;
            }
            // Opened before the lock coordinator is built, because the lock and every later
            // command use this one session.
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync(cancellationToken);
            }

            // The coordinator is bound to this connection and is disposed when the method exits.
            // The finally block below also releases the lock explicitly.
            await using var upgradeLock = new UpgradeLockCoordinator(connection);

            // 5000 is the wait budget passed to the coordinator. When the lock cannot be taken,
            // the method returns a refusal without touching the database.
            bool lockAcquired = await upgradeLock.TryAcquireUpgradeLockAsync(5000, cancellationToken);
            if (!lockAcquired)
            {
                return new UpgradeExecutionResult(
                    false,
                    checkResult.CurrentSchemaVersion,
                    checkResult.CurrentSchemaVersion,
                    0,
                    null,
                    "تعذر الحصول على قفل الترقية الحصري؛ جهاز آخر يقوم بالترقية أو استخدام قاعدة البيانات حالياً.");
            }

            string? businessTotalFingerprint = null;
            var host = Environment.MachineName;
            var appliedCount = 0;
            var stateInitialized = false;

            try
            {
                try
                {
                    // Checked again under the lock because the first check ran before it. If
                    // another host finished the upgrade in between, this now returns UpToDate and
                    // nothing more runs.
                    checkResult = await CheckOpenedDatabaseAsync(ctx, connection, cancellationToken);
                    if (checkResult.Status == UpgradeCheckStatus.UpToDate)
                    {
                        return new UpgradeExecutionResult(true, checkResult.CurrentSchemaVersion, checkResult.CurrentSchemaVersion, 0, null, "قاعدة البيانات محدثة بالفعل.");
                    }
                    // Without administrative rights nothing proceeds. Startup mode proceeds only
                    // from UpgradeRequired. The manual path also accepts PreviousUpgradeFailed, so an
                    // administrator can re-run after a recorded failure.
                    if (!checkResult.CanPerformAdministrativeUpgrade ||
                        (checkResult.Status != UpgradeCheckStatus.UpgradeRequired &&
                         (requireExclusiveMaintenance || checkResult.Status != UpgradeCheckStatus.PreviousUpgradeFailed)))
                    {
                        return new UpgradeExecutionResult(
                            false, checkResult.CurrentSchemaVersion, checkResult.CurrentSchemaVersion,
                            0, null, checkResult.Message);
                    }

                    // Checks that run only at startup: the catalog must allow these pending
                    // migrations from startup, no other session may hold a transaction, and the
                    // business totals are recorded before the backup.
                    if (requireExclusiveMaintenance)
                    {
                        if (!MigrationCatalog.CanApplyFromStartup(checkResult.PendingMigrations))
                        {
                            return new UpgradeExecutionResult(
                                false,
                                checkResult.CurrentSchemaVersion,
                                checkResult.CurrentSchemaVersion,
                                0,
                                null,
                                "هذه النسخة من قاعدة البيانات أقدم من مسار التحديث المدعوم. يلزم فحصها إدارياً.");
                        }

                        // The fingerprint is taken after the idle check so that it describes a
                        // quiet database. The backup is then compared against this value.
                        await VerifyStartupMaintenanceAsync(connection, cancellationToken);
                        businessTotalFingerprint = await ReadBusinessTotalsAsync(connection, cancellationToken);
                    }

                    // Set before the backup and before any state write, because the session values
                    // last only for this connection's session.
                    await SetRunnerSessionContextAsync(connection, cancellationToken);

                    _logger.LogInformation("Creating verified backup of database {DbName} before upgrade...", dbName);
                    // The verified backup path is stored in each history row and in the result,
                    // including the failure result.
                    backupPath = await _backupService.CreateVerifiedBackupAsync(
                        connection,
                        dbName,
                        backupDirectory,
                        cancellationToken);
                    _logger.LogInformation("Verified backup created successfully at: {BackupPath}", backupPath);

                    if (requireExclusiveMaintenance)
                    {
                        // Checked again after the backup. The fingerprints are compared as exact
                        // strings, so one added invoice or a changed sum makes them differ and
                        // stops the upgrade before any schema change.
                        await VerifyStartupMaintenanceAsync(connection, cancellationToken);
                        if (businessTotalFingerprint !=
                            await ReadBusinessTotalsAsync(connection, cancellationToken))
                        {
                            throw new InvalidOperationException(
                                "تغيّرت بيانات المحل أثناء النسخ الاحتياطي. أغلق الاتصالات الأخرى وأعد المحاولة.");
                        }
                    }

                    // The state and history tables must exist before the in-progress flag is set.
                    // From here on, a failure marks the state row as failed.
                    await EnsureUpgradeTablesCreatedAsync(connection, cancellationToken);
                    stateInitialized = true;
                    await SetUpgradeInProgressAsync(connection, true, host, cancellationToken);
                    var migrator = ctx.Database.GetService<IMigrator>();

                    // Migrations are applied in the order the check listed them. Every history row
                    // uses the same FromVersion, the version read before the loop, and the running
                    // app version as ToVersion.
                    foreach (var migrationId in checkResult.PendingMigrations)
                    {
                        targetMigration = migrationId;

                        var historyId = await RecordHistoryStartAsync(
                            connection,
                            checkResult.CurrentSchemaVersion,
                            _appVersion,
                            migrationId,
                            host,
                            backupPath,
                            cancellationToken);

                        try
                        {
                            // The migrator migrates to this target, so each pass moves the schema
                            // up to and including this one migration.
                            await migrator.MigrateAsync(migrationId, cancellationToken);

                            await RecordHistorySuccessAsync(connection, historyId, cancellationToken);
                            appliedCount++;
                        }
                        catch (Exception ex)
                        {
                            // An "already exists" error, in English or Arabic server text, is
                            // treated as the step having already been applied only when EF history
                            // lists it. The history row is then marked Completed and the loop continues.
                            if ((ex.Message.Contains("already exists", StringComparison.OrdinalIgnoreCase) ||
                                 ex.Message.Contains("موجود بالفعل", StringComparison.OrdinalIgnoreCase)) &&
                                (await ctx.Database.GetAppliedMigrationsAsync(cancellationToken)).Contains(migrationId))
                            {
                                await RecordHistorySuccessAsync(connection, historyId, cancellationToken);
                                appliedCount++;
                            }
                            else
                            {
                                // The history row is marked Failed with the server message, then
                                // the wrapped exception goes to the outer catch, which flags the
                                // state row with this migration id.
                                await RecordHistoryFailedAsync(connection, historyId, ex.Message, cancellationToken);
                                throw new InvalidOperationException($"فشل تطبيق الترحيل ({migrationId}): {ex.Message}", ex);
                            }
                        }
                    }

                    _logger.LogInformation("Deploying database protection triggers and SemVer function...");
                    // Deployed only after every pending migration has succeeded.
                    await DatabaseProtectionService.DeployProtectionTriggersAsync(connection, cancellationToken);

                    // This call's result is not checked here. The version that counts is resolved
                    // next from the applied migrations.
                    await DatabaseAutoUpdater.EnsureDatabaseUpToDateAsync(ctx, cancellationToken);

                    var resolvedMigrationId = ResolveAppliedSchemaVersion(
                        await ctx.Database.GetAppliedMigrationsAsync(cancellationToken),
                        "تعذر تحديد إصدار المخطط من آخر ترحيل معتمد بعد التنفيذ؛ لم تُعلن الترقية مكتملة.");
                    // The startup path compares the business totals a third time, after migrating.
                    // A mismatch throws before the new version is written.
                    if (requireExclusiveMaintenance &&
                        businessTotalFingerprint !=
                        await ReadBusinessTotalsAsync(connection, cancellationToken))
                    {
                        throw new InvalidOperationException(
                            "اختلفت مجاميع المخزون أو الأرصدة بعد التحديث. أبقِ البرنامج مغلقاً وراجع النسخة الاحتياطية.");
                    }
                    var newVersion = resolvedMigrationId.TargetAppVersion;
                    // The state row is completed before the startup verification below. If that
                    // verification fails, the outer catch then flips the row to failed.
                    await CompleteUpgradeStateAsync(connection, newVersion, resolvedMigrationId.MinSupportedClientVersion, cancellationToken);
                    if (requireExclusiveMaintenance)
                    {
                        // The final check must return UpToDate on the same connection. A schema
                        // that still reports missing bootstrap tables, or any other status, fails
                        // the upgrade.
                        var verification = await CheckOpenedDatabaseAsync(ctx, connection, cancellationToken);
                        if (verification.Status != UpgradeCheckStatus.UpToDate)
                        {
                            throw new InvalidOperationException(
                                "لم يجتز المخطط فحص الجاهزية بعد التحديث. أبقِ البرنامج مغلقاً وراجع سجل الترقية.");
                        }
                    }
                    _logger.LogInformation("Database schema upgraded to version {Version} successfully ({Count} migrations applied).", newVersion, appliedCount);

                    // FromVersion is the version from the check under the lock, and ToVersion is
                    // the version resolved from the catalog.
                    return new UpgradeExecutionResult(
                        true,
                        checkResult.CurrentSchemaVersion,
                        newVersion,
                        appliedCount,
                        backupPath,
                        $"تمت ترقية مخطط قاعدة البيانات ({dbName}) بنجاح إلى ({newVersion}) مع التحقق من النسخة الاحتياطية وتفعيل حماية الجداول.",
                        null);
                }
                catch (Exception ex)
                {
                    // Every failure after the lock ends up here, including cancellation and a
                    // mismatch in the fingerprint. The failure is reported as a result, not
                    // thrown.
                    _logger.LogError(ex, "Upgrade failed on database {DbName}", dbName);
                    await TryMarkUpgradeFailedAsync(connection, stateInitialized, ex.Message, targetMigration, cancellationToken);

                    // Even on failure the result carries how many migrations completed and where
                    // the backup is, so an administrator can restore from it.
                    return new UpgradeExecutionResult(
                        false,
                        checkResult.CurrentSchemaVersion,
                        checkResult.CurrentSchemaVersion,
                        appliedCount,
                        backupPath,
                        "فشلت ترقية قاعدة البيانات: " + ex.Message,
                        ex);
                }
            }
            finally
            {
                // Runs after every return inside the try block, including the early ones that
                // report an up-to-date or refused database.
                await upgradeLock.ReleaseUpgradeLockAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Builds one JSON string of row counts and sums over stock, sales, purchases, payment
        /// allocations and ledger lines, plus the number of customer ledgers and journals. Callers
        /// compare two readings as plain strings.
        /// </summary>
        private static async Task<string> ReadBusinessTotalsAsync(
            DbConnection connection,
            CancellationToken cancellationToken)
        {
            await using var command = connection.CreateCommand();
            // A 120-second timeout, because these sums scan whole business tables.
            command.CommandTimeout = 120;
            // When dbo.GoldItems does not exist, a fixed marker object is returned instead. When
            // it does exist, the other six tables are read as well, so each of them must exist
            // too.
            command.CommandText = @"IF OBJECT_ID(N'dbo.GoldItems', N'U') IS NULL
BEGIN
    SELECT '{""EmptyDatabase"":true}' AS Result;
    RETURN;
END;

SELECT
  (SELECT COUNT_BIG(*) AS [Rows], SUM(CONVERT(bigint,PieceCount)) AS Pieces,
          SUM(GrossWeight) AS Gross, SUM(NetWeight) AS Net, SUM(PurchasePrice) AS Cost
   FROM dbo.GoldItems FOR JSON PATH, WITHOUT_ARRAY_WRAPPER) AS Stock,
  (SELECT COUNT_BIG(*) AS [Rows], SUM(GrandTotal) AS Total, SUM(AmountPaid) AS Paid
   FROM dbo.Invoices FOR JSON PATH, WITHOUT_ARRAY_WRAPPER) AS Sales,
  (SELECT COUNT_BIG(*) AS [Rows], SUM(TotalWeight) AS Weight, SUM(TotalAmount) AS Total
   FROM dbo.PurchaseInvoices FOR JSON PATH, WITHOUT_ARRAY_WRAPPER) AS Purchases,
  (SELECT COUNT_BIG(*) AS [Rows], SUM(Amount) AS Allocated
   FROM dbo.InvoicePaymentAllocations FOR JSON PATH, WITHOUT_ARRAY_WRAPPER) AS Payments,
  (SELECT COUNT_BIG(*) AS [Rows], SUM(DebitIQD) AS DebitIQD, SUM(CreditIQD) AS CreditIQD,
          SUM(DebitUSD) AS DebitUSD, SUM(CreditUSD) AS CreditUSD,
          SUM(DebitEUR) AS DebitEUR, SUM(CreditEUR) AS CreditEUR,
          SUM(DebitGold) AS DebitGold, SUM(CreditGold) AS CreditGold
   FROM dbo.JournalEntryLines FOR JSON PATH, WITHOUT_ARRAY_WRAPPER) AS Ledger,
  (SELECT COUNT_BIG(*) FROM dbo.CustomerLedgers) AS Customers,
  (SELECT COUNT_BIG(*) FROM dbo.JournalEntries) AS Journals
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER;";
            var value = await command.ExecuteScalarAsync(cancellationToken);
            // A non-string scalar such as DBNull throws. The caller then treats the totals as
            // unverifiable and stops.
            return value as string ??
                throw new InvalidOperationException("تعذر التحقق من مجاميع بيانات المحل قبل إكمال التحديث.");
        }

        /// <summary>
        /// Startup-only check that throws InvalidOperationException when another user session that
        /// is not sleeping or dormant holds a transaction. Other errors from the query are
        /// swallowed, so the check is skipped on servers that refuse it.
        /// </summary>
        private static async Task VerifyStartupMaintenanceAsync(
            DbConnection connection,
            CancellationToken cancellationToken)
        {
            try
            {
                // Closes this process's idle pooled connections before the query, so its own idle
                // connections are not left open while the server sessions are inspected.
                SqlConnection.ClearAllPools();
                await using (var command = connection.CreateCommand())
                {
                    // Returns 2 when another user session, neither sleeping nor dormant, has an
                    // open transaction or a transaction in the current database. Otherwise it
                    // returns 0.
                    command.CommandText = @"SELECT CASE
  WHEN EXISTS (
    SELECT 1 FROM sys.dm_exec_sessions s
    WHERE s.is_user_process=1 AND s.session_id<>@@SPID
      AND s.status NOT IN ('sleeping', 'dormant')
      AND (s.open_transaction_count > 0 OR EXISTS (
        SELECT 1 FROM sys.dm_tran_session_transactions st
        JOIN sys.dm_tran_database_transactions dt ON dt.transaction_id=st.transaction_id
        WHERE st.session_id=s.session_id AND dt.database_id=DB_ID()))
  ) THEN 2 ELSE 0 END;";
                    // Only the value 2 throws. Its InvalidOperationException passes the catch
                    // filter below and reaches the upgrade's outer catch.
                    if (Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken)) == 2)
                    {
                        throw new InvalidOperationException(
                            "قاعدة البيانات قيد الاستخدام بمعاملات نشطة. أغلق الاتصالات النشطة الأخرى ثم أعد المحاولة.");
                    }
                }
            }
            catch (Exception ex) when (ex is not InvalidOperationException)
            {
                // Legacy or permission-limited servers may not expose these DMVs.
            }
        }

        /// <summary>
        /// Sets IsUpgradeRunner and ClientVersion in SQL Server's session context. The values last
        /// only for this session, so this must run on the same open connection that then writes the
        /// state, history and schema.
        /// </summary>
        private static async Task SetRunnerSessionContextAsync(DbConnection conn, CancellationToken cancellationToken)
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
            EXEC sp_set_session_context @key = N'IsUpgradeRunner', @value = 1;
            EXEC sp_set_session_context @key = N'ClientVersion', @value = '999.0.0';";
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// Creates the state table with one seed row at version 1.0.0, or adds the four failure
        /// columns to an older state table that lacks IsUpgradeFailed. It then creates the history
        /// table if it is absent. Running it again changes nothing.
        /// </summary>
        private static async Task EnsureUpgradeTablesCreatedAsync(DbConnection conn, CancellationToken cancellationToken)
        {
            await using var cmd = conn.CreateCommand();
            // The failure columns are added together, and only when IsUpgradeFailed is missing. An
            // existing table that already has IsUpgradeFailed is left as it is.
            cmd.CommandText = @"
            IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'DbUpgradeStates')
            BEGIN
                CREATE TABLE dbo.DbUpgradeStates (
                    Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
                    CurrentSchemaVersion VARCHAR(50) NOT NULL,
                    MinSupportedClientVersion VARCHAR(50) NOT NULL,
                    IsUpgradeInProgress BIT NOT NULL DEFAULT 0,
                    UpgradingHost NVARCHAR(100) NULL,
                    UpgradeStartedAt DATETIME2 NULL,
                    LastUpgradeAt DATETIME2 NULL,
                    IsUpgradeFailed BIT NOT NULL DEFAULT 0,
                    UpgradeFailureReason NVARCHAR(MAX) NULL,
                    FailedAt DATETIME2 NULL,
                    FailedMigrationId NVARCHAR(200) NULL,
                    CreatedAt DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
                    UpdatedAt DATETIME2 NULL,
                    IsDeleted BIT NOT NULL DEFAULT 0,
                    RowVersion ROWVERSION
                );

                INSERT INTO dbo.DbUpgradeStates (Id, CurrentSchemaVersion, MinSupportedClientVersion, IsUpgradeInProgress, IsUpgradeFailed, LastUpgradeAt)
                VALUES (NEWID(), '1.0.0', '1.0.0', 0, 0, SYSUTCDATETIME());
            END
            ELSE
            BEGIN
                IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID('dbo.DbUpgradeStates') AND name = 'IsUpgradeFailed')
                BEGIN
                    ALTER TABLE dbo.DbUpgradeStates ADD IsUpgradeFailed BIT NOT NULL DEFAULT 0;
                    ALTER TABLE dbo.DbUpgradeStates ADD UpgradeFailureReason NVARCHAR(MAX) NULL;
                    ALTER TABLE dbo.DbUpgradeStates ADD FailedAt DATETIME2 NULL;
                    ALTER TABLE dbo.DbUpgradeStates ADD FailedMigrationId NVARCHAR(200) NULL;
                END;
            END;

            IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'DbUpgradeHistories')
            BEGIN
                CREATE TABLE dbo.DbUpgradeHistories (
                    Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
                    FromVersion VARCHAR(50) NOT NULL,
                    ToVersion VARCHAR(50) NOT NULL,
                    MigrationId NVARCHAR(200) NOT NULL,
                    ExecutedByHost NVARCHAR(100) NOT NULL,
                    ExecutedByAppVersion VARCHAR(50) NOT NULL,
                    StartedAt DATETIME2 NOT NULL,
                    CompletedAt DATETIME2 NULL,
                    Status NVARCHAR(50) NOT NULL,
                    ErrorMessage NVARCHAR(MAX) NULL,
                    BackupFilePath NVARCHAR(500) NULL,
                    CreatedAt DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
                    UpdatedAt DATETIME2 NULL,
                    IsDeleted BIT NOT NULL DEFAULT 0,
                    RowVersion ROWVERSION
                );
            END;";
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// Reads one state row. With no rows it returns 1.0.0 for both versions and no flags set,
        /// which is what the seed row holds.
        /// </summary>
        private static async Task<(string Current, string Min, bool InProgress, string? Host, bool IsFailed, string? FailureReason)> ReadUpgradeStateAsync(DbConnection conn, CancellationToken cancellationToken)
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT TOP 1 CurrentSchemaVersion, MinSupportedClientVersion, IsUpgradeInProgress, UpgradingHost, IsUpgradeFailed, UpgradeFailureReason FROM dbo.DbUpgradeStates;";
            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            if (await reader.ReadAsync(cancellationToken))
            {
                return (
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetBoolean(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    reader.GetBoolean(4),
                    reader.IsDBNull(5) ? null : reader.GetString(5));
            }
            return ("1.0.0", "1.0.0", false, null, false, null);
        }

        /// <summary>
        /// Updates every row in the state table; creation seeds only one. The start time is stamped
        /// when the flag is set and cleared when it is unset.
        /// </summary>
        private static async Task SetUpgradeInProgressAsync(DbConnection conn, bool inProgress, string? host, CancellationToken cancellationToken)
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
            UPDATE dbo.DbUpgradeStates 
            SET IsUpgradeInProgress = @inProgress,
                UpgradingHost = @host,
                UpgradeStartedAt = CASE WHEN @inProgress = 1 THEN SYSUTCDATETIME() ELSE NULL END;";
            cmd.Parameters.Add(new SqlParameter("@inProgress", inProgress));
            cmd.Parameters.Add(new SqlParameter("@host", (object?)host ?? DBNull.Value));
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// Clears the in-progress flag and the host, and records the reason, the failed migration
        /// id and the time. A null migration id, meaning the failure came before any migration ran,
        /// is stored as NULL.
        /// </summary>
        private static async Task MarkUpgradeFailedAsync(DbConnection conn, string reason, string? migrationId, CancellationToken cancellationToken)
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
            UPDATE dbo.DbUpgradeStates 
            SET IsUpgradeInProgress = 0,
                IsUpgradeFailed = 1,
                UpgradeFailureReason = @reason,
                FailedMigrationId = @migrationId,
                FailedAt = SYSUTCDATETIME(),
                UpgradingHost = NULL,
                UpgradeStartedAt = NULL;";
            cmd.Parameters.Add(new SqlParameter("@reason", (object?)reason ?? DBNull.Value));
            cmd.Parameters.Add(new SqlParameter("@migrationId", (object?)migrationId ?? DBNull.Value));
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// The failure is recorded only if the state tables were set up. An error while recording
        /// it is swallowed, so the caller still reports the original exception.
        /// </summary>
        private static async Task TryMarkUpgradeFailedAsync(DbConnection conn, bool stateInitialized, string reason, string? migrationId, CancellationToken cancellationToken)
        {
            try
            {
                if (stateInitialized)
                {
                    await MarkUpgradeFailedAsync(conn, reason, migrationId, cancellationToken);
                }
            }
            catch
            {
                // ignore nested exception cleanup
            }
        }

        /// <summary>
        /// Takes the last applied migration id and looks it up in the catalog. An empty list or an
        /// unknown id throws with the caller's message, so an unrecognised schema is never reported
        /// as complete.
        /// </summary>
        private static ApprovedMigration ResolveAppliedSchemaVersion(IEnumerable<string> appliedMigrations, string failureMessage)
        {
            var lastAppliedMigrationId = appliedMigrations.LastOrDefault();
            return (lastAppliedMigrationId == null ? null : MigrationCatalog.GetMigrationInfo(lastAppliedMigrationId))
                ?? throw new InvalidOperationException(failureMessage);
        }

        /// <summary>
        /// Stores the new version and minimum client version, and clears the in-progress flag and
        /// every failure field. After this the readiness check can return UpToDate.
        /// </summary>
        private static async Task CompleteUpgradeStateAsync(DbConnection conn, string newVersion, string minSupportedVersion, CancellationToken cancellationToken)
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
            UPDATE dbo.DbUpgradeStates 
            SET CurrentSchemaVersion = @newVersion,
                MinSupportedClientVersion = @minVersion,
                IsUpgradeInProgress = 0,
                IsUpgradeFailed = 0,
                UpgradeFailureReason = NULL,
                FailedMigrationId = NULL,
                FailedAt = NULL,
                UpgradingHost = NULL,
                UpgradeStartedAt = NULL,
                LastUpgradeAt = SYSUTCDATETIME();";
            cmd.Parameters.Add(new SqlParameter("@newVersion", newVersion));
            cmd.Parameters.Add(new SqlParameter("@minVersion", minSupportedVersion));
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// Inserts an InProgress row with a new Guid and returns it; the success and failure
        /// updates use that id. ExecutedByAppVersion is filled from the same value as ToVersion.
        /// </summary>
        private static async Task<Guid> RecordHistoryStartAsync(DbConnection conn, string fromVer, string toVer, string migrationId, string host, string? backupPath, CancellationToken cancellationToken)
        {
            var id = Guid.NewGuid();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
            INSERT INTO dbo.DbUpgradeHistories (Id, FromVersion, ToVersion, MigrationId, ExecutedByHost, ExecutedByAppVersion, StartedAt, Status, BackupFilePath)
            VALUES (@id, @fromVer, @toVer, @migrationId, @host, @toVer, SYSUTCDATETIME(), 'InProgress', @backupPath);";
            cmd.Parameters.Add(new SqlParameter("@id", id));
            cmd.Parameters.Add(new SqlParameter("@fromVer", fromVer));
            cmd.Parameters.Add(new SqlParameter("@toVer", toVer));
            cmd.Parameters.Add(new SqlParameter("@migrationId", migrationId));
            cmd.Parameters.Add(new SqlParameter("@host", host));
            cmd.Parameters.Add(new SqlParameter("@backupPath", (object?)backupPath ?? DBNull.Value));
            await cmd.ExecuteNonQueryAsync(cancellationToken);
            return id;
        }

        /// <summary>
        /// Marks only the row with the given id as Completed and stamps the completion time.
        /// </summary>
        private static async Task RecordHistorySuccessAsync(DbConnection conn, Guid historyId, CancellationToken cancellationToken)
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
            UPDATE dbo.DbUpgradeHistories 
            SET Status = 'Completed',
                CompletedAt = SYSUTCDATETIME()
            WHERE Id = @id;";
            cmd.Parameters.Add(new SqlParameter("@id", historyId));
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// Marks only the row with the given id as Failed, with the error text and completion time.
        /// </summary>
        private static async Task RecordHistoryFailedAsync(DbConnection conn, Guid historyId, string errorMessage, CancellationToken cancellationToken)
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
            UPDATE dbo.DbUpgradeHistories 
            SET Status = 'Failed',
                ErrorMessage = @err,
                CompletedAt = SYSUTCDATETIME()
            WHERE Id = @id;";
            cmd.Parameters.Add(new SqlParameter("@id", historyId));
            cmd.Parameters.Add(new SqlParameter("@err", errorMessage));
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// Turns a version string into exactly three numeric parts. A leading v is removed, a part
        /// that is not a number becomes 0, missing parts become 0 and any parts after the third are
        /// ignored.
        /// </summary>
        private static Version NormalizeVersion(string ver)
        {
            if (ver.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                ver = ver.Substring(1);
            }

            var parts = ver.Split('.')
                .Select(p => int.TryParse(p, out var n) ? n : 0)
                .ToList();

            while (parts.Count < 3) parts.Add(0);
            return new Version(parts[0], parts[1], parts[2]);
        }

        /// <summary>
        /// Uses Version's ordering, which compares major, then minor, then build numerically.
        /// </summary>
        private static bool IsOlderThan(Version client, Version min)
        {
            return client < min;
        }

        /// <summary>
        /// Wraps a value as an N'' Unicode literal and doubles every single quote; for example, a'b
        /// becomes N'a''b'. A null value throws.
        /// </summary>
        internal static string SqlLiteral(string value)
            => "N'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
    }
}
