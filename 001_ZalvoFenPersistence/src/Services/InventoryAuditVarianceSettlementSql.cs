namespace ZalvoFen.Persistence.Services;

/// <summary>
/// Holds the SQL Server script for settling inventory-audit shortages. The settlement procedure
/// closes an open audit session by writing off every line still in Status 0 as a missing single
/// piece, sets that line's gold item to LocationStatus 5, and marks the line Status 2. It then
/// posts a balanced journal entry and writes settlement record and detail rows that the triggers
/// block from being updated or deleted. Everything runs in one serializable transaction under an
/// exclusive application lock with a 5000 ms timeout, so any failed check rolls back all changes
/// and rethrows its numbered error.
/// </summary>
public static class InventoryAuditVarianceSettlementSql
{
    /// <summary>
    /// Must match the name in the CREATE OR ALTER PROCEDURE statement of InstallStatements. Callers
    /// pass the session id, the session row version they read, a line id that must be an undeleted
    /// Status 0 line of that session, a non-blank reason, a non-empty settlement id, and an active
    /// approver with an admin job role. The procedure settles all Status 0 lines, not only the
    /// named one. For example, two missing pieces priced 1,500,000 and 750,000 give TotalAmountIQD
    /// 2,250,000 and four journal lines: each piece debits account 5600 and credits 1300 with its
    /// price and net weight.
    /// </summary>
    public const string ProcedureName = "dbo.SettleIndividualInventoryAuditShortages";

