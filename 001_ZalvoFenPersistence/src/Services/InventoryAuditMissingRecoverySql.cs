/*
 * Installs and names the SQL Server objects that return a gold item from an inventory audit's
 * missing state. The first batch requires the audit, item and journal tables, creates an
 * insert-only recovery table whose trigger rejects updates and deletes, and grants the executor
 * role narrow rights. Two procedures run as that role: one reads a candidate for review, the other
 * restores the item's location status and, where a settled loss exists, posts a reversing journal
 * entry. A third reads a stored recovery, and the last batch grants execute on all three to the
 * approver role.
 */
using Microsoft.Data.SqlClient;

namespace ZalvoFen.Persistence.Services;

/// <summary>
/// Static and stateless: it exposes two constants and one immutable list, so it needs no setup. The
/// procedure names in the constants must match the names created by the install list. If one
/// changes without the other, calling a procedure by that name finds no such object.
/// </summary>
public static class InventoryAuditMissingRecoverySql
{
    /// <summary>
    /// Read-only review step. It throws 51310 unless GoldItems has exactly three enabled INSTEAD OF
    /// triggers with the fence names. It then counts item rows with LocationStatus 5, the caller's
    /// row version, a binary-collation barcode match and equal gross weight, joined to an
    /// unrecovered Status 2 audit line whose snapshot fields equal the item's. Any count but one
    /// throws 51302, so two open lines for the same item give 2 and fail. Journal lines for the
    /// item under an InventoryAudit entry with no matching settlement throw 51304. The result row
    /// prefers lines with settlement details, then the latest session end date.
    /// </summary>
    public const string ReviewProcedure = "dbo.ReadInventoryAuditMissingRecoveryCandidate";
    /// <summary>
    /// Restore step, run in one serializable transaction with XACT_ABORT, so any THROW rolls back
    /// all work. Checks run in this order: request validation, an exclusive app lock waiting up to
    /// 5000 ms, the fence triggers, RecoveryId replay, then revalidation of the row version and
    /// audit line under UPDLOCK and HOLDLOCK. With a settlement, the original journal must hold
    /// exactly two lines for the item at BookValue and NetWeight. Example: 250000.00 and 10.500
    /// posts entry IR- plus the RecoveryId's 32 hex digits, debiting the 1300 account and crediting
    /// the 5600 account. Without a settlement, any InventoryAudit-like journal source throws 51304.
    /// </summary>
    public const string RestoreProcedure = "dbo.RestoreMissingInventoryAuditItem";

