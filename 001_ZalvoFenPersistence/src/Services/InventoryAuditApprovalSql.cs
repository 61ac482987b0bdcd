/*
 * Installs a guarded path that moves an inventory audit session to status 1. A procedure runs as a
 * login-less executor, takes the GoldItems fence lock in Exclusive mode, and checks the session,
 * its change-tracking baseline and every line against dbo.GoldItems. It then updates the session
 * and inserts one approval record. The first batch needs the fence lock role created by
 * GoldItemsWriteFenceSql, so that installer must run first. A trigger on sessions rejects status
 * changes into or out of 1 by other users, and the runtime role is denied updating the status and
 * total columns.
 */
namespace ZalvoFen.Persistence.Services;
/// <summary>
/// The SQL spells principal, procedure, resource and role names literally, so renaming a constant
/// here or in GoldItemsWriteFenceSql needs the matching text edited too; only the trigger predicate
/// is interpolated. The approval record table keys on SessionId and throws 51131 on any update or
/// delete, so each session keeps at most one unchangeable record. The scope checks make lines and
/// eligible items one-to-one: undeleted items with LocationStatus 0 or 1 must match the line count,
/// each needs a line, and no GoldItemId may repeat. Example: 3 lines against 4 eligible items
/// throws 51106 SCOPE_CHANGED.
/// </summary>
public static class InventoryAuditApprovalSql
{
    public const string ApproverRole="ZalvoFenInventoryAuditApprover";
    public const string ExecutorUser="ZalvoFenInventoryAuditApprovalExecutor";
    public const string ProcedureName="dbo.CompleteMatchedInventoryAudit";
    /// <summary>
    /// The first batch throws 51120 or 51121 when the audit tables or the fence lock role are
    /// missing, and it creates the user the procedure runs as, so it must precede the procedure.
    /// The session trigger skips the executor, dbo, db_owner and sysadmin. For anyone else it
    /// throws 51130 for an inserted status-1 row, a status change to or from 1, or the deletion of
    /// a status-1 row. Example: another user changing Status from 0 to 1 fails, while editing other
    /// columns of a status-1 row with Status unchanged passes.
    /// </summary>
    public static IReadOnlyList<string> InstallStatements{get;}=[
        """

        IF OBJECT_ID(N'dbo.InventoryAuditSessions',N'U') IS NULL OR OBJECT_ID(N'dbo.InventoryAuditLines',N'U') IS NULL
            THROW 51120,N'INVENTORY_AUDIT_SCHEMA_REQUIRED',1;
        IF DATABASE_PRINCIPAL_ID(N'ZalvoFenGoldItemFenceLock') IS NULL
            THROW 51121,N'GOLDITEMS_FENCE_ROLE_REQUIRED',1;
        IF DATABASE_PRINCIPAL_ID(N'ZalvoFenInventoryAuditApprover') IS NULL
            CREATE ROLE [ZalvoFenInventoryAuditApprover];
        IF DATABASE_PRINCIPAL_ID(N'ZalvoFenInventoryAuditRuntime') IS NULL
            CREATE ROLE [ZalvoFenInventoryAuditRuntime];
        IF DATABASE_PRINCIPAL_ID(N'ZalvoFenInventoryAuditApprovalExecutor') IS NULL
            CREATE USER [ZalvoFenInventoryAuditApprovalExecutor] WITHOUT LOGIN;
        IF OBJECT_ID(N'dbo.InventoryAuditApprovalRecords',N'U') IS NULL
        BEGIN
            CREATE TABLE dbo.InventoryAuditApprovalRecords
            (
                SessionId uniqueidentifier NOT NULL CONSTRAINT PK_InventoryAuditApprovalRecords PRIMARY KEY,
                ApproverEmployeeId uniqueidentifier NOT NULL,
                ApproverUsername nvarchar(256) NOT NULL,
                ApprovedAtUtc datetime2(7) NOT NULL,
                Result nvarchar(32) NOT NULL,
                CONSTRAINT CK_InventoryAuditApprovalRecords_Result CHECK (Result=N'Completed'),
                CONSTRAINT FK_InventoryAuditApprovalRecords_Session FOREIGN KEY (SessionId) REFERENCES dbo.InventoryAuditSessions(Id),
                CONSTRAINT FK_InventoryAuditApprovalRecords_Employee FOREIGN KEY (ApproverEmployeeId) REFERENCES dbo.Employees(Id)
            );
            EXEC(N'CREATE TRIGGER dbo.TR_InventoryAuditApprovalRecords_Immutable ON dbo.InventoryAuditApprovalRecords INSTEAD OF UPDATE,DELETE AS BEGIN THROW 51131,N''INVENTORY_AUDIT_APPROVAL_AUDIT_IMMUTABLE'',1; END;');
        END;
        IF NOT EXISTS
        (
            SELECT 1 FROM sys.database_role_members
            WHERE role_principal_id=DATABASE_PRINCIPAL_ID(N'ZalvoFenGoldItemFenceLock')
              AND member_principal_id=DATABASE_PRINCIPAL_ID(N'ZalvoFenInventoryAuditApprovalExecutor')
        )
            ALTER ROLE [ZalvoFenGoldItemFenceLock] ADD MEMBER [ZalvoFenInventoryAuditApprovalExecutor];
        GRANT SELECT ON OBJECT::dbo.InventoryAuditSessions TO [ZalvoFenInventoryAuditApprovalExecutor];
        GRANT UPDATE (Status,EndDate,TotalExpectedWeight,TotalScannedWeight,TotalItemsExpected,TotalItemsScanned,UpdatedAt)
            ON OBJECT::dbo.InventoryAuditSessions TO [ZalvoFenInventoryAuditApprovalExecutor];
        GRANT SELECT ON OBJECT::dbo.InventoryAuditLines TO [ZalvoFenInventoryAuditApprovalExecutor];
        GRANT SELECT ON OBJECT::dbo.GoldItems TO [ZalvoFenInventoryAuditApprovalExecutor];
        GRANT VIEW CHANGE TRACKING ON OBJECT::dbo.GoldItems TO [ZalvoFenInventoryAuditApprovalExecutor];
        GRANT UPDATE (PieceCount, GrossWeight, NetWeight, LocationStatus, UpdatedAt)
            ON OBJECT::dbo.GoldItems TO [ZalvoFenInventoryAuditApprovalExecutor];
        GRANT SELECT,INSERT ON OBJECT::dbo.InventoryAuditApprovalRecords TO [ZalvoFenInventoryAuditApprovalExecutor];
        DENY UPDATE (Status,EndDate,TotalExpectedWeight,TotalScannedWeight,TotalItemsExpected,TotalItemsScanned)
            ON OBJECT::dbo.InventoryAuditSessions TO [ZalvoFenInventoryAuditRuntime];
        """,
        $$"""

        CREATE OR ALTER PROCEDURE dbo.CompleteMatchedInventoryAudit
            @SessionId uniqueidentifier,
            @ExpectedSessionRowVersion binary(8),
            @ApproverEmployeeId uniqueidentifier=NULL
        WITH EXECUTE AS N'ZalvoFenInventoryAuditApprovalExecutor'
        AS
        BEGIN
            SET NOCOUNT ON;
            SET XACT_ABORT ON;
            SET TRANSACTION ISOLATION LEVEL SERIALIZABLE;

            BEGIN TRY
                BEGIN TRANSACTION;

                DECLARE @LockResult int;
                EXEC @LockResult=sys.sp_getapplock
                    @Resource=N'ZalvoFen:GoldItems:InventoryAudit',
                    @LockMode=N'Exclusive',
                    @LockOwner=N'Transaction',
                    @LockTimeout=5000,
                    @DbPrincipal=N'ZalvoFenGoldItemFenceLock';
                IF @LockResult < 0
                    THROW 51109,N'INVENTORY_AUDIT_APPROVAL_LOCK_FAILED',1;
                IF NOT ({{GoldItemsWriteFenceSql.RequiredActiveTriggersPredicate}})
                    THROW 51110,N'INVENTORY_AUDIT_GOLDITEMS_FENCE_TRIGGERS_UNAVAILABLE',1;

                DECLARE @Status int, @SnapshotVersion int, @Baseline bigint, @BaselineObjectId int,
                    @BaselineDatabaseId int, @SessionRowVersion binary(8), @LineCount int,
                    @CurrentDatabaseId int=DB_ID(), @GoldItemsObjectId int=OBJECT_ID(N'dbo.GoldItems'),
                    @CurrentVersion bigint=CHANGE_TRACKING_CURRENT_VERSION(),
                    @MinimumVersion bigint=CHANGE_TRACKING_MIN_VALID_VERSION(OBJECT_ID(N'dbo.GoldItems')),
                    @ExpectedWeight decimal(18,3), @ScannedWeight decimal(18,3),
                    @ExpectedPieces int, @ScannedPieces int, @ApproverUsername nvarchar(256), @ApprovedAtUtc datetime2(7);

                SELECT @Status=Status, @SnapshotVersion=SnapshotVersion,
                    @Baseline=StartChangeTrackingVersion, @BaselineObjectId=StartGoldItemsObjectId,
                    @BaselineDatabaseId=StartDatabaseId, @SessionRowVersion=RowVersion
                FROM dbo.InventoryAuditSessions WITH (UPDLOCK,HOLDLOCK)
                WHERE Id=@SessionId AND IsDeleted=0;

                IF @Status IS NULL
                    THROW 51100,N'INVENTORY_AUDIT_SESSION_NOT_FOUND',1;
                IF @Status<>0
                    THROW 51101,N'INVENTORY_AUDIT_SESSION_NOT_OPEN',1;
                IF @ExpectedSessionRowVersion IS NULL OR @SessionRowVersion<>@ExpectedSessionRowVersion
                    THROW 51107,N'INVENTORY_AUDIT_SESSION_REVISION_STALE',1;
                IF @SnapshotVersion<2 OR @Baseline IS NULL OR @BaselineObjectId IS NULL OR @BaselineDatabaseId IS NULL
                    THROW 51102,N'INVENTORY_AUDIT_SNAPSHOT_UNTRUSTED',1;
                IF @CurrentDatabaseId IS NULL OR @CurrentDatabaseId<>@BaselineDatabaseId
                   OR @GoldItemsObjectId IS NULL OR @GoldItemsObjectId<>@BaselineObjectId
                   OR @CurrentVersion IS NULL OR @MinimumVersion IS NULL OR @MinimumVersion>@Baseline
                   OR @CurrentVersion<@Baseline
                    THROW 51103,N'INVENTORY_AUDIT_CHANGE_TRACKING_INVALID',1;
                IF NOT EXISTS
                (
                    SELECT 1 FROM sys.change_tracking_databases
                    WHERE database_id=@CurrentDatabaseId AND retention_period>=30
                      AND retention_period_units_desc=N'DAYS' AND is_auto_cleanup_on=1
                )
                    THROW 51103,N'INVENTORY_AUDIT_CHANGE_TRACKING_RETENTION_INVALID',1;

                IF EXISTS (SELECT 1 FROM CHANGETABLE(CHANGES dbo.GoldItems,@Baseline) AS changes)
                    THROW 51106,N'INVENTORY_AUDIT_STOCK_CHANGED_SINCE_BASELINE',1;

                SELECT @LineCount=COUNT(*),
                    @ExpectedWeight=COALESCE(SUM(ExpectedWeight),0),
                    @ScannedWeight=COALESCE(SUM(ScannedWeight),0),
                    @ExpectedPieces=COALESCE(SUM(ExpectedPieces),0),
                    @ScannedPieces=COALESCE(SUM(ScannedPieces),0)
                FROM dbo.InventoryAuditLines WITH (HOLDLOCK)
                WHERE AuditSessionId=@SessionId AND IsDeleted=0;

                IF @LineCount IS NULL OR @LineCount=0
                    THROW 51104,N'INVENTORY_AUDIT_EMPTY_SCOPE_NOT_APPROVABLE',1;

                IF EXISTS
                (
                    SELECT l.Id
                    FROM dbo.InventoryAuditLines AS l WITH (HOLDLOCK)
                    LEFT JOIN dbo.GoldItems AS g WITH (HOLDLOCK) ON g.Id=l.GoldItemId
                    WHERE l.AuditSessionId=@SessionId AND l.IsDeleted=0
                      AND (l.IsAddedAfterSnapshot IS NULL OR l.IsAddedAfterSnapshot<>0
                        OR l.SnapshotNetWeight IS NULL OR l.SnapshotPurchasePrice IS NULL
                OR l.SnapshotLocationStatus IS NULL OR l.SnapshotRowVersion IS NULL OR l.IsWeightMeasured IS NULL
                        OR l.Status<>1 OR l.ScannedPieces<>l.ExpectedPieces
                        OR l.ScannedWeight<>l.ExpectedWeight
                        OR (l.IsBulkItem=1 AND l.IsWeightMeasured=1 AND ABS(l.ScannedWeight-l.ExpectedWeight)>0.1)
                        OR g.Id IS NULL OR g.IsDeleted<>0 OR g.LocationStatus NOT IN (0,1)
                        OR g.RowVersion<>l.SnapshotRowVersion
                        OR ISNULL(g.Barcode,N'')<>ISNULL(l.ItemBarcode,N'') OR g.IsBulkItem<>l.IsBulkItem
                        OR g.GrossWeight<>l.ExpectedWeight OR g.NetWeight<>l.SnapshotNetWeight
                        OR g.PurchasePrice<>l.SnapshotPurchasePrice
                        OR g.LocationStatus<>l.SnapshotLocationStatus
                        OR g.Karat<>l.Karat OR g.Purity<>l.Purity
                        OR (l.IsBulkItem=1 AND g.PieceCount<>l.ExpectedPieces)
                        OR (l.IsBulkItem=0 AND (g.PieceCount<>1 OR l.ExpectedPieces<>1)))
                )
                    THROW 51105,N'INVENTORY_AUDIT_LINES_NOT_EXACTLY_MATCHED',1;

                IF EXISTS
                (
                    SELECT 1 FROM dbo.InventoryAuditLines
                    WHERE AuditSessionId=@SessionId AND IsDeleted=0
                    GROUP BY GoldItemId HAVING COUNT(*)<>1
                )
                    THROW 51105,N'INVENTORY_AUDIT_DUPLICATE_SNAPSHOT_LINE',1;

                IF (SELECT COUNT(*) FROM dbo.GoldItems WITH (HOLDLOCK)
                    WHERE IsDeleted=0 AND LocationStatus IN (0,1))<>@LineCount
                    THROW 51106,N'INVENTORY_AUDIT_SCOPE_CHANGED',1;

                IF EXISTS
                (
                    SELECT 1 FROM dbo.GoldItems AS g WITH (HOLDLOCK)
                    WHERE g.IsDeleted=0 AND g.LocationStatus IN (0,1)
                      AND NOT EXISTS (SELECT 1 FROM dbo.InventoryAuditLines AS l
                          WHERE l.AuditSessionId=@SessionId AND l.IsDeleted=0 AND l.GoldItemId=g.Id)
                )
                    THROW 51106,N'INVENTORY_AUDIT_SCOPE_HAS_UNSNAPSHOTTED_ITEM',1;

                SELECT @ApproverUsername=e.Username
                FROM dbo.Employees AS e WITH (UPDLOCK,HOLDLOCK)
                WHERE e.Id=@ApproverEmployeeId AND e.IsActive=1 AND e.IsDeleted=0
                  AND e.JobRole IN (N'Admin',N'System Admin',N'مدير النظام');
                IF @ApproverUsername IS NULL
                    THROW 51111,N'INVENTORY_AUDIT_APPROVER_EMPLOYEE_INVALID',1;

                UPDATE dbo.InventoryAuditSessions
                SET Status=1, EndDate=SYSUTCDATETIME(),
                    TotalExpectedWeight=@ExpectedWeight, TotalScannedWeight=@ScannedWeight,
                    TotalItemsExpected=@ExpectedPieces, TotalItemsScanned=@ScannedPieces,
                    UpdatedAt=SYSUTCDATETIME()
                WHERE Id=@SessionId AND Status=0 AND RowVersion=@ExpectedSessionRowVersion AND IsDeleted=0;

                IF @@ROWCOUNT<>1
                    THROW 51107,N'INVENTORY_AUDIT_SESSION_REVISION_STALE',1;

                SET @ApprovedAtUtc=SYSUTCDATETIME();
                INSERT dbo.InventoryAuditApprovalRecords(SessionId,ApproverEmployeeId,ApproverUsername,ApprovedAtUtc,Result)
                    VALUES(@SessionId,@ApproverEmployeeId,@ApproverUsername,@ApprovedAtUtc,N'Completed');

                COMMIT TRANSACTION;
                SELECT CONVERT(bit,1) AS Completed;
            END TRY
            BEGIN CATCH
                IF XACT_STATE()<>0 ROLLBACK TRANSACTION;
                THROW;
            END CATCH
        END;
        """,
        """

        CREATE OR ALTER TRIGGER dbo.TR_InventoryAuditSessions_ApprovalBoundary
        ON dbo.InventoryAuditSessions
        AFTER INSERT, UPDATE, DELETE
        AS
        BEGIN
            SET NOCOUNT ON;
            IF USER_NAME()=N'ZalvoFenInventoryAuditApprovalExecutor'
               OR USER_NAME()=N'dbo'
               OR IS_MEMBER(N'db_owner')=1
               OR IS_SRVROLEMEMBER(N'sysadmin')=1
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
                THROW 51130,N'INVENTORY_AUDIT_COMPLETION_REQUIRES_PROTECTED_PROCEDURE',1;
        END;
        """,
        "GRANT EXECUTE ON OBJECT::dbo.CompleteMatchedInventoryAudit TO [ZalvoFenInventoryAuditApprover];"];
}