    /// <summary>
    /// Each string runs as its own batch, in list order, because CREATE OR ALTER PROCEDURE must
    /// begin a batch and the last GRANT EXECUTE needs both procedures to exist. The first batch
    /// throws 51220 unless the six core tables exist. It creates the record and detail tables only
    /// when they are absent, adds the approver columns and employee foreign key if they are
    /// missing, and installs triggers that reject UPDATE and DELETE with 51219. Because of these
    /// existence checks, rerunning the list keeps existing tables and rows instead of recreating
    /// them.
    /// </summary>
    public static IReadOnlyList<string> InstallStatements { get; } = new[]
    {
        """

IF OBJECT_ID(N'dbo.InventoryAuditSessions',N'U') IS NULL OR OBJECT_ID(N'dbo.InventoryAuditLines',N'U') IS NULL
   OR OBJECT_ID(N'dbo.GoldItems',N'U') IS NULL OR OBJECT_ID(N'dbo.ChartOfAccounts',N'U') IS NULL
   OR OBJECT_ID(N'dbo.JournalEntries',N'U') IS NULL OR OBJECT_ID(N'dbo.JournalEntryLines',N'U') IS NULL
    THROW 51220,N'INVENTORY_AUDIT_SETTLEMENT_SCHEMA_REQUIRED',1;
IF OBJECT_ID(N'dbo.InventoryAuditSettlementRecords',N'U') IS NULL
BEGIN
    CREATE TABLE dbo.InventoryAuditSettlementRecords
    (
        SettlementId uniqueidentifier NOT NULL CONSTRAINT PK_InventoryAuditSettlementRecords PRIMARY KEY,
        SessionId uniqueidentifier NOT NULL,
        JournalEntryId uniqueidentifier NOT NULL,
        ApproverLogin nvarchar(128) NOT NULL,
        ApproverEmployeeId uniqueidentifier NULL,
        ApproverUsername nvarchar(256) NULL,
        Reason nvarchar(500) NOT NULL,
        TotalAmountIQD decimal(18,2) NOT NULL,
        CreatedAt datetime2 NOT NULL,
        CONSTRAINT UQ_InventoryAuditSettlementRecords_Session UNIQUE(SessionId),
        CONSTRAINT UQ_InventoryAuditSettlementRecords_Journal UNIQUE(JournalEntryId),
        CONSTRAINT FK_InventoryAuditSettlementRecords_Session FOREIGN KEY(SessionId) REFERENCES dbo.InventoryAuditSessions(Id),
        CONSTRAINT FK_InventoryAuditSettlementRecords_Journal FOREIGN KEY(JournalEntryId) REFERENCES dbo.JournalEntries(Id)
    );
END;
IF COL_LENGTH(N'dbo.InventoryAuditSettlementRecords',N'ApproverEmployeeId') IS NULL
    ALTER TABLE dbo.InventoryAuditSettlementRecords ADD ApproverEmployeeId uniqueidentifier NULL;
IF COL_LENGTH(N'dbo.InventoryAuditSettlementRecords',N'ApproverUsername') IS NULL
    ALTER TABLE dbo.InventoryAuditSettlementRecords ADD ApproverUsername nvarchar(256) NULL;
IF NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE parent_object_id=OBJECT_ID(N'dbo.InventoryAuditSettlementRecords') AND name=N'FK_InventoryAuditSettlementRecords_Employee')
    ALTER TABLE dbo.InventoryAuditSettlementRecords WITH CHECK ADD CONSTRAINT FK_InventoryAuditSettlementRecords_Employee
        FOREIGN KEY(ApproverEmployeeId) REFERENCES dbo.Employees(Id);
IF OBJECT_ID(N'dbo.InventoryAuditSettlementDetails',N'U') IS NULL
BEGIN
    CREATE TABLE dbo.InventoryAuditSettlementDetails
    (
        Id uniqueidentifier NOT NULL CONSTRAINT PK_InventoryAuditSettlementDetails PRIMARY KEY,
        SettlementId uniqueidentifier NOT NULL,
        AuditLineId uniqueidentifier NOT NULL,
        GoldItemId uniqueidentifier NOT NULL,
        Barcode nvarchar(50) NOT NULL,
        ExpectedPieces int NOT NULL,
        ActualPieces int NOT NULL,
        MissingNetWeight decimal(18,3) NOT NULL,
        BookValueIQD decimal(18,2) NOT NULL,
        Reason nvarchar(500) NOT NULL,
        CreatedAt datetime2 NOT NULL,
        CONSTRAINT UQ_InventoryAuditSettlementDetails_Line UNIQUE(SettlementId,AuditLineId),
        CONSTRAINT FK_InventoryAuditSettlementDetails_Record FOREIGN KEY(SettlementId) REFERENCES dbo.InventoryAuditSettlementRecords(SettlementId)
    );
END;
IF OBJECT_ID(N'dbo.TR_InventoryAuditSettlementRecords_Immutable',N'TR') IS NULL
EXEC(N'CREATE TRIGGER dbo.TR_InventoryAuditSettlementRecords_Immutable ON dbo.InventoryAuditSettlementRecords INSTEAD OF UPDATE,DELETE AS BEGIN THROW 51219,N''INVENTORY_AUDIT_SETTLEMENT_AUDIT_IMMUTABLE'',1; END;');
IF OBJECT_ID(N'dbo.TR_InventoryAuditSettlementDetails_Immutable',N'TR') IS NULL
EXEC(N'CREATE TRIGGER dbo.TR_InventoryAuditSettlementDetails_Immutable ON dbo.InventoryAuditSettlementDetails INSTEAD OF UPDATE,DELETE AS BEGIN THROW 51219,N''INVENTORY_AUDIT_SETTLEMENT_AUDIT_IMMUTABLE'',1; END;');
GRANT SELECT,INSERT ON OBJECT::dbo.InventoryAuditSettlementRecords TO [ZalvoFenInventoryAuditApprovalExecutor];
GRANT SELECT,INSERT ON OBJECT::dbo.InventoryAuditSettlementDetails TO [ZalvoFenInventoryAuditApprovalExecutor];
GRANT UPDATE (Status,UpdatedAt) ON OBJECT::dbo.InventoryAuditLines TO [ZalvoFenInventoryAuditApprovalExecutor];
GRANT SELECT ON OBJECT::dbo.ChartOfAccounts TO [ZalvoFenInventoryAuditApprovalExecutor];
GRANT UPDATE (LocationStatus,UpdatedAt) ON OBJECT::dbo.GoldItems TO [ZalvoFenInventoryAuditApprovalExecutor];
GRANT INSERT ON OBJECT::dbo.JournalEntries TO [ZalvoFenInventoryAuditApprovalExecutor];
GRANT INSERT ON OBJECT::dbo.JournalEntryLines TO [ZalvoFenInventoryAuditApprovalExecutor];
""",
        """

CREATE OR ALTER PROCEDURE dbo.SettleIndividualInventoryAuditShortages
    @SessionId uniqueidentifier,
    @ExpectedSessionRowVersion binary(8),
    @MissingLineId uniqueidentifier,
    @SettlementId uniqueidentifier,
    @Reason nvarchar(500),
    @ApproverEmployeeId uniqueidentifier=NULL
WITH EXECUTE AS N'ZalvoFenInventoryAuditApprovalExecutor'
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL SERIALIZABLE;
    BEGIN TRY
        BEGIN TRANSACTION;
        IF @SettlementId IS NULL OR @SettlementId='00000000-0000-0000-0000-000000000000'
           OR NULLIF(LTRIM(RTRIM(@Reason)),N'') IS NULL OR LEN(@Reason)>500
            THROW 51200,N'INVENTORY_AUDIT_SETTLEMENT_REQUEST_INVALID',1;

        DECLARE @LockResult int;
        EXEC @LockResult=sys.sp_getapplock
            @Resource=N'ZalvoFen:GoldItems:InventoryAudit',@LockMode=N'Exclusive',
            @LockOwner=N'Transaction',@LockTimeout=5000,@DbPrincipal=N'ZalvoFenGoldItemFenceLock';
        IF @LockResult<0 THROW 51201,N'INVENTORY_AUDIT_SETTLEMENT_LOCK_FAILED',1;
        IF NOT ((SELECT COUNT(*) FROM sys.triggers AS triggerInfo
        WHERE triggerInfo.parent_id=OBJECT_ID(N'dbo.GoldItems') AND triggerInfo.parent_class=1
          AND triggerInfo.is_disabled=0 AND triggerInfo.is_instead_of_trigger=1
          AND triggerInfo.name IN (N'TR_GoldItems_Fence_Insert',N'TR_GoldItems_Fence_Update',N'TR_GoldItems_Fence_Delete'))=3
        AND OBJECT_ID(N'dbo.GoldItems',N'U') IS NOT NULL)
            THROW 51211,N'INVENTORY_AUDIT_GOLDITEMS_FENCE_TRIGGERS_UNAVAILABLE',1;

        DECLARE @Status int,@SnapshotVersion int,@Baseline bigint,@BaselineObjectId int,@BaselineDatabaseId int,
            @SessionRowVersion binary(8),@CurrentVersion bigint=CHANGE_TRACKING_CURRENT_VERSION(),
            @MinimumVersion bigint=CHANGE_TRACKING_MIN_VALID_VERSION(OBJECT_ID(N'dbo.GoldItems')),
            @SessionNumber nvarchar(50),@ExpectedWeight decimal(18,3),@ScannedWeight decimal(18,3),
            @ExpectedPieces int,@ScannedPieces int,@LineCount int,@VarianceCount int,
            @InventoryAccount uniqueidentifier,@LossAccount uniqueidentifier,@InventoryAccountCount int,@LossAccountCount int,
            @JournalId uniqueidentifier=NEWID(),
            @Now datetime2=SYSUTCDATETIME(),@TotalAmount decimal(18,2),@ApproverUsername nvarchar(256);

        SELECT @Status=Status,@SnapshotVersion=SnapshotVersion,@Baseline=StartChangeTrackingVersion,
            @BaselineObjectId=StartGoldItemsObjectId,@BaselineDatabaseId=StartDatabaseId,
            @SessionRowVersion=RowVersion,@SessionNumber=SessionNumber
        FROM dbo.InventoryAuditSessions WITH(UPDLOCK,HOLDLOCK) WHERE Id=@SessionId AND IsDeleted=0;
        IF @Status IS NULL OR @Status<>0 THROW 51202,N'INVENTORY_AUDIT_SETTLEMENT_SESSION_NOT_OPEN',1;
        SELECT @ApproverUsername=e.Username FROM dbo.Employees e WITH(UPDLOCK,HOLDLOCK)
        WHERE e.Id=@ApproverEmployeeId AND e.IsActive=1 AND e.IsDeleted=0
          AND e.JobRole IN(N'Admin',N'System Admin',N'مدير النظام');
        IF @ApproverUsername IS NULL THROW 51212,N'INVENTORY_AUDIT_SETTLEMENT_APPROVER_INVALID',1;
        IF @ExpectedSessionRowVersion IS NULL OR @SessionRowVersion<>@ExpectedSessionRowVersion
            THROW 51203,N'INVENTORY_AUDIT_SETTLEMENT_SESSION_REVISION_STALE',1;
        IF @SnapshotVersion<2 OR @Baseline IS NULL OR @BaselineObjectId IS NULL OR @BaselineDatabaseId IS NULL
            THROW 51204,N'INVENTORY_AUDIT_SETTLEMENT_SNAPSHOT_UNTRUSTED',1;
        IF DB_ID()<>@BaselineDatabaseId OR OBJECT_ID(N'dbo.GoldItems')<>@BaselineObjectId
           OR @CurrentVersion IS NULL OR @MinimumVersion IS NULL OR @MinimumVersion>@Baseline OR @CurrentVersion<@Baseline
           OR NOT EXISTS(SELECT 1 FROM sys.change_tracking_databases WHERE database_id=DB_ID()
                AND retention_period>=30 AND retention_period_units_desc=N'DAYS' AND is_auto_cleanup_on=1)
            THROW 51205,N'INVENTORY_AUDIT_SETTLEMENT_CHANGE_TRACKING_INVALID',1;
        IF EXISTS(SELECT 1 FROM CHANGETABLE(CHANGES dbo.GoldItems,@Baseline) AS changes)
            THROW 51206,N'INVENTORY_AUDIT_SETTLEMENT_STOCK_CHANGED',1;

        SELECT @LineCount=COUNT(*),@ExpectedWeight=COALESCE(SUM(ExpectedWeight),0),
            @ScannedWeight=COALESCE(SUM(ScannedWeight),0),@ExpectedPieces=COALESCE(SUM(ExpectedPieces),0),
            @ScannedPieces=COALESCE(SUM(ScannedPieces),0),
            @VarianceCount=SUM(CASE WHEN Status<>1 THEN 1 ELSE 0 END)
        FROM dbo.InventoryAuditLines WITH(HOLDLOCK)
        WHERE AuditSessionId=@SessionId AND IsDeleted=0;
        IF @LineCount IS NULL OR @LineCount=0 OR @VarianceCount=0
            THROW 51207,N'INVENTORY_AUDIT_SETTLEMENT_NO_SUPPORTED_VARIANCE',1;
        IF NOT EXISTS(SELECT 1 FROM dbo.InventoryAuditLines WHERE AuditSessionId=@SessionId AND IsDeleted=0 AND Id=@MissingLineId AND Status=0)
            THROW 51208,N'INVENTORY_AUDIT_SETTLEMENT_VARIANCE_UNSUPPORTED_OR_STALE',1;
        IF EXISTS
        (
            SELECT 1 FROM dbo.InventoryAuditLines l WITH(HOLDLOCK)
            LEFT JOIN dbo.GoldItems g WITH(UPDLOCK,HOLDLOCK) ON g.Id=l.GoldItemId
            WHERE l.AuditSessionId=@SessionId AND l.IsDeleted=0 AND
            (ISNULL(l.IsAddedAfterSnapshot,1)<>0 OR l.SnapshotRowVersion IS NULL OR l.SnapshotNetWeight IS NULL
             OR l.SnapshotPurchasePrice IS NULL OR l.SnapshotLocationStatus IS NULL OR l.IsWeightMeasured IS NULL
             OR g.Id IS NULL OR g.IsDeleted<>0 OR g.RowVersion<>l.SnapshotRowVersion
             OR g.LocationStatus<>l.SnapshotLocationStatus OR g.LocationStatus NOT IN (0,1)
             OR g.Barcode<>l.ItemBarcode OR g.IsBulkItem<>l.IsBulkItem OR g.GrossWeight<>l.ExpectedWeight
             OR g.NetWeight<>l.SnapshotNetWeight OR g.PurchasePrice<>l.SnapshotPurchasePrice
             OR g.Karat<>l.Karat OR g.Purity<>l.Purity
             OR (l.Status=1 AND (l.ScannedPieces<>l.ExpectedPieces OR l.ScannedWeight<>l.ExpectedWeight))
             OR (l.Status<>1 AND (l.Status<>0 OR l.IsBulkItem<>0 OR l.ExpectedPieces<>1
                 OR l.ScannedPieces<>0 OR l.SnapshotPurchasePrice<=0 OR l.SnapshotNetWeight<=0))
             OR (l.Status=1 AND (l.ScannedPieces<>l.ExpectedPieces OR l.ScannedWeight<>l.ExpectedWeight))
             OR l.Id IS NULL)
        ) THROW 51208,N'INVENTORY_AUDIT_SETTLEMENT_VARIANCE_UNSUPPORTED_OR_STALE',1;

        IF (SELECT COUNT(*) FROM dbo.GoldItems WITH(HOLDLOCK) WHERE IsDeleted=0 AND LocationStatus IN (0,1))<>@LineCount
            THROW 51206,N'INVENTORY_AUDIT_SETTLEMENT_SCOPE_CHANGED',1;
        IF EXISTS(SELECT 1 FROM dbo.GoldItems g WITH(HOLDLOCK) WHERE g.IsDeleted=0 AND g.LocationStatus IN (0,1)
            AND NOT EXISTS(SELECT 1 FROM dbo.InventoryAuditLines l WHERE l.AuditSessionId=@SessionId AND l.GoldItemId=g.Id AND l.IsDeleted=0))
            THROW 51206,N'INVENTORY_AUDIT_SETTLEMENT_SCOPE_CHANGED',1;
        IF EXISTS(SELECT 1 FROM dbo.InventoryAuditSettlementRecords WITH(UPDLOCK,HOLDLOCK) WHERE SessionId=@SessionId OR SettlementId=@SettlementId)
            THROW 51209,N'INVENTORY_AUDIT_SETTLEMENT_ALREADY_POSTED',1;

        SELECT @InventoryAccountCount=COUNT(*),@InventoryAccount=MAX(Id) FROM dbo.ChartOfAccounts WHERE AccountCode=N'1300' AND IsDeleted=0 AND AccountType=1;
        SELECT @LossAccountCount=COUNT(*),@LossAccount=MAX(Id) FROM dbo.ChartOfAccounts WHERE AccountCode=N'5600' AND IsDeleted=0 AND AccountType=5;
        IF @InventoryAccount IS NULL OR @LossAccount IS NULL OR @InventoryAccountCount<>1 OR @LossAccountCount<>1
            THROW 51210,N'INVENTORY_AUDIT_SETTLEMENT_ACCOUNTS_UNAVAILABLE',1;

        SELECT @TotalAmount=SUM(SnapshotPurchasePrice) FROM dbo.InventoryAuditLines
        WHERE AuditSessionId=@SessionId AND IsDeleted=0 AND Status=0;
        IF @TotalAmount IS NULL OR @TotalAmount<=0 THROW 51210,N'INVENTORY_AUDIT_SETTLEMENT_VALUE_INVALID',1;

        UPDATE g SET LocationStatus=5,UpdatedAt=@Now
        FROM dbo.GoldItems g JOIN dbo.InventoryAuditLines l ON l.GoldItemId=g.Id
        WHERE l.AuditSessionId=@SessionId AND l.IsDeleted=0 AND l.Status=0;
        IF @@ROWCOUNT<>@VarianceCount THROW 51208,N'INVENTORY_AUDIT_SETTLEMENT_VARIANCE_UNSUPPORTED_OR_STALE',1;

        UPDATE dbo.InventoryAuditLines SET Status=2,UpdatedAt=@Now
        WHERE AuditSessionId=@SessionId AND Status=0 AND IsDeleted=0;
        IF @@ROWCOUNT<>@VarianceCount THROW 51203,N'INVENTORY_AUDIT_SETTLEMENT_SESSION_REVISION_STALE',1;

        INSERT dbo.JournalEntries(Id,EntryNumber,EntryDate,ReferenceNumber,Description,Source,CreatedAt,IsDeleted)
        VALUES(@JournalId,CONCAT(N'IA-',REPLACE(CONVERT(nvarchar(36),@SettlementId),N'-',N'')),@Now,@SessionNumber,
            CONCAT(N'تسوية نقص جرد — جلسة ',@SessionNumber),N'InventoryAudit',@Now,0);

        INSERT dbo.JournalEntryLines(Id,JournalEntryId,AccountId,DebitIQD,CreditIQD,DebitUSD,CreditUSD,DebitEUR,CreditEUR,
            DebitGold,CreditGold,Karat,Purity,Description,EntityId,CreatedAt,IsDeleted)
        SELECT NEWID(),@JournalId,@LossAccount,l.SnapshotPurchasePrice,0,0,0,0,0,l.SnapshotNetWeight,0,l.Karat,l.Purity,
            CONCAT(N'خسارة نقص قطعة جرد ',l.ItemBarcode),l.GoldItemId,@Now,0
        FROM dbo.InventoryAuditLines l WHERE l.AuditSessionId=@SessionId AND l.IsDeleted=0 AND l.Status=2
        UNION ALL
        SELECT NEWID(),@JournalId,@InventoryAccount,0,l.SnapshotPurchasePrice,0,0,0,0,0,l.SnapshotNetWeight,l.Karat,l.Purity,
            CONCAT(N'إخراج قيمة قطعة مفقودة من مخزون الذهب ',l.ItemBarcode),l.GoldItemId,@Now,0
        FROM dbo.InventoryAuditLines l WHERE l.AuditSessionId=@SessionId AND l.IsDeleted=0 AND l.Status=2;
        IF @@ROWCOUNT<>@VarianceCount*2 THROW 51210,N'INVENTORY_AUDIT_SETTLEMENT_JOURNAL_INCOMPLETE',1;
        IF EXISTS
        (
            SELECT 1 FROM dbo.JournalEntryLines WHERE JournalEntryId=@JournalId
            GROUP BY JournalEntryId
            HAVING SUM(DebitIQD)<>SUM(CreditIQD)
                OR ROUND(SUM(DebitGold*Purity/1000.0),3)<>ROUND(SUM(CreditGold*Purity/1000.0),3)
                OR SUM(DebitUSD)<>SUM(CreditUSD) OR SUM(DebitEUR)<>SUM(CreditEUR)
        ) THROW 51210,N'INVENTORY_AUDIT_SETTLEMENT_JOURNAL_UNBALANCED',1;

        INSERT dbo.InventoryAuditSettlementRecords(SettlementId,SessionId,JournalEntryId,ApproverLogin,ApproverEmployeeId,ApproverUsername,Reason,TotalAmountIQD,CreatedAt)
            VALUES(@SettlementId,@SessionId,@JournalId,ORIGINAL_LOGIN(),@ApproverEmployeeId,@ApproverUsername,LTRIM(RTRIM(@Reason)),@TotalAmount,@Now);
        INSERT dbo.InventoryAuditSettlementDetails(Id,SettlementId,AuditLineId,GoldItemId,Barcode,ExpectedPieces,ActualPieces,MissingNetWeight,BookValueIQD,Reason,CreatedAt)
        SELECT NEWID(),@SettlementId,l.Id,l.GoldItemId,l.ItemBarcode,l.ExpectedPieces,0,
            l.SnapshotNetWeight,l.SnapshotPurchasePrice,
            CONCAT(N'نقص قطعة فردية؛ العيار ',l.Karat,N'، النقاوة ',l.Purity,N'؛ ',LTRIM(RTRIM(@Reason))),@Now
        FROM dbo.InventoryAuditLines l WHERE l.AuditSessionId=@SessionId AND l.IsDeleted=0 AND l.Status=2;
        IF @@ROWCOUNT<>@VarianceCount THROW 51210,N'INVENTORY_AUDIT_SETTLEMENT_DETAIL_INCOMPLETE',1;

        UPDATE dbo.InventoryAuditSessions SET Status=1,EndDate=@Now,TotalExpectedWeight=@ExpectedWeight,
            TotalScannedWeight=@ScannedWeight,TotalItemsExpected=@ExpectedPieces,TotalItemsScanned=@ScannedPieces,UpdatedAt=@Now
        WHERE Id=@SessionId AND Status=0 AND RowVersion=@ExpectedSessionRowVersion AND IsDeleted=0;
        IF @@ROWCOUNT<>1 THROW 51203,N'INVENTORY_AUDIT_SETTLEMENT_SESSION_REVISION_STALE',1;

        COMMIT TRANSACTION;
        SELECT @SettlementId AS SettlementId,@JournalId AS JournalEntryId,@TotalAmount AS TotalAmountIQD;
    END TRY
    BEGIN CATCH
        IF XACT_STATE()<>0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END;
""",
        """
CREATE OR ALTER PROCEDURE dbo.ReadInventoryAuditSettlement
    @SessionId uniqueidentifier,
    @SettlementId uniqueidentifier
WITH EXECUTE AS N'ZalvoFenInventoryAuditApprovalExecutor'
AS
BEGIN
    SET NOCOUNT ON;
    SELECT SettlementId,SessionId,JournalEntryId,TotalAmountIQD
    FROM dbo.InventoryAuditSettlementRecords
    WHERE SessionId=@SessionId AND SettlementId=@SettlementId;
END;
""",
        "GRANT EXECUTE ON OBJECT::dbo.SettleIndividualInventoryAuditShortages TO [ZalvoFenInventoryAuditApprover]; GRANT EXECUTE ON OBJECT::dbo.ReadInventoryAuditSettlement TO [ZalvoFenInventoryAuditApprover];"
    };
}