    /// <summary>
    /// Each string is its own batch because CREATE OR ALTER PROCEDURE must begin a batch. The final
    /// GRANT batch names the procedures, so the entries must run in list order. The first batch can
    /// run again: the table and trigger are created only when absent, and granting an existing
    /// permission succeeds. The UNIQUE constraint on AuditLineId allows one recovery per audit
    /// line, backing the procedures' NOT EXISTS filters. In the restore, BookValue falls back to
    /// the line's snapshot purchase price when no settlement detail exists. The GoldItems update
    /// repeats the row-version guard, and the recovery row is inserted before commit, so the
    /// closing SELECT runs only after success. The result procedure returns a row only when
    /// RecoveryId and GoldItemId both match.
    /// </summary>
    public static IReadOnlyList<string> InstallStatements { get; } =
    [
        """
        IF OBJECT_ID(N'dbo.InventoryAuditSettlementDetails',N'U') IS NULL OR OBJECT_ID(N'dbo.InventoryAuditSessions',N'U') IS NULL
           OR OBJECT_ID(N'dbo.InventoryAuditLines',N'U') IS NULL OR OBJECT_ID(N'dbo.GoldItems',N'U') IS NULL
           OR OBJECT_ID(N'dbo.JournalEntries',N'U') IS NULL OR OBJECT_ID(N'dbo.JournalEntryLines',N'U') IS NULL
            THROW 51300,N'INVENTORY_AUDIT_MISSING_RECOVERY_SCHEMA_REQUIRED',1;
        IF OBJECT_ID(N'dbo.InventoryAuditMissingRecoveryRecords',N'U') IS NULL
        BEGIN
            CREATE TABLE dbo.InventoryAuditMissingRecoveryRecords
            (
                RecoveryId uniqueidentifier NOT NULL CONSTRAINT PK_InventoryAuditMissingRecoveryRecords PRIMARY KEY,
                GoldItemId uniqueidentifier NOT NULL,
                AuditLineId uniqueidentifier NOT NULL,
                OriginalSettlementId uniqueidentifier NULL,
                OriginalJournalEntryId uniqueidentifier NULL,
                RecoveryJournalEntryId uniqueidentifier NULL,
                RestoredLocationStatus int NOT NULL,
                Barcode nvarchar(50) NOT NULL,
                MeasuredGrossWeight decimal(18,3) NOT NULL,
                BookValueIQD decimal(18,2) NOT NULL,
                ReversedPriorLoss bit NOT NULL,
                ApproverLogin nvarchar(128) NOT NULL,
                Reason nvarchar(500) NOT NULL,
                CreatedAt datetime2 NOT NULL,
                CONSTRAINT UQ_InventoryAuditMissingRecoveryRecords_AuditLine UNIQUE(AuditLineId),
                CONSTRAINT UQ_InventoryAuditMissingRecoveryRecords_Journal UNIQUE(RecoveryJournalEntryId),
                CONSTRAINT FK_InventoryAuditMissingRecoveryRecords_AuditLine FOREIGN KEY(AuditLineId) REFERENCES dbo.InventoryAuditLines(Id),
                CONSTRAINT FK_InventoryAuditMissingRecoveryRecords_OriginalSettlement FOREIGN KEY(OriginalSettlementId) REFERENCES dbo.InventoryAuditSettlementRecords(SettlementId),
                CONSTRAINT FK_InventoryAuditMissingRecoveryRecords_OriginalJournal FOREIGN KEY(OriginalJournalEntryId) REFERENCES dbo.JournalEntries(Id),
                CONSTRAINT FK_InventoryAuditMissingRecoveryRecords_RecoveryJournal FOREIGN KEY(RecoveryJournalEntryId) REFERENCES dbo.JournalEntries(Id)
            );
        END;
        IF OBJECT_ID(N'dbo.TR_InventoryAuditMissingRecoveryRecords_Immutable',N'TR') IS NULL
        EXEC(N'CREATE TRIGGER dbo.TR_InventoryAuditMissingRecoveryRecords_Immutable ON dbo.InventoryAuditMissingRecoveryRecords INSTEAD OF UPDATE,DELETE AS BEGIN THROW 51301,N''INVENTORY_AUDIT_MISSING_RECOVERY_AUDIT_IMMUTABLE'',1; END;');
        GRANT SELECT,INSERT ON OBJECT::dbo.InventoryAuditMissingRecoveryRecords TO [ZalvoFenInventoryAuditApprovalExecutor];
        GRANT SELECT ON OBJECT::dbo.InventoryAuditSessions TO [ZalvoFenInventoryAuditApprovalExecutor];
        GRANT SELECT ON OBJECT::dbo.InventoryAuditLines TO [ZalvoFenInventoryAuditApprovalExecutor];
        GRANT SELECT ON OBJECT::dbo.InventoryAuditSettlementRecords TO [ZalvoFenInventoryAuditApprovalExecutor];
        GRANT SELECT ON OBJECT::dbo.InventoryAuditSettlementDetails TO [ZalvoFenInventoryAuditApprovalExecutor];
        GRANT SELECT ON OBJECT::dbo.JournalEntries TO [ZalvoFenInventoryAuditApprovalExecutor];
        GRANT SELECT ON OBJECT::dbo.JournalEntryLines TO [ZalvoFenInventoryAuditApprovalExecutor];
        GRANT SELECT ON OBJECT::dbo.ChartOfAccounts TO [ZalvoFenInventoryAuditApprovalExecutor];
        GRANT UPDATE (LocationStatus,UpdatedAt) ON OBJECT::dbo.GoldItems TO [ZalvoFenInventoryAuditApprovalExecutor];
        GRANT INSERT ON OBJECT::dbo.JournalEntries TO [ZalvoFenInventoryAuditApprovalExecutor];
        GRANT INSERT ON OBJECT::dbo.JournalEntryLines TO [ZalvoFenInventoryAuditApprovalExecutor];
        """,
        """
        CREATE OR ALTER PROCEDURE dbo.ReadInventoryAuditMissingRecoveryCandidate
            @GoldItemId uniqueidentifier,
            @ExpectedRowVersion binary(8),
            @Barcode nvarchar(50),
            @MeasuredGrossWeight decimal(18,3)
        WITH EXECUTE AS N'ZalvoFenInventoryAuditApprovalExecutor'
        AS
        BEGIN
            SET NOCOUNT ON;
            IF NOT ((SELECT COUNT(*) FROM sys.triggers AS triggerInfo
                WHERE triggerInfo.parent_id=OBJECT_ID(N'dbo.GoldItems') AND triggerInfo.parent_class=1
                  AND triggerInfo.is_disabled=0 AND triggerInfo.is_instead_of_trigger=1
                  AND triggerInfo.name IN (N'TR_GoldItems_Fence_Insert',N'TR_GoldItems_Fence_Update',N'TR_GoldItems_Fence_Delete'))=3
                AND OBJECT_ID(N'dbo.GoldItems',N'U') IS NOT NULL)
                THROW 51310,N'INVENTORY_AUDIT_GOLDITEMS_FENCE_TRIGGERS_UNAVAILABLE',1;
            DECLARE @Rows int;
            SELECT @Rows=COUNT(*)
            FROM dbo.GoldItems g
            JOIN dbo.InventoryAuditLines l ON l.GoldItemId=g.Id AND l.IsDeleted=0 AND l.Status=2
              AND NOT EXISTS(SELECT 1 FROM dbo.InventoryAuditMissingRecoveryRecords rr WHERE rr.AuditLineId=l.Id)
            WHERE g.Id=@GoldItemId AND g.IsDeleted=0 AND g.LocationStatus=5
              AND g.RowVersion=@ExpectedRowVersion
              AND g.Barcode COLLATE Latin1_General_100_BIN2=@Barcode COLLATE Latin1_General_100_BIN2
              AND g.GrossWeight=@MeasuredGrossWeight AND l.ItemBarcode COLLATE Latin1_General_100_BIN2=g.Barcode COLLATE Latin1_General_100_BIN2
              AND l.ExpectedPieces=1 AND l.IsBulkItem=0 AND l.SnapshotLocationStatus IN (0,1)
              AND l.ExpectedWeight=g.GrossWeight AND l.SnapshotNetWeight=g.NetWeight
              AND l.SnapshotPurchasePrice=g.PurchasePrice AND l.Karat=g.Karat AND l.Purity=g.Purity;
            IF @Rows<>1 THROW 51302,N'INVENTORY_AUDIT_MISSING_RECOVERY_ITEM_UNTRUSTED',1;
            IF EXISTS(SELECT 1 FROM dbo.JournalEntryLines jl JOIN dbo.JournalEntries je ON je.Id=jl.JournalEntryId
                WHERE jl.EntityId=@GoldItemId AND je.Source=N'InventoryAudit'
                AND NOT EXISTS(SELECT 1 FROM dbo.InventoryAuditSettlementDetails d
                    JOIN dbo.InventoryAuditSettlementRecords sr ON sr.SettlementId=d.SettlementId
                    WHERE d.GoldItemId=jl.EntityId AND sr.JournalEntryId=je.Id))
                THROW 51304,N'INVENTORY_AUDIT_MISSING_RECOVERY_FINANCIAL_HISTORY_AMBIGUOUS',1;

            SELECT TOP(1) g.Id AS GoldItemId,g.Barcode,l.SnapshotLocationStatus AS OriginalLocationStatus,
                s.SessionNumber,s.EndDate AS MissingRecordedAt,r.SettlementId AS OriginalSettlementId,
                r.JournalEntryId AS OriginalJournalEntryId,d.BookValueIQD,l.SnapshotNetWeight AS NetWeight,
                l.Karat,l.Purity,COALESCE(d.Reason,N'لا يوجد قيد خسارة موثق مرتبط بهذه القطعة') AS LossReason
            FROM dbo.GoldItems g
            JOIN dbo.InventoryAuditLines l ON l.GoldItemId=g.Id AND l.IsDeleted=0 AND l.Status=2
              AND NOT EXISTS(SELECT 1 FROM dbo.InventoryAuditMissingRecoveryRecords rr WHERE rr.AuditLineId=l.Id)
            JOIN dbo.InventoryAuditSessions s ON s.Id=l.AuditSessionId
            LEFT JOIN dbo.InventoryAuditSettlementDetails d ON d.AuditLineId=l.Id AND d.GoldItemId=g.Id
            LEFT JOIN dbo.InventoryAuditSettlementRecords r ON r.SettlementId=d.SettlementId
            WHERE g.Id=@GoldItemId AND g.RowVersion=@ExpectedRowVersion AND g.LocationStatus=5
            ORDER BY CASE WHEN d.Id IS NULL THEN 1 ELSE 0 END,s.EndDate DESC;
        END;
        """,
        """
        CREATE OR ALTER PROCEDURE dbo.RestoreMissingInventoryAuditItem
            @GoldItemId uniqueidentifier,
            @ExpectedRowVersion binary(8),
            @Barcode nvarchar(50),
            @MeasuredGrossWeight decimal(18,3),
            @RecoveryId uniqueidentifier,
            @Reason nvarchar(500)
        WITH EXECUTE AS N'ZalvoFenInventoryAuditApprovalExecutor'
        AS
        BEGIN
            SET NOCOUNT ON;
            SET XACT_ABORT ON;
            SET TRANSACTION ISOLATION LEVEL SERIALIZABLE;
            BEGIN TRY
                BEGIN TRANSACTION;
                IF @RecoveryId IS NULL OR @RecoveryId='00000000-0000-0000-0000-000000000000'
                   OR NULLIF(LTRIM(RTRIM(@Reason)),N'') IS NULL OR LEN(@Reason)>500
                    THROW 51305,N'INVENTORY_AUDIT_MISSING_RECOVERY_REQUEST_INVALID',1;
                DECLARE @LockResult int;
                EXEC @LockResult=sys.sp_getapplock @Resource=N'ZalvoFen:GoldItems:InventoryAudit',@LockMode=N'Exclusive',
                    @LockOwner=N'Transaction',@LockTimeout=5000,@DbPrincipal=N'ZalvoFenGoldItemFenceLock';
                IF @LockResult<0 THROW 51306,N'INVENTORY_AUDIT_MISSING_RECOVERY_LOCK_FAILED',1;
                IF NOT ((SELECT COUNT(*) FROM sys.triggers AS triggerInfo
                WHERE triggerInfo.parent_id=OBJECT_ID(N'dbo.GoldItems') AND triggerInfo.parent_class=1
                  AND triggerInfo.is_disabled=0 AND triggerInfo.is_instead_of_trigger=1
                  AND triggerInfo.name IN (N'TR_GoldItems_Fence_Insert',N'TR_GoldItems_Fence_Update',N'TR_GoldItems_Fence_Delete'))=3
                AND OBJECT_ID(N'dbo.GoldItems',N'U') IS NOT NULL)
                    THROW 51310,N'INVENTORY_AUDIT_GOLDITEMS_FENCE_TRIGGERS_UNAVAILABLE',1;

                DECLARE @AuditLineId uniqueidentifier,@SessionNumber nvarchar(50),@OriginalLocation int,
                    @OriginalSettlementId uniqueidentifier,@OriginalJournalId uniqueidentifier,@RecoveryJournalId uniqueidentifier=NULL,
                    @InventoryAccount uniqueidentifier,@LossAccount uniqueidentifier,@BookValue decimal(18,2),
                    @NetWeight decimal(18,3),@Karat int,@Purity decimal(18,3),@ItemVersion binary(8),@Now datetime2=SYSUTCDATETIME();
                IF EXISTS(SELECT 1 FROM dbo.InventoryAuditMissingRecoveryRecords WITH(UPDLOCK,HOLDLOCK) WHERE RecoveryId=@RecoveryId)
                    THROW 51303,N'INVENTORY_AUDIT_MISSING_RECOVERY_ALREADY_POSTED',1;

                SELECT @ItemVersion=g.RowVersion FROM dbo.GoldItems g WITH(UPDLOCK,HOLDLOCK)
                WHERE g.Id=@GoldItemId AND g.IsDeleted=0 AND g.LocationStatus=5;
                IF @ItemVersion IS NULL OR @ExpectedRowVersion IS NULL OR @ItemVersion<>@ExpectedRowVersion
                    THROW 51302,N'INVENTORY_AUDIT_MISSING_RECOVERY_ITEM_UNTRUSTED',1;
                SELECT @AuditLineId=l.Id,@SessionNumber=s.SessionNumber,@OriginalLocation=l.SnapshotLocationStatus,
                    @OriginalSettlementId=d.SettlementId,@OriginalJournalId=r.JournalEntryId,@BookValue=COALESCE(d.BookValueIQD,l.SnapshotPurchasePrice),
                    @NetWeight=l.SnapshotNetWeight,@Karat=l.Karat,@Purity=l.Purity
                FROM dbo.InventoryAuditLines l WITH(UPDLOCK,HOLDLOCK)
                JOIN dbo.InventoryAuditSessions s ON s.Id=l.AuditSessionId
                JOIN dbo.GoldItems g ON g.Id=l.GoldItemId
                LEFT JOIN dbo.InventoryAuditSettlementDetails d ON d.AuditLineId=l.Id AND d.GoldItemId=l.GoldItemId
                LEFT JOIN dbo.InventoryAuditSettlementRecords r ON r.SettlementId=d.SettlementId
                WHERE l.GoldItemId=@GoldItemId AND l.Status=2 AND l.IsDeleted=0 AND g.LocationStatus=5
                  AND NOT EXISTS(SELECT 1 FROM dbo.InventoryAuditMissingRecoveryRecords rr WHERE rr.AuditLineId=l.Id)
                  AND l.ExpectedPieces=1 AND l.IsBulkItem=0 AND l.SnapshotLocationStatus IN (0,1)
                  AND l.ItemBarcode COLLATE Latin1_General_100_BIN2=@Barcode COLLATE Latin1_General_100_BIN2
                  AND g.Barcode COLLATE Latin1_General_100_BIN2=@Barcode COLLATE Latin1_General_100_BIN2
                  AND g.GrossWeight=@MeasuredGrossWeight AND l.ExpectedWeight=g.GrossWeight
                  AND l.SnapshotNetWeight=g.NetWeight AND l.SnapshotPurchasePrice=g.PurchasePrice
                  AND (d.Id IS NULL OR d.BookValueIQD=l.SnapshotPurchasePrice)
                  AND l.Karat=g.Karat AND l.Purity=g.Purity AND g.RowVersion=@ExpectedRowVersion;
                IF @AuditLineId IS NULL THROW 51302,N'INVENTORY_AUDIT_MISSING_RECOVERY_ITEM_UNTRUSTED',1;
                IF (SELECT COUNT(*) FROM dbo.InventoryAuditLines l WHERE l.GoldItemId=@GoldItemId AND l.IsDeleted=0 AND l.Status=2
                    AND NOT EXISTS(SELECT 1 FROM dbo.InventoryAuditMissingRecoveryRecords rr WHERE rr.AuditLineId=l.Id))<>1
                    THROW 51307,N'INVENTORY_AUDIT_MISSING_RECOVERY_HISTORY_AMBIGUOUS',1;
                IF EXISTS(SELECT 1 FROM dbo.InventoryAuditMissingRecoveryRecords WITH(UPDLOCK,HOLDLOCK) WHERE AuditLineId=@AuditLineId)
                    THROW 51303,N'INVENTORY_AUDIT_MISSING_RECOVERY_ALREADY_POSTED',1;

                IF @OriginalSettlementId IS NOT NULL
                BEGIN
                    SELECT @InventoryAccount=MAX(CASE WHEN coa.AccountCode=N'1300' THEN jl.AccountId END),
                        @LossAccount=MAX(CASE WHEN coa.AccountCode=N'5600' THEN jl.AccountId END)
                    FROM dbo.JournalEntryLines jl WITH(HOLDLOCK)
                    JOIN dbo.ChartOfAccounts coa ON coa.Id=jl.AccountId
                    WHERE jl.JournalEntryId=@OriginalJournalId AND jl.EntityId=@GoldItemId AND jl.IsDeleted=0;
                    IF @OriginalJournalId IS NULL OR @BookValue<=0 OR @NetWeight<=0 OR @InventoryAccount IS NULL OR @LossAccount IS NULL
                       OR NOT EXISTS(SELECT 1 FROM dbo.JournalEntries WHERE Id=@OriginalJournalId AND Source=N'InventoryAudit' AND IsDeleted=0)
                       OR (SELECT COUNT(*) FROM dbo.JournalEntryLines WHERE JournalEntryId=@OriginalJournalId AND EntityId=@GoldItemId AND IsDeleted=0)<>2
                       OR EXISTS(SELECT 1 FROM dbo.JournalEntryLines WHERE JournalEntryId=@OriginalJournalId AND EntityId=@GoldItemId
                            AND IsDeleted=0 AND ( (AccountId=@LossAccount AND (DebitIQD<>@BookValue OR CreditIQD<>0 OR DebitGold<>@NetWeight OR CreditGold<>0))
                              OR (AccountId=@InventoryAccount AND (CreditIQD<>@BookValue OR DebitIQD<>0 OR CreditGold<>@NetWeight OR DebitGold<>0))
                              OR AccountId NOT IN (@LossAccount,@InventoryAccount)
                              OR DebitUSD<>0 OR CreditUSD<>0 OR DebitEUR<>0 OR CreditEUR<>0 OR Karat<>@Karat OR Purity<>@Purity ))
                        THROW 51308,N'INVENTORY_AUDIT_MISSING_RECOVERY_ORIGINAL_LOSS_INVALID',1;
                    SET @RecoveryJournalId=NEWID();
                    INSERT dbo.JournalEntries(Id,EntryNumber,EntryDate,ReferenceNumber,Description,Source,CreatedAt,IsDeleted)
                    VALUES(@RecoveryJournalId,CONCAT(N'IR-',REPLACE(CONVERT(nvarchar(36),@RecoveryId),N'-',N'')),@Now,@SessionNumber,
                        CONCAT(N'استرجاع قطعة جرد مفقودة — ',@Barcode),N'InventoryAuditRecovery',@Now,0);
                    INSERT dbo.JournalEntryLines(Id,JournalEntryId,AccountId,DebitIQD,CreditIQD,DebitUSD,CreditUSD,DebitEUR,CreditEUR,
                        DebitGold,CreditGold,Karat,Purity,Description,EntityId,CreatedAt,IsDeleted)
                    VALUES(NEWID(),@RecoveryJournalId,@InventoryAccount,@BookValue,0,0,0,0,0,@NetWeight,0,@Karat,@Purity,
                        CONCAT(N'إعادة قيمة قطعة عُثر عليها ',@Barcode),@GoldItemId,@Now,0),
                        (NEWID(),@RecoveryJournalId,@LossAccount,0,@BookValue,0,0,0,0,0,@NetWeight,@Karat,@Purity,
                        CONCAT(N'عكس خسارة الجرد السابقة ',@Barcode),@GoldItemId,@Now,0);
                END
                ELSE IF EXISTS(SELECT 1 FROM dbo.JournalEntryLines jl JOIN dbo.JournalEntries je ON je.Id=jl.JournalEntryId
                    WHERE jl.EntityId=@GoldItemId AND je.Source LIKE N'%InventoryAudit%')
                    THROW 51304,N'INVENTORY_AUDIT_MISSING_RECOVERY_FINANCIAL_HISTORY_AMBIGUOUS',1;

                UPDATE dbo.GoldItems SET LocationStatus=@OriginalLocation,UpdatedAt=@Now
                WHERE Id=@GoldItemId AND LocationStatus=5 AND RowVersion=@ExpectedRowVersion;
                IF @@ROWCOUNT<>1 THROW 51302,N'INVENTORY_AUDIT_MISSING_RECOVERY_ITEM_UNTRUSTED',1;
                INSERT dbo.InventoryAuditMissingRecoveryRecords(RecoveryId,GoldItemId,AuditLineId,OriginalSettlementId,OriginalJournalEntryId,
                    RecoveryJournalEntryId,RestoredLocationStatus,Barcode,MeasuredGrossWeight,BookValueIQD,ReversedPriorLoss,ApproverLogin,Reason,CreatedAt)
                VALUES(@RecoveryId,@GoldItemId,@AuditLineId,@OriginalSettlementId,@OriginalJournalId,@RecoveryJournalId,
                    @OriginalLocation,@Barcode,@MeasuredGrossWeight,@BookValue,CONVERT(bit,CASE WHEN @RecoveryJournalId IS NULL THEN 0 ELSE 1 END),
                    ORIGINAL_LOGIN(),LTRIM(RTRIM(@Reason)),@Now);
                COMMIT TRANSACTION;
                SELECT @RecoveryId AS RecoveryId,@GoldItemId AS GoldItemId,@RecoveryJournalId AS RecoveryJournalEntryId,
                    @BookValue AS AmountIQD,CONVERT(bit,CASE WHEN @RecoveryJournalId IS NULL THEN 0 ELSE 1 END) AS ReversedPriorLoss;
            END TRY
            BEGIN CATCH
                IF XACT_STATE()<>0 ROLLBACK TRANSACTION;
                THROW;
            END CATCH
        END;
        """,
        """
        CREATE OR ALTER PROCEDURE dbo.ReadInventoryAuditMissingRecoveryResult
            @RecoveryId uniqueidentifier,
            @GoldItemId uniqueidentifier
        WITH EXECUTE AS N'ZalvoFenInventoryAuditApprovalExecutor'
        AS
        BEGIN
            SET NOCOUNT ON;
            SELECT RecoveryId,GoldItemId,RecoveryJournalEntryId,BookValueIQD,ReversedPriorLoss
            FROM dbo.InventoryAuditMissingRecoveryRecords WHERE RecoveryId=@RecoveryId AND GoldItemId=@GoldItemId;
        END;
        """,
        """
        GRANT EXECUTE ON OBJECT::dbo.ReadInventoryAuditMissingRecoveryCandidate TO [ZalvoFenInventoryAuditApprover];
        GRANT EXECUTE ON OBJECT::dbo.RestoreMissingInventoryAuditItem TO [ZalvoFenInventoryAuditApprover];
        GRANT EXECUTE ON OBJECT::dbo.ReadInventoryAuditMissingRecoveryResult TO [ZalvoFenInventoryAuditApprover];
        """
    ];
}
