/*
 * Brings a SQL Server database up to the schema the application expects at startup, creating the
 * database if needed and then layering guarded SQL scripts over it. EnsureDatabaseUpToDateAsync
 * runs every step in a fixed order on the DbContext's own connection. A database without the
 * GoldItems table is migrated through EF Core, while one that has it gets an __EFMigrationsHistory
 * table and a baseline of recorded migrations instead. Both paths then run the same column and
 * table additions, procedure and trigger deployment, permission grants, upgrade-state bookkeeping,
 * a one-time inventory correction and a sync of approved migration ids into the history table.
 * Most scripts check the system catalogs before creating or altering anything, so the sequence can
 * run on every start. Exceptions raised inside the main try block become a failed
 * DatabaseAutoUpdateResult rather than being thrown.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using ZalvoFen.Application.Contracts;
using ZalvoFen.Persistence.Data;
using ZalvoFen.Persistence.MigrationsManagement;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Persistence.Services;

/// <summary>
/// Holds no fields. State passes between steps only through the database itself and the one
/// DbConnection handed from method to method, so every private step assumes that connection is
/// already open.
/// </summary>
public static class DatabaseAutoUpdater
{
    /// <summary>
    /// Runs the whole upgrade sequence and reports the outcome as a result object. The order of the
    /// calls matters because later steps use tables created by earlier ones. For example,
    /// ReconcileLegacyInventoryCutScrapAsync inserts into DbUpgradeHistories, which
    /// EnsureUpgradeStateUpdatedAsync creates just before it.
    /// </summary>
    public static async Task<DatabaseAutoUpdateResult> EnsureDatabaseUpToDateAsync(
        ZalvoFenDbContext dbContext,
        CancellationToken cancellationToken = default)
    {
        // A null context throws here, outside the try block, so it reaches the caller as an
        // exception instead of a failed result.
        ArgumentNullException.ThrowIfNull(dbContext);
        
        // The database must exist before the context connection is opened below, because opening
        // against a catalog that does not exist fails. This call swallows its own errors, so an
        // unreachable server only shows up when that open is attempted.
        await EnsureDatabaseExistsAsync(dbContext, cancellationToken);
        
        // The raw connection is shared with EF Core: the migration, the seeder's context work and
        // every hand-written command below use it. Opening it explicitly keeps it open across the
        // whole sequence, since EF Core leaves a connection it did not open itself in the state it
        // found it.
        var conn = dbContext.Database.GetDbConnection();
        // The database name is read before the try block so that the failure message in the catch
        // can include it too.
        var dbName = conn.Database;
        var migrationsApplied = 0;

        // Every exception inside this block ends in the catch below and becomes a result with
        // success set to false. That includes the last failed open attempt, a cancellation and any
        // SQL error not swallowed by a step.
        try
        {
            // Allows up to five open attempts. The catch filter also requires retry < 4, so
            // failures on attempts 0 to 3 are retried after a 500 ms pause. A failure on the fifth
            // attempt (retry 4) is not caught here and goes to the outer catch. The worst case is
            // four pauses, about two seconds, before giving up.
            for (var retry = 0; retry < 5; retry++)
            {
                try
                {
                    // The state check lets the first pass break out at once if the connection was
                    // already open.
                    if (conn.State != ConnectionState.Open)
                    {
                        await conn.OpenAsync(cancellationToken);
                    }
                    break;
                }
                catch (SqlException ex) when ((ex.Number == 4060 || ex.Message.Contains("Cannot open database", StringComparison.OrdinalIgnoreCase)) && retry < 4)
                {
                    // Clear connection pool and retry to bypass pool-isolated SingleUser database lock states
                    SqlConnection.ClearAllPools();
                    // The cancellation token also governs the pause, so cancelling during a retry
                    // wait throws and lands in the outer catch.
                    await Task.Delay(500, cancellationToken);
                }
            }

            // التحقق بالاعتماد على الجداول الفعلية في قاعدة بيانات SQL
            // بدلاً من سجل دفتر الهجرات المشتق من نظام compiled_model
            var isNewDatabase = false;
            // GoldItems serves as the marker table: whether it exists decides which of the two
            // branches below runs.
            await using (var checkCmd = conn.CreateCommand())
            {
                checkCmd.CommandText = "SELECT CONVERT(bit, CASE WHEN OBJECT_ID(N'dbo.GoldItems', N'U') IS NOT NULL THEN 1 ELSE 0 END);";
                var result = await checkCmd.ExecuteScalarAsync(cancellationToken);
                // isNewDatabase is true only when the query returns a value that converts to
                // false, meaning GoldItems is absent. A null result leaves it false, so the
                // database is then treated as existing.
                isNewDatabase = result != null && !Convert.ToBoolean(result);
            }

            // On the new branch, MigrateAsync builds the schema and writes its own history rows.
            // The existing branch never calls MigrateAsync, so its schema changes come only from
            // the SQL script steps that follow.
            if (isNewDatabase)
            {
                // قاعدة بيانات جديدة تماماً: تنفيذ الهجرة العادية لإنشاء الجداول
                await dbContext.Database.MigrateAsync(cancellationToken);
                
                // تنصيب درع الحماية
                await DatabaseProtectionService.DeployProtectionTriggersAsync(conn, cancellationToken);
                
                // تحميل الحسابات والقيود الافتتاحية لأول مرة فقط
                await EnsureInitialAccountsSeededIfEmptyAsync(dbContext, conn, cancellationToken);
            }
            else
            {
                // قاعدة البيانات موجودة بالفعل (نسخة قديمة)
                await EnsureHistoryTableExistsAsync(conn, cancellationToken);
                // Baselining needs the history table from the previous call and leaves that table
                // listing the migrations the old schema already reflects.
                await BaselineExistingDatabaseAsync(dbContext, conn, cancellationToken);
            }

            // التطبيق التلقائي والآمن للتغييرات التي تمت مؤخراً قبل الهجرة الرسمية
            await EnsureAddedSchemaAsync(conn, cancellationToken);

            // تطبيق التحديثات الهيكلية المدمجة والتحقق من الجداول الناقصة على مستوى SQL مباشرة (Idempotent Migration)
            await ApplyIdempotentSchemaUpdatesAsync(conn, cancellationToken);

            // نشر وتحديث إجراءات الجرد المخزني والمشغلات التلقائية وضمان الصلاحيات
            await DeployStoredProceduresAndTriggersAsync(conn, cancellationToken);
            // Several grants only run when the named principal or procedure already exists, so
            // they take effect only after whatever creates those objects has run. Calling this
            // after the procedure, trigger and fence deployment lets a single pass pick up objects
            // created there.
            await GrantRequiredPermissionsAsync(conn, cancellationToken);
            
            // ضمان حالة الترقية الآمنة الموحدة
            await EnsureUpgradeStateUpdatedAsync(conn, cancellationToken);
            
            // تسوية الإهلاك المخزني القديم
            await ReconcileLegacyInventoryCutScrapAsync(conn, cancellationToken);

            // مزامنة السجلات المستقرة المعتمدة مع دفتر الهجرات لمنع التكرار المستقبلي
            await SynchronizeApprovedMigrationsHistoryAsync(dbContext, conn, cancellationToken);

            // Runs on both branches. On the existing branch this is the only seeding check. On a
            // new database it repeats the check made right after migration and finds rows if that
            // first run seeded any.
            await EnsureInitialAccountsSeededIfEmptyAsync(dbContext, conn, cancellationToken);

            return new DatabaseAutoUpdateResult(
                true,
                $"تم فحص وتحديث قاعدة البيانات ({dbName}) بنجاح. ترحيلات منفذة: {migrationsApplied}.",
                migrationsApplied);
        }
        catch (Exception ex)
        {
            // Only the exception message is kept; the stack trace and inner exceptions are
            // dropped. The steps are not wrapped in one transaction, so work committed by steps
            // that finished before the failure stays in the database.
            return new DatabaseAutoUpdateResult(
                false,
                $"تعذر إكمال التحديث التلقائي لقاعدة البيانات ({dbName}): {ex.Message}",
                migrationsApplied);
        }
    }

    /// <summary>
    /// يتصل تلقائياً بخادم SQL قبل الهجرة ويقوم بإنشاء قاعدة البيانات إذا لم تكن موجودة لتفادي أخطاء العثور عليها
    /// </summary>
    public static async Task EnsureDatabaseExistsAsync(ZalvoFenDbContext dbContext, CancellationToken cancellationToken = default)
    {
        // Without a connection string, or below without an Initial Catalog, there is no database
        // name to create, so the method returns quietly and leaves any error to the later open.
        var connectionString = dbContext.Database.GetConnectionString();
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return;
        }

        try
        {
            // The builder parses the configured string so that only the catalog and timeout
            // change; server, credentials and the other options carry over to the master
            // connection. A malformed string throws here and is swallowed by the catch.
            var builder = new SqlConnectionStringBuilder(connectionString);
            var targetDb = builder.InitialCatalog;
            if (string.IsNullOrWhiteSpace(targetDb))
            {
                return;
            }

            // Connecting to master works even when the target database does not exist yet. The
            // 15-second timeout caps how long an unreachable server holds up startup at this
            // point.
            builder.InitialCatalog = "master";
            builder.ConnectTimeout = 15;

            await using var masterConn = new SqlConnection(builder.ConnectionString);
            await masterConn.OpenAsync(cancellationToken);

            await using var cmd = masterConn.CreateCommand();
            // The name travels as a parameter for the existence check. CREATE DATABASE cannot take
            // a parameter, so it is built as dynamic SQL with every ] doubled; a name such as a]b
            // becomes the identifier [a]]b].
            cmd.CommandText = """
                IF NOT EXISTS (SELECT 1 FROM sys.databases WHERE name = @DbName)
                BEGIN
                    DECLARE @sql NVARCHAR(MAX) = 'CREATE DATABASE [' + REPLACE(@DbName, ']', ']]') + ']';
                    EXEC sp_executesql @sql;
                END
                """;
            
            cmd.Parameters.Add(new SqlParameter("@DbName", targetDb));
            await cmd.ExecuteNonQueryAsync(cancellationToken);
            // Clearing all pools drops pooled physical connections, so the next open of the
            // context connection starts from a fresh one.
            SqlConnection.ClearAllPools();
        }
        catch
        {
            // تجاهل الخطأ؛ فشل الاتصال اللاحق بقاعدة البيانات سيُعرض للمستخدم
        }
    }

    /// <summary>
    /// Seeds the chart of accounts through AccountingSeeder only when ChartOfAccounts has no rows;
    /// a null result or a count of zero counts as empty. Any error, including the table not
    /// existing yet, is swallowed, so this step never stops the upgrade.
    /// </summary>
    private static async Task EnsureInitialAccountsSeededIfEmptyAsync(
        ZalvoFenDbContext dbContext,
        System.Data.Common.DbConnection conn,
        CancellationToken cancellationToken)
    {
        try
        {
            var hasAccounts = false;
            await using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM ChartOfAccounts";
                var result = await cmd.ExecuteScalarAsync(cancellationToken);
                hasAccounts = result != null && Convert.ToInt32(result) > 0;
            }

            if (!hasAccounts)
            {
                // The seeder works through the DbContext rather than the raw command and is given
                // no cancellation token, so cancellation is not observed while it runs.
                await AccountingSeeder.SeedChartOfAccountsAsync(dbContext);
            }
        }
        catch
        {
            // تجاهل الخطأ؛ التحقق من وجود جدول دليل الحسابات أو هجرات لاحقة سينشئ الحسابات لاحقاً
        }
    }

    /// <summary>
    /// Creates the EF Core history table with the two columns EF Core reads, MigrationId and
    /// ProductVersion, only when it is missing; an existing table is left untouched. Errors are not
    /// caught here and end the whole update.
    /// </summary>
    private static async Task EnsureHistoryTableExistsAsync(
        System.Data.Common.DbConnection conn,
        CancellationToken cancellationToken)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            IF OBJECT_ID(N'dbo.__EFMigrationsHistory', N'U') IS NULL
            BEGIN
                CREATE TABLE dbo.__EFMigrationsHistory (
                    MigrationId NVARCHAR(150) NOT NULL PRIMARY KEY,
                    ProductVersion NVARCHAR(32) NOT NULL
                );
            END;
            """;
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Records migrations as applied on an old database that has GoldItems but an empty history
    /// table. If the history table already has any row, whether from an earlier baseline or from EF
    /// Core itself, the method returns at once, so reruns do nothing.
    /// </summary>
    private static async Task BaselineExistingDatabaseAsync(
        ZalvoFenDbContext dbContext,
        System.Data.Common.DbConnection conn,
        CancellationToken cancellationToken)
    {
        await using var checkCmd = conn.CreateCommand();
        checkCmd.CommandText = "SELECT COUNT(*) FROM dbo.__EFMigrationsHistory";
        var result = await checkCmd.ExecuteScalarAsync(cancellationToken);
        
        if (result != null && Convert.ToInt32(result) > 0)
        {
            return;
        }

        await using var cmd = conn.CreateCommand();
        // Repeats the caller's GoldItems check so the method is still correct when called on its
        // own. Convert.ToBoolean turns a null scalar into false, which also returns early.
        cmd.CommandText = "SELECT CONVERT(bit, CASE WHEN OBJECT_ID(N'dbo.GoldItems', N'U') IS NOT NULL THEN 1 ELSE 0 END);";
        var isExisting = Convert.ToBoolean(await cmd.ExecuteScalarAsync(cancellationToken));
        
        if (!isExisting)
        {
            return;
        }

        // GetMigrations lists every migration id compiled into the assembly, whether or not it was
        // applied.
        var allMigrations = dbContext.Database.GetMigrations().ToList();
        foreach (var migrationId in allMigrations)
        {
            // تسجيل الهجرات المستقرة حتى آخر هجرة مستقرة فقط لضمان ترحيل الأعمدة والجداول الجديدة لاحقاً
            if (string.CompareOrdinal(migrationId, "20261102213000_AddAllocationRefundUniqueIndex") <= 0)
            {
                // The cutoff test is an ordinal string comparison, character by character, not a
                // numeric one. With a cutoff of "200", the id "1999" sorts before it and would be
                // recorded, while "2001" sorts after it and would not.
                await RecordMigrationHistoryIfNotExistsAsync(conn, migrationId, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Inserts one history row for the id unless one is already there, so calling it twice for the
    /// same id still leaves a single row. The id is sent as a parameter, while ProductVersion is a
    /// fixed literal rather than the running EF Core version.
    /// </summary>
    private static async Task RecordMigrationHistoryAsync(
        System.Data.Common.DbConnection conn,
        string migrationId,
        CancellationToken cancellationToken)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            IF NOT EXISTS (SELECT 1 FROM dbo.__EFMigrationsHistory WHERE MigrationId = @MigrationId)
            BEGIN
                INSERT INTO dbo.__EFMigrationsHistory (MigrationId, ProductVersion)
                VALUES (@MigrationId, N'8.0.10');
            END;
            """;
        var param = cmd.CreateParameter();
        param.ParameterName = "@MigrationId";
        param.Value = migrationId;
        cmd.Parameters.Add(param);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Simply forwards to RecordMigrationHistoryAsync, which already skips ids that are present, so
    /// both names behave the same.
    /// </summary>
    private static async Task RecordMigrationHistoryIfNotExistsAsync(
        System.Data.Common.DbConnection conn,
        string migrationId,
        CancellationToken cancellationToken)
    {
        await RecordMigrationHistoryAsync(conn, migrationId, cancellationToken);
    }

    /// <summary>
    /// Applies a fixed, ordered list of small schema scripts, each paired with a table that must
    /// exist before its script runs. Order matters: the first entry can create
    /// PurchaseInvoiceExpenses, and the last entry is gated on that same table, so an old database
    /// gets both in one pass.
    /// </summary>
    private static async Task EnsureAddedSchemaAsync(
        System.Data.Common.DbConnection conn,
        CancellationToken cancellationToken)
    {
        // The table in each tuple is only a gate and is not always the table the script changes.
        // For example, the GoldItems entry creates GoldItemSupplierLabors, whose unique index on
        // GoldItemId allows at most one labor row per gold item.
        var schemaUpdates = new[]
        {
            // 1. التحديثات الخاصة بجداول فواتير المشتريات والمخزون
            (table: "dbo.PurchaseInvoices", sql: """
-- 1. Add DealType to PurchaseInvoices if missing
IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.PurchaseInvoices') AND name = N'DealType')
BEGIN
    ALTER TABLE [dbo].[PurchaseInvoices] ADD [DealType] NVARCHAR(50) NULL;
END;

-- 2. Create PurchaseInvoiceExpenses table if missing
IF NOT EXISTS (SELECT 1 FROM sys.objects WHERE object_id = OBJECT_ID(N'dbo.PurchaseInvoiceExpenses') AND type = 'U')
BEGIN
    CREATE TABLE [dbo].[PurchaseInvoiceExpenses] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [PurchaseInvoiceId] UNIQUEIDENTIFIER NOT NULL,
        [ExpenseType] NVARCHAR(100) NOT NULL,
        [Description] NVARCHAR(255) NULL,
        [Amount] DECIMAL(18, 2) NOT NULL,
        [Currency] NVARCHAR(10) NOT NULL,
        [PaidToParty] NVARCHAR(150) NULL,
        [PaymentMethod] NVARCHAR(50) NOT NULL,
        [CreatedAt] DATETIME2(7) NOT NULL,
        [UpdatedAt] DATETIME2(7) NULL,
        [IsDeleted] BIT NOT NULL,
        [RowVersion] ROWVERSION NOT NULL,
        CONSTRAINT [PK_PurchaseInvoiceExpenses] PRIMARY KEY ([Id]),
        CONSTRAINT [FK_PurchaseInvoiceExpenses_PurchaseInvoiceId] 
            FOREIGN KEY ([PurchaseInvoiceId]) REFERENCES [dbo].[PurchaseInvoices] ([Id])
    );

    CREATE NONCLUSTERED INDEX [IX_PurchaseInvoiceExpenses_PurchaseInvoiceId]
    ON [dbo].[PurchaseInvoiceExpenses] ([PurchaseInvoiceId]);
END;
"""),
            (table: "dbo.PurchaseInvoices", sql: """
IF OBJECT_ID(N'dbo.PurchaseInvoices', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.PurchaseInvoices') AND name = N'LaborPaidIQD')
BEGIN
    ALTER TABLE [dbo].[PurchaseInvoices] ADD [LaborPaidIQD] DECIMAL(18, 2) NULL;
END;

IF OBJECT_ID(N'dbo.PurchaseInvoices', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.PurchaseInvoices') AND name = N'LaborPaidUSD')
BEGIN
    ALTER TABLE [dbo].[PurchaseInvoices] ADD [LaborPaidUSD] DECIMAL(18, 2) NULL;
END;
"""),
            (table: "dbo.CustomerLedgers", sql: """
IF OBJECT_ID(N'dbo.CustomerLedgers', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.CustomerLedgers') AND name = N'Notes')
BEGIN
    ALTER TABLE [dbo].[CustomerLedgers] ADD [Notes] NVARCHAR(1000) NULL;
END;
"""),
            (table: "dbo.GoldItems", sql: """
IF OBJECT_ID(N'dbo.GoldItemSupplierLabors', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[GoldItemSupplierLabors] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [GoldItemId] UNIQUEIDENTIFIER NOT NULL,
        [Amount] DECIMAL(18, 2) NOT NULL,
        [Currency] NVARCHAR(10) NOT NULL,
        [CreatedAt] DATETIME2 NOT NULL,
        [UpdatedAt] DATETIME2 NULL,
        [IsDeleted] BIT NOT NULL,
        [RowVersion] ROWVERSION NOT NULL,
        CONSTRAINT [PK_GoldItemSupplierLabors] PRIMARY KEY ([Id])
    );
END;

IF OBJECT_ID(N'dbo.GoldItemSupplierLabors', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.GoldItemSupplierLabors') AND name = N'UX_GoldItemSupplierLabors_GoldItemId')
BEGIN
    CREATE UNIQUE NONCLUSTERED INDEX [UX_GoldItemSupplierLabors_GoldItemId]
        ON [dbo].[GoldItemSupplierLabors] ([GoldItemId]);
END;
"""),
            (table: "dbo.PurchaseInvoiceExpenses", sql: """
IF OBJECT_ID(N'dbo.PurchaseInvoiceExpenses', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.PurchaseInvoiceExpenses') AND name = N'ExpenseId')
BEGIN
    ALTER TABLE [dbo].[PurchaseInvoiceExpenses] ADD [ExpenseId] UNIQUEIDENTIFIER NULL;
END;
""")
        };

        // Each script gets its own command. A failure in one is not caught, which ends the update
        // while leaving the earlier entries applied.
        foreach (var update in schemaUpdates)
        {
            await using var cmd = conn.CreateCommand();
            // Running the script through sp_executesql means it is compiled only after the gate
            // passes, so a script naming a table or column that is missing is never compiled on
            // databases without the gate table. Both values are passed as parameters, so the
            // script text is never spliced into this wrapper.
            cmd.CommandText = """
                IF OBJECT_ID(@table, N'U') IS NOT NULL EXEC sp_executesql @migrationSql;
                """;
            // Parameters are created through the generic DbCommand API. Plain strings map to
            // NVARCHAR, which sp_executesql requires for its statement argument.
            foreach (var (key, value) in new[] { ("@table", update.table), ("@migrationSql", update.sql) })
            {
                var param = cmd.CreateParameter();
                param.ParameterName = key;
                param.Value = value;
                cmd.Parameters.Add(param);
            }
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Sends one large T-SQL batch of guarded table creates, column additions, data backfills and
    /// database settings. Each section checks sys.objects, sys.columns or a catalog view first, so
    /// a section whose work is already done does nothing. Sections wrapped in TRY/CATCH swallow
    /// their own errors, while an error in any other section is raised to the caller and ends the
    /// update.
    /// </summary>
    private static async Task ApplyIdempotentSchemaUpdatesAsync(
        System.Data.Common.DbConnection conn,
        CancellationToken cancellationToken)
    {
        // The backfills in sections 2 and 3.b go through sp_executesql because SQL Server compiles
        // a whole batch before running it. An UPDATE naming a column added by ALTER TABLE earlier
        // in the same batch would otherwise fail to compile; the doubled quotes inside those
        // blocks come from that nesting.
        await using var cmd = conn.CreateCommand();
        // Section 14 enables change tracking on the database (30-day retention, auto cleanup),
        // snapshot isolation and change tracking on GoldItems, each in TRY/CATCH so a login
        // lacking rights skips it silently. The runtime role is created only when absent. Section
        // 3.b names the first active user, preferring Role 0 and then lowest Id, on receipts whose
        // CreatedBy is null, blank or one fixed placeholder value, falling back to admin when no
        // user is found.
        cmd.CommandText = """
-- 1. جدول صواني الجرد المفقودة InventoryAuditTrayShortages
IF OBJECT_ID(N'dbo.InventoryAuditTrayShortages', N'U') IS NULL AND OBJECT_ID(N'dbo.InventoryAuditLines', N'U') IS NOT NULL
BEGIN
    CREATE TABLE dbo.InventoryAuditTrayShortages (
        AuditLineId UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        GoldItemId UNIQUEIDENTIFIER NOT NULL,
        MissingPieces INT NOT NULL,
        RecoveredAt DATETIME2 NULL,
        RecoveredByUserId UNIQUEIDENTIFIER NULL,
        RecoveredByUsername NVARCHAR(256) NULL,
        MissingWeight DECIMAL(18,3) NULL,
        CONSTRAINT FK_InventoryAuditTrayShortages_Line FOREIGN KEY (AuditLineId) REFERENCES dbo.InventoryAuditLines (Id),
        CONSTRAINT FK_InventoryAuditTrayShortages_Item FOREIGN KEY (GoldItemId) REFERENCES dbo.GoldItems (Id)
    );
END;

-- 2. إضافة عمود MissingWeight في InventoryAuditTrayShortages إذا كان مفقوداً
IF OBJECT_ID(N'dbo.InventoryAuditTrayShortages', N'U') IS NOT NULL
BEGIN
    IF NOT EXISTS (
        SELECT 1 FROM sys.columns 
        WHERE object_id = OBJECT_ID(N'dbo.InventoryAuditTrayShortages') 
        AND name = N'MissingWeight'
    )
    BEGIN
        ALTER TABLE dbo.InventoryAuditTrayShortages ADD MissingWeight DECIMAL(18,3) NULL;
    END;

    -- تعبئة الأوزان المفقودة السابقة المحسوبة إذا كانت فارغة عبر sp_executesql
    EXEC sp_executesql N'
        UPDATE n 
        SET MissingWeight = ROUND(l.ExpectedWeight - l.ScannedWeight, 3) 
        FROM dbo.InventoryAuditTrayShortages n 
        JOIN dbo.InventoryAuditLines l ON l.Id = n.AuditLineId 
        WHERE n.MissingWeight IS NULL AND l.ExpectedWeight >= l.ScannedWeight;
    ';
END;

-- 3. إضافة PiecesCount في TradeInItems
IF OBJECT_ID(N'dbo.TradeInItems', N'U') IS NOT NULL
BEGIN
    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.TradeInItems') AND name = N'PiecesCount')
    BEGIN
        ALTER TABLE dbo.TradeInItems ADD PiecesCount INT NULL;
    END;
END;

-- 3.b إضافة CreatedBy في TradeInReceipts لحفظ اسم المستخدم الذي قام بالعملية
IF OBJECT_ID(N'dbo.TradeInReceipts', N'U') IS NOT NULL
BEGIN
    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.TradeInReceipts') AND name = N'CreatedBy')
    BEGIN
        ALTER TABLE dbo.TradeInReceipts ADD CreatedBy NVARCHAR(256) NULL;
    END;

    -- تحديث السجلات السابقة باسم المستخدم الفعلي وليس اسم الصلاحية عبر sp_executesql
    EXEC sp_executesql N'
        DECLARE @defaultUsername NVARCHAR(256);
        SELECT TOP 1 @defaultUsername = Username FROM dbo.SystemUsers WHERE IsActive = 1 ORDER BY CASE WHEN Role = 0 THEN 0 ELSE 1 END, Id;
        IF @defaultUsername IS NULL OR @defaultUsername = '''' SET @defaultUsername = ''admin'';

        UPDATE dbo.TradeInReceipts 
        SET CreatedBy = @defaultUsername 
        WHERE CreatedBy IS NULL OR LTRIM(RTRIM(CreatedBy)) = '''' OR CreatedBy = N''المدير'';
    ';
END;

-- 4. إضافة WeightMeasured في InventoryAuditLines
IF OBJECT_ID(N'dbo.InventoryAuditLines', N'U') IS NOT NULL
BEGIN
    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.InventoryAuditLines') AND name = N'WeightMeasured')
    BEGIN
        ALTER TABLE dbo.InventoryAuditLines ADD WeightMeasured BIT NOT NULL CONSTRAINT DF_InventoryAuditLines_WeightMeasured DEFAULT (0);
    END;
END;

-- 5. جدول سجلات موافقة الجرد InventoryAuditApprovalRecords
IF OBJECT_ID(N'dbo.InventoryAuditApprovalRecords', N'U') IS NULL AND OBJECT_ID(N'dbo.InventoryAuditSessions', N'U') IS NOT NULL
BEGIN
    CREATE TABLE dbo.InventoryAuditApprovalRecords (
        SessionId UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        ApproverEmployeeId UNIQUEIDENTIFIER NULL,
        ApproverUsername NVARCHAR(256) NOT NULL,
        ApprovedAtUtc DATETIME2 NOT NULL,
        Result NVARCHAR(32) NOT NULL,
        OperatorUserId UNIQUEIDENTIFIER NULL,
        CONSTRAINT FK_InventoryAuditApprovalRecords_Session FOREIGN KEY (SessionId) REFERENCES dbo.InventoryAuditSessions (Id),
        CONSTRAINT FK_InventoryAuditApprovalRecords_Employee FOREIGN KEY (ApproverEmployeeId) REFERENCES dbo.Employees (Id),
        CONSTRAINT CK_InventoryAuditApprovalRecords_Result CHECK (Result = N'completed')
    );
END;

-- 6. جدول التسويات InventoryAuditSettlementRecords
IF OBJECT_ID(N'dbo.InventoryAuditSettlementRecords', N'U') IS NULL AND OBJECT_ID(N'dbo.InventoryAuditSessions', N'U') IS NOT NULL
BEGIN
    CREATE TABLE dbo.InventoryAuditSettlementRecords (
        SettlementId UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        SessionId UNIQUEIDENTIFIER NOT NULL,
        JournalEntryId UNIQUEIDENTIFIER NOT NULL,
        ApproverLogin NVARCHAR(128) NOT NULL,
        Reason NVARCHAR(500) NOT NULL,
        TotalAmountIQD DECIMAL(18,2) NOT NULL,
        CreatedAt DATETIME2 NOT NULL,
        ApproverEmployeeId UNIQUEIDENTIFIER NULL,
        ApproverUsername NVARCHAR(256) NULL,
        OperatorUserId UNIQUEIDENTIFIER NULL,
        CONSTRAINT UQ_InventoryAuditSettlementRecords_Session UNIQUE (SessionId),
        CONSTRAINT UQ_InventoryAuditSettlementRecords_Journal UNIQUE (JournalEntryId),
        CONSTRAINT FK_InventoryAuditSettlementRecords_Session FOREIGN KEY (SessionId) REFERENCES dbo.InventoryAuditSessions (Id),
        CONSTRAINT FK_InventoryAuditSettlementRecords_Journal FOREIGN KEY (JournalEntryId) REFERENCES dbo.JournalEntries (Id),
        CONSTRAINT FK_InventoryAuditSettlementRecords_Employee FOREIGN KEY (ApproverEmployeeId) REFERENCES dbo.Employees (Id)
    );
END;

-- 7. تفاصيل التسويات InventoryAuditSettlementDetails
IF OBJECT_ID(N'dbo.InventoryAuditSettlementDetails', N'U') IS NULL AND OBJECT_ID(N'dbo.InventoryAuditSettlementRecords', N'U') IS NOT NULL
BEGIN
    CREATE TABLE dbo.InventoryAuditSettlementDetails (
        Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        SettlementId UNIQUEIDENTIFIER NOT NULL,
        AuditLineId UNIQUEIDENTIFIER NOT NULL,
        GoldItemId UNIQUEIDENTIFIER NOT NULL,
        Barcode NVARCHAR(50) NOT NULL,
        ExpectedPieces INT NOT NULL,
        ActualPieces INT NOT NULL,
        MissingNetWeight DECIMAL(18,3) NOT NULL,
        BookValueIQD DECIMAL(18,2) NOT NULL,
        Reason NVARCHAR(500) NOT NULL,
        CreatedAt DATETIME2 NOT NULL,
        CONSTRAINT UQ_InventoryAuditSettlementDetails_Line UNIQUE (SettlementId, AuditLineId),
        CONSTRAINT FK_InventoryAuditSettlementDetails_Record FOREIGN KEY (SettlementId) REFERENCES dbo.InventoryAuditSettlementRecords (SettlementId)
    );
END;

-- 8. استعادة المفقودات InventoryAuditMissingRecoveryRecords
IF OBJECT_ID(N'dbo.InventoryAuditMissingRecoveryRecords', N'U') IS NULL AND OBJECT_ID(N'dbo.InventoryAuditLines', N'U') IS NOT NULL
BEGIN
    CREATE TABLE dbo.InventoryAuditMissingRecoveryRecords (
        RecoveryId UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        GoldItemId UNIQUEIDENTIFIER NOT NULL,
        AuditLineId UNIQUEIDENTIFIER NOT NULL,
        OriginalSettlementId UNIQUEIDENTIFIER NULL,
        OriginalJournalEntryId UNIQUEIDENTIFIER NULL,
        RecoveryJournalEntryId UNIQUEIDENTIFIER NULL,
        RestoredLocationStatus INT NOT NULL,
        Barcode NVARCHAR(50) NOT NULL,
        MeasuredGrossWeight DECIMAL(18,3) NOT NULL,
        BookValueIQD DECIMAL(18,2) NOT NULL,
        ReversedPriorLoss BIT NOT NULL,
        ApproverLogin NVARCHAR(128) NOT NULL,
        Reason NVARCHAR(500) NOT NULL,
        CreatedAt DATETIME2 NOT NULL,
        OperatorUserId UNIQUEIDENTIFIER NULL,
        OperatorUsername NVARCHAR(256) NULL,
        CONSTRAINT UQ_InventoryAuditMissingRecoveryRecords_AuditLine UNIQUE (AuditLineId),
        CONSTRAINT UQ_InventoryAuditMissingRecoveryRecords_Journal UNIQUE (RecoveryJournalEntryId),
        CONSTRAINT FK_InventoryAuditMissingRecoveryRecords_AuditLine FOREIGN KEY (AuditLineId) REFERENCES dbo.InventoryAuditLines (Id),
        CONSTRAINT FK_InventoryAuditMissingRecoveryRecords_OriginalSettlement FOREIGN KEY (OriginalSettlementId) REFERENCES dbo.InventoryAuditSettlementRecords (SettlementId),
        CONSTRAINT FK_InventoryAuditMissingRecoveryRecords_OriginalJournal FOREIGN KEY (OriginalJournalEntryId) REFERENCES dbo.JournalEntries (Id),
        CONSTRAINT FK_InventoryAuditMissingRecoveryRecords_RecoveryJournal FOREIGN KEY (RecoveryJournalEntryId) REFERENCES dbo.JournalEntries (Id)
    );
END;

-- 9. أعمدة إضافية في الجداول
IF OBJECT_ID(N'dbo.InventoryAuditApprovalRecords', N'U') IS NOT NULL
BEGIN
    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.InventoryAuditApprovalRecords') AND name = N'OperatorUserId')
        ALTER TABLE dbo.InventoryAuditApprovalRecords ADD OperatorUserId UNIQUEIDENTIFIER NULL;
END;

IF OBJECT_ID(N'dbo.InventoryAuditSettlementRecords', N'U') IS NOT NULL
BEGIN
    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.InventoryAuditSettlementRecords') AND name = N'OperatorUserId')
        ALTER TABLE dbo.InventoryAuditSettlementRecords ADD OperatorUserId UNIQUEIDENTIFIER NULL;
    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.InventoryAuditSettlementRecords') AND name = N'ApproverEmployeeId')
        ALTER TABLE dbo.InventoryAuditSettlementRecords ADD ApproverEmployeeId UNIQUEIDENTIFIER NULL;
    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.InventoryAuditSettlementRecords') AND name = N'ApproverUsername')
        ALTER TABLE dbo.InventoryAuditSettlementRecords ADD ApproverUsername NVARCHAR(256) NULL;
END;

IF OBJECT_ID(N'dbo.InventoryAuditMissingRecoveryRecords', N'U') IS NOT NULL
BEGIN
    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.InventoryAuditMissingRecoveryRecords') AND name = N'OperatorUserId')
        ALTER TABLE dbo.InventoryAuditMissingRecoveryRecords ADD OperatorUserId UNIQUEIDENTIFIER NULL;
    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.InventoryAuditMissingRecoveryRecords') AND name = N'OperatorUsername')
        ALTER TABLE dbo.InventoryAuditMissingRecoveryRecords ADD OperatorUsername NVARCHAR(256) NULL;
END;

-- 10. جدول AppConfigurations والأعمدة المحدثة فيه للنسخ السابقة
IF OBJECT_ID(N'dbo.AppConfigurations', N'U') IS NOT NULL
BEGIN
    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.AppConfigurations') AND name = N'StoreLogoBase64')
        ALTER TABLE dbo.AppConfigurations ADD StoreLogoBase64 NVARCHAR(MAX) NOT NULL CONSTRAINT DF_AppConfig_StoreLogoBase64 DEFAULT ('');

    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.AppConfigurations') AND name = N'GeminiApiKey')
        ALTER TABLE dbo.AppConfigurations ADD GeminiApiKey NVARCHAR(MAX) NOT NULL CONSTRAINT DF_AppConfig_GeminiApiKey DEFAULT ('');

    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.AppConfigurations') AND name = N'ScaleComPort')
        ALTER TABLE dbo.AppConfigurations ADD ScaleComPort NVARCHAR(MAX) NOT NULL CONSTRAINT DF_AppConfig_ScaleComPort DEFAULT ('');

    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.AppConfigurations') AND name = N'ScaleBaudRate')
        ALTER TABLE dbo.AppConfigurations ADD ScaleBaudRate INT NOT NULL CONSTRAINT DF_AppConfig_ScaleBaudRate DEFAULT (9600);

    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.AppConfigurations') AND name = N'AutoRoundDigits')
        ALTER TABLE dbo.AppConfigurations ADD AutoRoundDigits INT NOT NULL CONSTRAINT DF_AppConfig_AutoRoundDigits DEFAULT (3);

    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.AppConfigurations') AND name = N'IsSetupComplete')
        ALTER TABLE dbo.AppConfigurations ADD IsSetupComplete BIT NOT NULL CONSTRAINT DF_AppConfig_IsSetupComplete DEFAULT (1);

    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.AppConfigurations') AND name = N'EurToIqdRate')
        ALTER TABLE dbo.AppConfigurations ADD EurToIqdRate DECIMAL(18,2) NOT NULL CONSTRAINT DF_AppConfig_EurToIqdRate DEFAULT (1600.0);

    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.AppConfigurations') AND name = N'FixedLaborPerGram')
        ALTER TABLE dbo.AppConfigurations ADD FixedLaborPerGram DECIMAL(18,2) NULL;

    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.AppConfigurations') AND name = N'EnablePricingRules')
        ALTER TABLE dbo.AppConfigurations ADD EnablePricingRules BIT NOT NULL CONSTRAINT DF_AppConfig_EnablePricingRules DEFAULT (0);

    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.AppConfigurations') AND name = N'ManualGoldPrice24K')
        ALTER TABLE dbo.AppConfigurations ADD ManualGoldPrice24K DECIMAL(18,2) NOT NULL CONSTRAINT DF_AppConfig_ManualGoldPrice24K DEFAULT (125000.0);

    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.AppConfigurations') AND name = N'ManualGoldPrice22K')
        ALTER TABLE dbo.AppConfigurations ADD ManualGoldPrice22K DECIMAL(18,2) NOT NULL CONSTRAINT DF_AppConfig_ManualGoldPrice22K DEFAULT (115000.0);

    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.AppConfigurations') AND name = N'ManualGoldPrice18K')
        ALTER TABLE dbo.AppConfigurations ADD ManualGoldPrice18K DECIMAL(18,2) NOT NULL CONSTRAINT DF_AppConfig_ManualGoldPrice18K DEFAULT (94000.0);

    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.AppConfigurations') AND name = N'StoreAddress')
        ALTER TABLE dbo.AppConfigurations ADD StoreAddress NVARCHAR(MAX) NOT NULL CONSTRAINT DF_AppConfig_StoreAddress DEFAULT ('');

    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.AppConfigurations') AND name = N'InvoiceNote')
        ALTER TABLE dbo.AppConfigurations ADD InvoiceNote NVARCHAR(MAX) NOT NULL CONSTRAINT DF_AppConfig_InvoiceNote DEFAULT (N'ملاحظة: البضاعة المباعة لا ترد ولا تستبدل إلا ضمن الشروط المحددة.');

    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.AppConfigurations') AND name = N'TelegramBotToken')
        ALTER TABLE dbo.AppConfigurations ADD TelegramBotToken NVARCHAR(MAX) NOT NULL CONSTRAINT DF_AppConfig_TelegramBotToken DEFAULT ('');

    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.AppConfigurations') AND name = N'TelegramChatId')
        ALTER TABLE dbo.AppConfigurations ADD TelegramChatId NVARCHAR(MAX) NOT NULL CONSTRAINT DF_AppConfig_TelegramChatId DEFAULT ('');
END;

-- 11. جدول DailyClosures للنسخ السابقة إن لم يكن موجوداً
IF OBJECT_ID(N'dbo.DailyClosures', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.DailyClosures (
        Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        ClosureDate DATETIME2 NOT NULL,
        TotalSystemSales DECIMAL(18,2) NOT NULL,
        TotalSystemPurchases DECIMAL(18,2) NOT NULL,
        ActualCashInRegister DECIMAL(18,2) NOT NULL,
        TotalExpenses DECIMAL(18,2) NOT NULL,
        NetDifference DECIMAL(18,2) NOT NULL,
        ClosedBy NVARCHAR(MAX) NULL,
        Notes NVARCHAR(MAX) NULL,
        CreatedAt DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
        UpdatedAt DATETIME2 NULL,
        IsDeleted BIT NOT NULL DEFAULT 0,
        RowVersion ROWVERSION
    );
END;

-- 12. أعمدة الجرد المخزني في InventoryAuditSessions
IF OBJECT_ID(N'dbo.InventoryAuditSessions', N'U') IS NOT NULL
BEGIN
    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.InventoryAuditSessions') AND name = N'SnapshotVersion')
        ALTER TABLE dbo.InventoryAuditSessions ADD SnapshotVersion INT NOT NULL CONSTRAINT DF_InventoryAuditSessions_SnapshotVersion DEFAULT (1);

    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.InventoryAuditSessions') AND name = N'StartChangeTrackingVersion')
        ALTER TABLE dbo.InventoryAuditSessions ADD StartChangeTrackingVersion BIGINT NULL;

    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.InventoryAuditSessions') AND name = N'StartDatabaseId')
        ALTER TABLE dbo.InventoryAuditSessions ADD StartDatabaseId INT NULL;

    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.InventoryAuditSessions') AND name = N'StartGoldItemsObjectId')
        ALTER TABLE dbo.InventoryAuditSessions ADD StartGoldItemsObjectId INT NULL;
END;

-- 13. أعمدة الجرد المخزني في InventoryAuditLines
IF OBJECT_ID(N'dbo.InventoryAuditLines', N'U') IS NOT NULL
BEGIN
    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.InventoryAuditLines') AND name = N'IsWeightMeasured')
        ALTER TABLE dbo.InventoryAuditLines ADD IsWeightMeasured BIT NULL;

    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.InventoryAuditLines') AND name = N'IsAddedAfterSnapshot')
        ALTER TABLE dbo.InventoryAuditLines ADD IsAddedAfterSnapshot BIT NULL;

    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.InventoryAuditLines') AND name = N'ScannedItemRowVersion')
        ALTER TABLE dbo.InventoryAuditLines ADD ScannedItemRowVersion VARBINARY(8) NULL;

    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.InventoryAuditLines') AND name = N'SnapshotLocationStatus')
        ALTER TABLE dbo.InventoryAuditLines ADD SnapshotLocationStatus INT NULL;

    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.InventoryAuditLines') AND name = N'SnapshotNetWeight')
        ALTER TABLE dbo.InventoryAuditLines ADD SnapshotNetWeight DECIMAL(18,3) NULL;

    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.InventoryAuditLines') AND name = N'SnapshotPurchasePrice')
        ALTER TABLE dbo.InventoryAuditLines ADD SnapshotPurchasePrice DECIMAL(18,2) NULL;

    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.InventoryAuditLines') AND name = N'SnapshotRowVersion')
        ALTER TABLE dbo.InventoryAuditLines ADD SnapshotRowVersion VARBINARY(8) NULL;
END;

-- 14. تفعيل تتبع التغييرات Change Tracking وعزل اللقطات Snapshot Isolation
IF NOT EXISTS (SELECT 1 FROM sys.change_tracking_databases WHERE database_id=DB_ID())
BEGIN
    BEGIN TRY
        ALTER DATABASE CURRENT SET CHANGE_TRACKING = ON (CHANGE_RETENTION = 30 DAYS, AUTO_CLEANUP = ON);
    END TRY BEGIN CATCH END CATCH;
END;

IF (SELECT snapshot_isolation_state FROM sys.databases WHERE database_id=DB_ID()) <> 1
BEGIN
    BEGIN TRY
        ALTER DATABASE CURRENT SET ALLOW_SNAPSHOT_ISOLATION ON;
    END TRY BEGIN CATCH END CATCH;
END;

IF OBJECT_ID(N'dbo.GoldItems', N'U') IS NOT NULL
BEGIN
    IF NOT EXISTS (SELECT 1 FROM sys.change_tracking_tables WHERE object_id=OBJECT_ID(N'dbo.GoldItems'))
    BEGIN
        BEGIN TRY
            ALTER TABLE dbo.GoldItems ENABLE CHANGE_TRACKING WITH (TRACK_COLUMNS_UPDATED = OFF);
        END TRY BEGIN CATCH END CATCH;
    END;
END;

IF DATABASE_PRINCIPAL_ID(N'ZalvoFenInventoryAuditRuntime') IS NULL
BEGIN
    BEGIN TRY
        CREATE ROLE [ZalvoFenInventoryAuditRuntime];
    END TRY BEGIN CATCH END CATCH;
END;

IF OBJECT_ID(N'dbo.GoldItems', N'U') IS NOT NULL
BEGIN
    BEGIN TRY
        GRANT VIEW DEFINITION ON SCHEMA::dbo TO [ZalvoFenInventoryAuditRuntime];
        GRANT VIEW CHANGE TRACKING ON OBJECT::dbo.GoldItems TO [ZalvoFenInventoryAuditRuntime];
        GRANT VIEW CHANGE TRACKING ON OBJECT::dbo.GoldItems TO public;
    END TRY BEGIN CATCH END CATCH;
END;

-- 15. استعادة عدد قطع الصواني المفقودة بالكامل التي تم تصفيرها سابقاً
IF OBJECT_ID(N'dbo.GoldItems', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.InventoryAuditLines', N'U') IS NOT NULL
BEGIN
    BEGIN TRY
        UPDATE g
        SET g.PieceCount = l.ExpectedPieces, g.UpdatedAt = SYSUTCDATETIME()
        FROM dbo.GoldItems g
        JOIN (
            SELECT GoldItemId, ExpectedPieces,
                   ROW_NUMBER() OVER (PARTITION BY GoldItemId ORDER BY CreatedAt DESC) AS rn
            FROM dbo.InventoryAuditLines
            WHERE ExpectedPieces > 0
        ) l ON l.GoldItemId = g.Id AND l.rn = 1
        WHERE g.IsBulkItem = 1 AND g.PieceCount = 0 AND g.LocationStatus = 5;
    END TRY BEGIN CATCH END CATCH;
END;

-- 16. دمج النواقص غير المسترجعة للصواني المفقودة بالكامل لضمان ظهور كامل الكمية والوزن في شاشة المفقودات
IF OBJECT_ID(N'dbo.InventoryAuditTrayShortages', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.GoldItems', N'U') IS NOT NULL
BEGIN
    BEGIN TRY
        UPDATE g
        SET g.PieceCount = g.PieceCount + s.TotalMissingPieces,
            g.GrossWeight = g.GrossWeight + s.TotalMissingWeight,
            g.NetWeight = ROUND((g.GrossWeight + s.TotalMissingWeight) * (CASE WHEN g.GrossWeight > 0 THEN g.NetWeight / g.GrossWeight ELSE 1 END), 3),
            g.UpdatedAt = SYSUTCDATETIME()
        FROM dbo.GoldItems g
        CROSS APPLY (
            SELECT SUM(sh.MissingPieces) AS TotalMissingPieces, SUM(sh.MissingWeight) AS TotalMissingWeight
            FROM dbo.InventoryAuditTrayShortages sh
            WHERE sh.GoldItemId = g.Id AND sh.RecoveredAt IS NULL
        ) s
        WHERE g.LocationStatus = 5 AND g.IsBulkItem = 1 AND s.TotalMissingPieces > 0;

        UPDATE sh
        SET sh.RecoveredAt = SYSUTCDATETIME(), sh.MissingPieces = 0, sh.MissingWeight = 0
        FROM dbo.InventoryAuditTrayShortages sh
        JOIN dbo.GoldItems g ON g.Id = sh.GoldItemId
        WHERE g.LocationStatus = 5 AND sh.RecoveredAt IS NULL;
    END TRY BEGIN CATCH END CATCH;
END;
""";
        // Section 15 takes, per gold item, the newest audit line by CreatedAt with ExpectedPieces
        // above zero. It writes that count back only to bulk items in status 5 whose PieceCount is
        // 0. Section 16 example: gross 10, net 8, unrecovered shortages of 2 pieces and 1.5 weight
        // give pieces +2, gross 11.5 and net ROUND(11.5 * 8 / 10, 3) = 9.2, since SET reads
        // pre-update values. The following UPDATE zeroes and stamps those shortages so reruns add
        // nothing.
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Deploys server-side objects in four stages on the shared connection: the SQL text from
    /// InventoryAuditStockSyncSql.Recover, the protection triggers, one trigger on
    /// InventoryAuditSessions, and then each GoldItemsWriteFenceSql statement. Errors in the first
    /// three stages end the update. Errors in the fence statements are swallowed one at a time.
    /// </summary>
    private static async Task DeployStoredProceduresAndTriggersAsync(
        System.Data.Common.DbConnection conn,
        CancellationToken cancellationToken)
    {
        await using (var cmd = conn.CreateCommand())
        {
            // Line endings are normalised to CRLF, so the text sent to the server has the same
            // line endings however the source file was saved.
            cmd.CommandText = InventoryAuditStockSyncSql.Recover.ReplaceLineEndings("\r\n");
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        // On a new database this is the second deployment, since the new-database branch already
        // called it right after migration.
        await DatabaseProtectionService.DeployProtectionTriggersAsync(conn, cancellationToken);

        await using (var cmd = conn.CreateCommand())
        {
            // CREATE TRIGGER must start its own batch, so it is wrapped in EXEC inside the IF,
            // which is why the inner quotes are doubled. The trigger lets the named executor user,
            // dbo, db_owner members and sysadmins through. Anyone else gets error 51130 when
            // inserting a row with Status 1, changing Status to or from 1, or deleting a Status 1
            // row. Moving Status from 0 to 1 is rejected; editing another column of a Status 1 row
            // is allowed.
            cmd.CommandText = """
                IF OBJECT_ID(N'dbo.InventoryAuditSessions', N'U') IS NOT NULL
                BEGIN
                    EXEC(N'
                CREATE OR ALTER TRIGGER dbo.TR_InventoryAuditSessions_ApprovalBoundary
                ON dbo.InventoryAuditSessions
                AFTER INSERT, UPDATE, DELETE
                AS
                BEGIN
                    SET NOCOUNT ON;
                    IF USER_NAME()=N''ZalvoFenInventoryAuditApprovalExecutor''
                       OR USER_NAME()=N''dbo''
                       OR IS_MEMBER(N''db_owner'')=1
                       OR IS_SRVROLEMEMBER(N''sysadmin'')=1
                       RETURN;

                    IF EXISTS
                    (
                        SELECT 1 FROM inserted AS i
                        LEFT JOIN deleted AS d ON d.Id=i.Id
                        WHERE (d.Id IS NULL AND i.Status=1)
                           OR (d.Id IS NOT NULL AND i.Status<>d.Status AND (i.Status=1 OR d.Status=1))
                    ) OR EXISTS
                    (
                        SELECT 1 FROM deleted AS d
                        LEFT JOIN inserted AS i ON i.Id=d.Id
                        WHERE i.Id IS NULL AND d.Status=1
                    )
                        THROW 51130,N''INVENTORY_AUDIT_COMPLETION_REQUIRES_PROTECTED_PROCEDURE'',1;
                END;');
                END;
                """.ReplaceLineEndings("\r\n");
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        // Each statement runs in its own command, so a failing one only skips itself and the
        // statements after it still run; the empty catch also discards the reason.
        foreach (var statement in GoldItemsWriteFenceSql.InstallStatements)
        {
            try
            {
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = statement;
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
            catch { }
        }
    }

    /// <summary>
    /// Grants and revokes object permissions in one batch, with each block guarded by a check that
    /// the principal, table or procedure exists. Every block has its own TRY/CATCH and the
    /// execution is also wrapped in an empty catch, so nothing here can fail the update; a grant
    /// that errors is simply not applied.
    /// </summary>
    private static async Task GrantRequiredPermissionsAsync(
        System.Data.Common.DbConnection conn,
        CancellationToken cancellationToken)
    {
        await using (var cmd = conn.CreateCommand())
        {
            // The approval executor gets column-level UPDATE on GoldItems limited to five columns.
            // It is added to the fence lock role only when it is not already a member, since
            // adding an existing member would raise an error. Public loses direct SELECT, INSERT,
            // UPDATE and DELETE on GoldItems and InventoryAuditTrayShortages, but gains EXECUTE on
            // RestoreInventoryAuditTrayShortage.
            cmd.CommandText = """
-- 1. منح الصلاحيات لـ ZalvoFenInventoryAuditApprovalExecutor
IF DATABASE_PRINCIPAL_ID(N'ZalvoFenInventoryAuditApprovalExecutor') IS NOT NULL
BEGIN
    BEGIN TRY
        GRANT SELECT, VIEW CHANGE TRACKING ON OBJECT::dbo.GoldItems TO [ZalvoFenInventoryAuditApprovalExecutor];
        GRANT UPDATE (PieceCount, GrossWeight, NetWeight, LocationStatus, UpdatedAt) ON OBJECT::dbo.GoldItems TO [ZalvoFenInventoryAuditApprovalExecutor];
        GRANT SELECT, INSERT, UPDATE, DELETE ON OBJECT::dbo.InventoryAuditTrayShortages TO [ZalvoFenInventoryAuditApprovalExecutor];
        GRANT SELECT, UPDATE ON OBJECT::dbo.InventoryAuditLines TO [ZalvoFenInventoryAuditApprovalExecutor];
        GRANT SELECT, UPDATE ON OBJECT::dbo.InventoryAuditSessions TO [ZalvoFenInventoryAuditApprovalExecutor];
        GRANT INSERT ON OBJECT::dbo.AuditLogs TO [ZalvoFenInventoryAuditApprovalExecutor];
        GRANT SELECT ON OBJECT::dbo.SystemUsers TO [ZalvoFenInventoryAuditApprovalExecutor];
    END TRY BEGIN CATCH END CATCH;

    IF DATABASE_PRINCIPAL_ID(N'ZalvoFenGoldItemFenceLock') IS NOT NULL
    BEGIN
        BEGIN TRY
            IF NOT EXISTS (
                SELECT 1 FROM sys.database_role_members
                WHERE role_principal_id = DATABASE_PRINCIPAL_ID(N'ZalvoFenGoldItemFenceLock')
                  AND member_principal_id = DATABASE_PRINCIPAL_ID(N'ZalvoFenInventoryAuditApprovalExecutor')
            )
                ALTER ROLE [ZalvoFenGoldItemFenceLock] ADD MEMBER [ZalvoFenInventoryAuditApprovalExecutor];
        END TRY BEGIN CATCH END CATCH;
    END;
END;

-- 2. منح الصلاحيات لـ ZalvoFenGoldItemFenceExecutor
IF DATABASE_PRINCIPAL_ID(N'ZalvoFenGoldItemFenceExecutor') IS NOT NULL
BEGIN
    BEGIN TRY
        GRANT SELECT, INSERT, UPDATE, DELETE ON OBJECT::dbo.GoldItems TO [ZalvoFenGoldItemFenceExecutor];
        GRANT VIEW CHANGE TRACKING ON OBJECT::dbo.GoldItems TO [ZalvoFenGoldItemFenceExecutor];
    END TRY BEGIN CATCH END CATCH;
END;

-- 3. سحب الصلاحيات من public
IF OBJECT_ID(N'dbo.GoldItems', N'U') IS NOT NULL
BEGIN
    BEGIN TRY
        REVOKE SELECT, INSERT, UPDATE, DELETE ON dbo.GoldItems FROM public;
        REVOKE UPDATE (PieceCount, GrossWeight, NetWeight, LocationStatus, UpdatedAt) ON dbo.GoldItems FROM public;
    END TRY BEGIN CATCH END CATCH;
END;

IF OBJECT_ID(N'dbo.InventoryAuditTrayShortages', N'U') IS NOT NULL
BEGIN
    BEGIN TRY
        REVOKE SELECT, INSERT, UPDATE, DELETE ON dbo.InventoryAuditTrayShortages FROM public;
    END TRY BEGIN CATCH END CATCH;
END;

IF OBJECT_ID(N'dbo.RestoreInventoryAuditTrayShortage', N'P') IS NOT NULL
BEGIN
    BEGIN TRY
        GRANT EXECUTE ON dbo.RestoreInventoryAuditTrayShortage TO public;
    END TRY BEGIN CATCH END CATCH;
END;
""";
            try
            {
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Keeps DbUpgradeStates and DbUpgradeHistories present. A missing state table is created with
    /// one row. An existing one has every row overwritten with the fixed schema version, cleared
    /// progress and failure flags and a fresh LastUpgradeAt, because the UPDATE has no WHERE
    /// clause. DbUpgradeHistories is only created here. Errors are not caught, so a failure here
    /// ends the update.
    /// </summary>
    private static async Task EnsureUpgradeStateUpdatedAsync(
        System.Data.Common.DbConnection conn,
        CancellationToken cancellationToken)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            IF OBJECT_ID(N'dbo.DbUpgradeStates', N'U') IS NULL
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
                VALUES (NEWID(), '1.7.5', '1.0.0', 0, 0, SYSUTCDATETIME());
            END
            ELSE
            BEGIN
                UPDATE dbo.DbUpgradeStates
                SET CurrentSchemaVersion = '1.7.5',
                    MinSupportedClientVersion = '1.0.0',
                    IsUpgradeInProgress = 0,
                    IsUpgradeFailed = 0,
                    LastUpgradeAt = SYSUTCDATETIME();
            END;

            IF OBJECT_ID(N'dbo.DbUpgradeHistories', N'U') IS NULL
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
            END;
            """;
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// A one-time data correction keyed by a marker id in __EFMigrationsHistory: if the marker
    /// exists, the batch returns before doing anything, and a completed run inserts it. The batch
    /// also returns early when ScrapVaultTransactions or PurchaseInvoiceItems is missing. In that
    /// case no marker is written and the correction is attempted again on the next start.
    /// </summary>
    private static async Task ReconcileLegacyInventoryCutScrapAsync(
        System.Data.Common.DbConnection conn,
        CancellationToken cancellationToken)
    {
        try
        {
            await using var cmd = conn.CreateCommand();
            // Example of the cursor: 5 units of undeleted cut weight and, newest first, items
            // lacking 3 and 4 units against Weight. The first item gets 3, the second 2, and the
            // loop stops with nothing left; each touched item has IsConverted cleared. With zero
            // cut weight, the batch skips the correction but still writes the marker and a history
            // row, so it is never attempted again.
            cmd.CommandText = """
                SET ANSI_NULLS ON;
                SET QUOTED_IDENTIFIER ON;

                -- 1. تحقق من عدم تطبيق هذا الإصلاح مسبقاً
                IF OBJECT_ID(N'dbo.__EFMigrationsHistory', N'U') IS NOT NULL
                BEGIN
                    IF EXISTS (SELECT 1 FROM dbo.__EFMigrationsHistory WHERE MigrationId = N'20261113_ReconcileLegacyInventoryCutScrap')
                        RETURN;
                END;

                -- 2. التحقق من وجود الجداول المطلوبة
                IF OBJECT_ID(N'dbo.ScrapVaultTransactions', N'U') IS NULL OR OBJECT_ID(N'dbo.PurchaseInvoiceItems', N'U') IS NULL
                    RETURN;

                BEGIN TRANSACTION;

                -- ضبط سياق إصدار العميل لتجاوز مشغلات الأمان (Security Triggers)
                EXEC sp_set_session_context @key = N'ClientVersion', @value = N'1.7.5';

                -- 3. فحص هل توجد حركات قص مخزون سابقة غير معالجة
                DECLARE @CutWeight DECIMAL(18, 3) = 0;
                SELECT @CutWeight = ISNULL(SUM(Weight), 0)
                FROM dbo.ScrapVaultTransactions
                WHERE TransactionType = 'Inventory Cut (Edit Item)' AND IsDeleted = 0;

                IF @CutWeight > 0
                BEGIN
                    -- 4. إرجاع الوزن إلى بنود المشتريات التي تم السحب منها
                    DECLARE @RemToRestore DECIMAL(18, 3) = @CutWeight;
                    DECLARE @ItemId UNIQUEIDENTIFIER, @Cap DECIMAL(18, 3);

                    DECLARE cur CURSOR LOCAL FAST_FORWARD FOR
                    SELECT Id, (Weight - RemainingWeight) AS SpaceAvailable
                    FROM dbo.PurchaseInvoiceItems
                    WHERE RemainingWeight < Weight AND IsDeleted = 0
                    ORDER BY CreatedAt DESC;

                    OPEN cur;
                    FETCH NEXT FROM cur INTO @ItemId, @Cap;
                    WHILE @@FETCH_STATUS = 0 AND @RemToRestore > 0
                    BEGIN
                        DECLARE @Add DECIMAL(18, 3) = CASE WHEN @RemToRestore < @Cap THEN @RemToRestore ELSE @Cap END;
                        
                        UPDATE dbo.PurchaseInvoiceItems
                        SET RemainingWeight = RemainingWeight + @Add,
                            IsConverted = 0,
                            UpdatedAt = SYSUTCDATETIME()
                        WHERE Id = @ItemId;
                        
                        SET @RemToRestore = @RemToRestore - @Add;
                        FETCH NEXT FROM cur INTO @ItemId, @Cap;
                    END
                    CLOSE cur;
                    DEALLOCATE cur;

                    -- 5. حذف حركات الكسر الوهمية من خزينة الكسر
                    UPDATE dbo.ScrapVaultTransactions
                    SET IsDeleted = 1, UpdatedAt = SYSUTCDATETIME()
                    WHERE TransactionType = 'Inventory Cut (Edit Item)' AND IsDeleted = 0;

                    -- 6. حذف قيود اليومية المحاسبية التابعة لها وأسطرها إن وجدت
                    IF OBJECT_ID(N'dbo.JournalEntries', N'U') IS NOT NULL
                    BEGIN
                        UPDATE dbo.JournalEntries
                        SET IsDeleted = 1, UpdatedAt = SYSUTCDATETIME()
                        WHERE Source = 'InventoryAdjustment' AND Description LIKE N'قص وزن قطعة وتحويله لخزنة الكسر%' AND IsDeleted = 0;

                        IF OBJECT_ID(N'dbo.JournalEntryLines', N'U') IS NOT NULL
                        BEGIN
                            UPDATE dbo.JournalEntryLines
                            SET IsDeleted = 1, UpdatedAt = SYSUTCDATETIME()
                            WHERE JournalEntryId IN (
                                SELECT Id FROM dbo.JournalEntries 
                                WHERE Source = 'InventoryAdjustment' AND Description LIKE N'قص وزن قطعة وتحويله لخزنة الكسر%'
                            ) AND IsDeleted = 0;
                        END;
                    END;
                END;

                -- 7. توثيق إنجاز الترحيل لمنع تكراره مستقبلاً
                IF OBJECT_ID(N'dbo.__EFMigrationsHistory', N'U') IS NOT NULL
                BEGIN
                    IF NOT EXISTS (SELECT 1 FROM dbo.__EFMigrationsHistory WHERE MigrationId = N'20261113_ReconcileLegacyInventoryCutScrap')
                    BEGIN
                        INSERT INTO dbo.__EFMigrationsHistory (MigrationId, ProductVersion)
                        VALUES (N'20261113_ReconcileLegacyInventoryCutScrap', N'8.0.10');
                    END;
                END;

                IF OBJECT_ID(N'dbo.DbUpgradeHistories', N'U') IS NOT NULL
                BEGIN
                    INSERT INTO dbo.DbUpgradeHistories (
                        Id, FromVersion, ToVersion, MigrationId, ExecutedByHost,
                        ExecutedByAppVersion, StartedAt, CompletedAt, Status, CreatedAt, IsDeleted
                    )
                    VALUES (
                        NEWID(), '1.7.2', '1.7.3', N'20261113_ReconcileLegacyInventoryCutScrap', HOST_NAME(),
                        '1.7.3', SYSUTCDATETIME(), SYSUTCDATETIME(), N'Completed', SYSUTCDATETIME(), 0
                    );
                END;

                COMMIT TRANSACTION;
                """;
            // The correction runs inside one explicit transaction that the final COMMIT ends. The
            // ClientVersion key set with sp_set_session_context stays on this session after the
            // batch, so later commands on the same connection carry it too. Any error is swallowed
            // by the catch below.
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
        catch
        {
            // تجاهل أي أخطاء ميكانيكية في التهيئة لضمان استمرار فتح قاعدة البيانات
        }
    }

    /// <summary>
    /// Writes a history row for every compiled migration id that MigrationCatalog.IsApproved
    /// accepts, skipping ids already recorded. Unlike the baseline step there is no cutoff:
    /// approval is the only test, and rejected ids stay unrecorded. It runs after every SQL script
    /// step, so ids are recorded only once those steps have returned.
    /// </summary>
    private static async Task SynchronizeApprovedMigrationsHistoryAsync(
        ZalvoFenDbContext dbContext,
        System.Data.Common.DbConnection conn,
        CancellationToken cancellationToken)
    {
        foreach (var migrationId in dbContext.Database.GetMigrations())
        {
            if (MigrationCatalog.IsApproved(migrationId))
            {
                // Each approved id costs one round trip. The IF NOT EXISTS inside
                // RecordMigrationHistoryAsync leaves existing rows as they are on repeated
                // startups.
                await RecordMigrationHistoryAsync(conn, migrationId, cancellationToken);
            }
        }
    }
}
