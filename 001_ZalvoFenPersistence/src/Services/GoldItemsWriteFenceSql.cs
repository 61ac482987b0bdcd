/*
 * Installs a write fence on dbo.GoldItems around one application lock resource. INSTEAD OF insert,
 * update and delete triggers take that lock in Shared mode, owned by the transaction, and then
 * redo the write on the table. A procedure lets a transaction take the same Shared lock before it
 * writes. A holder in Exclusive mode, such as the audit approval procedure, therefore waits for
 * open writing transactions, and new writes wait behind it or fail at the timeout. The triggers
 * and the procedure run as a login-less executor user that belongs to the lock role passed as
 * @DbPrincipal.
 */
namespace ZalvoFen.Persistence.Services;
public static class GoldItemsWriteFenceSql
{
    /// <summary>
    /// Writers and the approval procedure must name this same resource and role, or their Shared
    /// and Exclusive requests will not conflict. With 5000 ms, a write waits up to five seconds
    /// behind an Exclusive holder; after that sp_getapplock returns a negative result and 51041 is
    /// raised.
    /// </summary>
    public const string ResourceName="ZalvoFen:GoldItems:InventoryAudit"; public const string LockPrincipal="ZalvoFenGoldItemFenceLock"; public const string ExecutorPrincipal="ZalvoFenGoldItemFenceExecutor"; public const int LockTimeoutMilliseconds=5000;
    /// <summary>
    /// This is true only while dbo.GoldItems exists and exactly three enabled INSTEAD OF triggers
    /// on it carry the fence names. Disabling, dropping or renaming any of them drops the count
    /// below 3. The approval procedure embeds this text and refuses to complete when it is false,
    /// because writes would then skip the Shared lock.
    /// </summary>
    public const string RequiredActiveTriggersPredicate="""
    ((SELECT COUNT(*) FROM sys.triggers AS triggerInfo
            WHERE triggerInfo.parent_id=OBJECT_ID(N'dbo.GoldItems') AND triggerInfo.parent_class=1
              AND triggerInfo.is_disabled=0 AND triggerInfo.is_instead_of_trigger=1
              AND triggerInfo.name IN (N'TR_GoldItems_Fence_Insert',N'TR_GoldItems_Fence_Update',N'TR_GoldItems_Fence_Delete'))=3
            AND OBJECT_ID(N'dbo.GoldItems',N'U') IS NOT NULL)
    """;
    public const string EarlySharedLockProcedure="dbo.AcquireGoldItemsWriteFenceShared";
    /// <summary>
    /// Takes the Shared fence lock when the procedure exists and does nothing otherwise, so callers
    /// can send it ahead of GoldItems writes in the same transaction. The lock lasts until that
    /// transaction ends.
    /// </summary>
    public const string AcquireEarlySharedLockIfInstalledSql=$"IF OBJECT_ID(N'{EarlySharedLockProcedure}',N'P') IS NOT NULL EXEC {EarlySharedLockProcedure};";
    /// <summary>
    /// List order matters: the first batch creates the lock role, executor user and runtime role
    /// that later statements name, and it returns at once if dbo.GoldItems is missing. The insert
    /// and update trigger bodies are generated from sys.columns at install time, so the statements
    /// must be rerun after a column change. Insert columns and values share one filter and
    /// column_id order, so position n in each list names the same column.
    /// </summary>
    public static IReadOnlyList<string> InstallStatements{get;}=[
        $$"""

        IF OBJECT_ID(N'dbo.GoldItems',N'U') IS NULL
            RETURN;
        IF NOT EXISTS (SELECT 1 FROM sys.change_tracking_databases WHERE database_id=DB_ID())
        BEGIN
            BEGIN TRY
                ALTER DATABASE CURRENT SET CHANGE_TRACKING = ON (CHANGE_RETENTION = 30 DAYS, AUTO_CLEANUP = ON);
            END TRY BEGIN CATCH END CATCH;
        END;
        IF OBJECT_ID(N'dbo.GoldItems',N'U') IS NOT NULL
        BEGIN
            IF NOT EXISTS (SELECT 1 FROM sys.change_tracking_tables WHERE object_id=OBJECT_ID(N'dbo.GoldItems'))
            BEGIN
                BEGIN TRY
                    ALTER TABLE dbo.GoldItems ENABLE CHANGE_TRACKING WITH (TRACK_COLUMNS_UPDATED = OFF);
                END TRY BEGIN CATCH END CATCH;
            END;
        END;
        IF DATABASE_PRINCIPAL_ID(N'{{LockPrincipal}}') IS NULL
            CREATE ROLE [{{LockPrincipal}}];
        IF DATABASE_PRINCIPAL_ID(N'{{ExecutorPrincipal}}') IS NULL
            CREATE USER [{{ExecutorPrincipal}}] WITHOUT LOGIN;
        IF DATABASE_PRINCIPAL_ID(N'ZalvoFenInventoryAuditRuntime') IS NULL
            CREATE ROLE [ZalvoFenInventoryAuditRuntime];
        -- Runtime preflight fingerprints SQL modules and compares persisted defaults/index filters.
        -- This exposes dbo module definitions to the runtime role (read-only), not DDL or execution.
        GRANT VIEW DEFINITION ON SCHEMA::dbo TO [ZalvoFenInventoryAuditRuntime];
        IF NOT EXISTS
        (
            SELECT 1 FROM sys.database_role_members
            WHERE role_principal_id=DATABASE_PRINCIPAL_ID(N'{{LockPrincipal}}')
              AND member_principal_id=DATABASE_PRINCIPAL_ID(N'{{ExecutorPrincipal}}')
        )
            ALTER ROLE [{{LockPrincipal}}] ADD MEMBER [{{ExecutorPrincipal}}];
        GRANT SELECT, INSERT, UPDATE, DELETE ON OBJECT::dbo.GoldItems TO [{{ExecutorPrincipal}}];
        GRANT VIEW CHANGE TRACKING ON OBJECT::dbo.GoldItems TO [{{ExecutorPrincipal}}];
        """,
        $$"""
        CREATE OR ALTER PROCEDURE {{EarlySharedLockProcedure}}
        WITH EXECUTE AS N'{{ExecutorPrincipal}}'
        AS
        BEGIN
            SET NOCOUNT ON;
            DECLARE @lockResult int;
            EXEC @lockResult=sys.sp_getapplock
                @Resource=N'{{ResourceName}}', @LockMode=N'Shared', @LockOwner=N'Transaction',
                @LockTimeout={{LockTimeoutMilliseconds}}, @DbPrincipal=N'{{LockPrincipal}}';
            IF @lockResult < 0
            BEGIN
                IF XACT_STATE() <> 0 ROLLBACK TRANSACTION;
                THROW 51041, N'GOLDITEMS_FENCE_LOCK_FAILED', 1;
            END;
        END;
        """,
        """GRANT EXECUTE ON OBJECT::dbo.AcquireGoldItemsWriteFenceShared TO [ZalvoFenInventoryAuditRuntime];""",
        BuildInsertTriggerSql(),BuildUpdateTriggerSql(),BuildDeleteTriggerSql()];
    /// <summary>
    /// Placeholders {0} to {6} are the trigger name, EXECUTE AS user, DML event, resource, timeout,
    /// lock role and the statement that redoes the write. The lock is taken before {6}; an INSTEAD
    /// OF trigger's own DML on its table does not fire that trigger again.
    /// </summary>
    private const string TriggerHeader="""
    CREATE OR ALTER TRIGGER dbo.{0} ON dbo.GoldItems
    WITH EXECUTE AS N'{1}'
    INSTEAD OF {2}
    AS
    BEGIN
        SET NOCOUNT ON;
        DECLARE @lockResult int;
        EXEC @lockResult=sys.sp_getapplock
            @Resource=N'{3}', @LockMode=N'Shared', @LockOwner=N'Transaction',
            @LockTimeout={4}, @DbPrincipal=N'{5}';
        IF @lockResult < 0
        BEGIN
            IF XACT_STATE() <> 0 ROLLBACK TRANSACTION;
            THROW 51041, N'GOLDITEMS_FENCE_LOCK_FAILED', 1;
        END;
        {6}
    END;
    """;
    // Delegate trigger principal is intentionally a low-privilege user without LOGIN.
    // These generated DML triggers provide schema-blind compatibility.
    private static string BuildInsertTriggerSql()=> """

    DECLARE @columns nvarchar(max), @values nvarchar(max), @ddl nvarchar(max);
    SELECT @columns=STUFF((SELECT N','+QUOTENAME(c.name) FROM sys.columns AS c
        WHERE c.object_id=OBJECT_ID(N'dbo.GoldItems') AND c.is_identity=0 AND c.is_computed=0 AND c.system_type_id<>189
        ORDER BY c.column_id FOR XML PATH(N''),TYPE).value(N'.',N'nvarchar(max)'),1,1,N'');
    SELECT @values=STUFF((SELECT N',i.'+QUOTENAME(c.name) FROM sys.columns AS c
        WHERE c.object_id=OBJECT_ID(N'dbo.GoldItems') AND c.is_identity=0 AND c.is_computed=0 AND c.system_type_id<>189
        ORDER BY c.column_id FOR XML PATH(N''),TYPE).value(N'.',N'nvarchar(max)'),1,1,N'');
    IF @columns IS NULL OR @values IS NULL THROW 51042,N'GOLDITEMS_FENCE_COLUMN_DISCOVERY_FAILED',1;
    SET @ddl=N'CREATE OR ALTER TRIGGER dbo.TR_GoldItems_Fence_Insert ON dbo.GoldItems WITH EXECUTE AS N''ZalvoFenGoldItemFenceExecutor'' INSTEAD OF INSERT AS
    BEGIN SET NOCOUNT ON; DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource=N''ZalvoFen:GoldItems:InventoryAudit'',@LockMode=N''Shared'',@LockOwner=N''Transaction'',@LockTimeout=5000,@DbPrincipal=N''ZalvoFenGoldItemFenceLock''; IF @r<0 BEGIN IF XACT_STATE()<>0 ROLLBACK TRANSACTION; THROW 51041,N''GOLDITEMS_FENCE_LOCK_FAILED'',1; END; INSERT dbo.GoldItems ('+@columns+N') SELECT '+@values+N' FROM inserted AS i; END;';
    EXEC sys.sp_executesql @ddl;
    """;
    /// <summary>
    /// Builds a SET t.col=i.col pair for each eligible column except Id and matches rows on Id, so
    /// the key is never rewritten. The generated text spells out the executor, resource, timeout
    /// and lock role literally, as the insert builder does, so they must be kept equal to the
    /// constants by hand.
    /// </summary>
    private static string BuildUpdateTriggerSql()=> """

    DECLARE @set nvarchar(max), @ddl nvarchar(max);
    SELECT @set=STUFF((SELECT N',t.'+QUOTENAME(c.name)+N'=i.'+QUOTENAME(c.name) FROM sys.columns AS c
        WHERE c.object_id=OBJECT_ID(N'dbo.GoldItems') AND c.name<>N'Id' AND c.is_identity=0 AND c.is_computed=0 AND c.system_type_id<>189
        ORDER BY c.column_id FOR XML PATH(N''),TYPE).value(N'.',N'nvarchar(max)'),1,1,N'');
    IF @set IS NULL THROW 51042,N'GOLDITEMS_FENCE_COLUMN_DISCOVERY_FAILED',1;
    SET @ddl=N'CREATE OR ALTER TRIGGER dbo.TR_GoldItems_Fence_Update ON dbo.GoldItems WITH EXECUTE AS N''ZalvoFenGoldItemFenceExecutor'' INSTEAD OF UPDATE AS
    BEGIN SET NOCOUNT ON; DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource=N''ZalvoFen:GoldItems:InventoryAudit'',@LockMode=N''Shared'',@LockOwner=N''Transaction'',@LockTimeout=5000,@DbPrincipal=N''ZalvoFenGoldItemFenceLock''; IF @r<0 BEGIN IF XACT_STATE()<>0 ROLLBACK TRANSACTION; THROW 51041,N''GOLDITEMS_FENCE_LOCK_FAILED'',1; END; UPDATE t SET '+@set+N' FROM dbo.GoldItems AS t INNER JOIN inserted AS i ON i.Id=t.Id; END;';
    EXEC sys.sp_executesql @ddl;
    """;
    /// <summary>
    /// Delete needs no column list, so it fills TriggerHeader directly and removes rows by joining
    /// deleted to the table on Id.
    /// </summary>
    private static string BuildDeleteTriggerSql()=>string.Format(TriggerHeader,"TR_GoldItems_Fence_Delete",ExecutorPrincipal,"DELETE",ResourceName,LockTimeoutMilliseconds,LockPrincipal,"DELETE t FROM dbo.GoldItems AS t INNER JOIN deleted AS d ON d.Id=t.Id;");
}
