/*
 * Holds the T-SQL text and deployed names for two stored procedures and one trigger on
 * dbo.GoldItems. Apply closes an audit session whose snapshot still matches stock, lowers piece
 * counts for lines scanned short, opens tray shortage rows and posts a journal for qualifying
 * single items. Recover later returns some or all of a tray shortage to its item. Both procedures
 * take the same exclusive transaction-owned application lock, and the Guard trigger skips its
 * check while that lock is held. Outside that lock, Guard blocks deleting or revaluing items with
 * an open shortage, and Apply refuses to run unless Guard is deployed and enabled.
 */
namespace ZalvoFen.Persistence.Services
{
    /// <summary>
    /// One transaction-owned procedure closes the inventory-audit session, writes the audit-only
    /// stock correction, and creates the separate recoverable gold-tray receivable.
    /// </summary>
    internal static class InventoryAuditStockSyncSql
    {
        /// <summary>
        /// Name under which Apply deploys the stock-sync procedure. The same name is written
        /// literally inside Apply's CREATE OR ALTER text, so a rename must change both places.
        /// </summary>
        internal const string ApplyName = "dbo.SynchronizeInventoryAuditStock";
        /// <summary>
        /// Name of the tray-recovery procedure. It is repeated literally in Recover's CREATE OR
        /// ALTER text and must stay equal to it.
        /// </summary>
        internal const string RecoverName = "dbo.RestoreInventoryAuditTrayShortage";
        /// <summary>
        /// Name of the valuation trigger created by Guard. AcquireFence looks this trigger up by
        /// name and throws 51403 when it is absent or disabled, so deploy Guard before Apply is
        /// called.
        /// </summary>
        internal const string GuardName = "dbo.TR_GoldItems_PendingTrayValuation";
        private const string RequireOperator = @"
DECLARE @Username nvarchar(256);
SELECT @Username=Username FROM dbo.SystemUsers WITH(HOLDLOCK)
WHERE Id=@OperatorUserId AND IsActive=1 AND IsDeleted=0;
IF @Username IS NULL THROW 51400,N'INVENTORY_AUDIT_STOCK_SYNC_OPERATOR_INVALID',1;
";
        internal static string Apply => $@"
CREATE OR ALTER PROCEDURE dbo.SynchronizeInventoryAuditStock
    @SessionId uniqueidentifier,@Revision binary(8),@OperatorUserId uniqueidentifier,
    @OperationId uniqueidentifier,@Archive nvarchar(max)
WITH EXECUTE AS N'ZalvoFenInventoryAuditApprovalExecutor'
AS
BEGIN
    SET NOCOUNT ON;SET XACT_ABORT ON;SET TRANSACTION ISOLATION LEVEL SERIALIZABLE;
    BEGIN TRY
        BEGIN TRANSACTION;
        {AcquireFence}
        {RequireOperator}
        IF @OperationId IS NULL OR ISNULL(ISJSON(@Archive),0)<>1
            THROW 51402,N'INVENTORY_AUDIT_STOCK_SYNC_STALE',1;

        DECLARE @Baseline bigint,@ObjectId int,@DatabaseId int,@SessionNumber nvarchar(50),
            @MinVersion bigint=CHANGE_TRACKING_MIN_VALID_VERSION(OBJECT_ID(N'dbo.GoldItems')),
            @CurrentVersion bigint=CHANGE_TRACKING_CURRENT_VERSION();
        SELECT @Baseline=StartChangeTrackingVersion,@ObjectId=StartGoldItemsObjectId,
            @DatabaseId=StartDatabaseId,@SessionNumber=SessionNumber
        FROM dbo.InventoryAuditSessions WITH(UPDLOCK,HOLDLOCK)
        WHERE Id=@SessionId AND RowVersion=@Revision AND Status IN (0,3) AND SnapshotVersion>=2 AND IsDeleted=0;
        IF @SessionNumber IS NULL THROW 51402,N'INVENTORY_AUDIT_STOCK_SYNC_STALE',1;
        IF @Baseline IS NULL OR @ObjectId IS NULL OR @DatabaseId IS NULL OR @DatabaseId<>DB_ID()
            OR @ObjectId<>OBJECT_ID(N'dbo.GoldItems') OR @MinVersion IS NULL OR @CurrentVersion IS NULL
            OR @MinVersion>@Baseline OR @CurrentVersion<@Baseline
            OR NOT EXISTS(SELECT 1 FROM sys.change_tracking_databases WHERE database_id=DB_ID()
                AND retention_period>=30 AND retention_period_units_desc=N'DAYS' AND is_auto_cleanup_on=1)
            THROW 51403,N'INVENTORY_AUDIT_STOCK_SYNC_UNTRUSTED',1;
        IF EXISTS(SELECT 1 FROM CHANGETABLE(CHANGES dbo.GoldItems,@Baseline) AS changes)
            THROW 51403,N'INVENTORY_AUDIT_STOCK_SYNC_UNTRUSTED',1;

        IF NOT EXISTS(SELECT 1 FROM dbo.InventoryAuditLines WHERE AuditSessionId=@SessionId AND IsDeleted=0 AND IsAddedAfterSnapshot=0)
            OR EXISTS(SELECT 1 FROM dbo.InventoryAuditLines WHERE AuditSessionId=@SessionId AND IsDeleted=0
                GROUP BY GoldItemId HAVING COUNT(*)<>1)
            OR EXISTS(SELECT 1 FROM dbo.GoldItems g WITH(HOLDLOCK) WHERE g.IsDeleted=0 AND g.LocationStatus IN(0,1)
                AND NOT EXISTS(SELECT 1 FROM dbo.InventoryAuditLines l WHERE l.AuditSessionId=@SessionId
                    AND l.GoldItemId=g.Id AND l.IsDeleted=0 AND l.IsAddedAfterSnapshot=0))
            THROW 51403,N'INVENTORY_AUDIT_STOCK_SYNC_UNTRUSTED',1;

        IF EXISTS(
            SELECT 1 FROM dbo.InventoryAuditLines l
            LEFT JOIN dbo.GoldItems g WITH(UPDLOCK,HOLDLOCK) ON g.Id=l.GoldItemId
            WHERE l.AuditSessionId=@SessionId AND l.IsDeleted=0 AND ISNULL(l.IsAddedAfterSnapshot,0)=0
              AND (l.IsAddedAfterSnapshot IS NULL OR l.SnapshotRowVersion IS NULL OR (l.Status<>0 AND l.IsWeightMeasured IS NULL)
                OR l.SnapshotNetWeight IS NULL OR l.SnapshotPurchasePrice IS NULL OR l.SnapshotLocationStatus IS NULL
                OR g.Id IS NULL OR g.IsDeleted=1 OR g.LocationStatus NOT IN(0,1)
                OR g.RowVersion<>l.SnapshotRowVersion OR g.LocationStatus<>l.SnapshotLocationStatus
                OR g.Barcode COLLATE Latin1_General_100_BIN2<>l.ItemBarcode COLLATE Latin1_General_100_BIN2
                OR g.IsBulkItem<>l.IsBulkItem
                OR (l.IsBulkItem=1 AND (g.PieceCount<>l.ExpectedPieces OR l.ExpectedPieces<0))
                OR (l.IsBulkItem=0 AND (l.ExpectedPieces<>1 OR g.PieceCount NOT IN(0,1)))
                OR g.GrossWeight<>l.ExpectedWeight OR g.NetWeight<>l.SnapshotNetWeight
                OR g.PurchasePrice<>l.SnapshotPurchasePrice OR g.Karat<>l.Karat OR g.Purity<>l.Purity
                OR l.ScannedPieces<0 OR l.ScannedPieces>l.ExpectedPieces
                OR (l.Status=0 AND l.ScannedPieces<>0)
                OR (l.Status<>0 AND (l.ScannedItemRowVersion IS NULL OR l.ScannedItemRowVersion<>g.RowVersion))
                OR (l.ScannedPieces<l.ExpectedPieces AND l.Status NOT IN(0,4,5))))
            THROW 51403,N'INVENTORY_AUDIT_STOCK_SYNC_UNTRUSTED',1;

        DECLARE @Now datetime2=SYSUTCDATETIME(),@AppliedPieces int,@PendingPieces int,
            @UnappliedLines int,@JournalId uniqueidentifier,@Amount decimal(18,2),
            @InventoryAccount uniqueidentifier,@LossAccount uniqueidentifier;
        -- The Baghdad business day starts at 04:00 local, which is 01:00 UTC.
        DECLARE @BusinessDayStart datetime2=DATEADD(hour,1,CONVERT(datetime2,CONVERT(date,DATEADD(hour,-1,@Now))));
        IF EXISTS(SELECT 1 FROM dbo.DailyClosures WITH(HOLDLOCK) WHERE IsDeleted=0
            AND ClosureDate>=@BusinessDayStart AND ClosureDate<DATEADD(day,1,@BusinessDayStart))
            THROW 51407,N'INVENTORY_AUDIT_STOCK_SYNC_DAY_CLOSED',1;

        SELECT @InventoryAccount=MAX(Id) FROM dbo.ChartOfAccounts WHERE AccountCode=N'1300' AND IsDeleted=0
            AND AccountType=1 HAVING COUNT(*)=1;
        SELECT @LossAccount=MAX(Id) FROM dbo.ChartOfAccounts WHERE AccountCode=N'5600' AND IsDeleted=0
            AND AccountType=5 HAVING COUNT(*)=1;

        DECLARE @Shortages TABLE(LineId uniqueidentifier PRIMARY KEY,GoldItemId uniqueidentifier UNIQUE,
            MissingPieces int,ActualPieces int,IsTray bit,CanPost bit);
        INSERT @Shortages
        SELECT Id,GoldItemId,ExpectedPieces-ScannedPieces,ScannedPieces,IsBulkItem,
            CASE WHEN IsBulkItem=0 AND SnapshotNetWeight>0 AND SnapshotPurchasePrice>0
                AND @InventoryAccount IS NOT NULL AND @LossAccount IS NOT NULL THEN 1 ELSE 0 END
        FROM dbo.InventoryAuditLines WHERE AuditSessionId=@SessionId AND IsDeleted=0
            AND IsAddedAfterSnapshot=0 AND ScannedPieces<ExpectedPieces;
        SELECT @AppliedPieces=COALESCE(SUM(MissingPieces),0),
            @PendingPieces=COALESCE(SUM(CASE WHEN CanPost=0 THEN MissingPieces ELSE 0 END),0) FROM @Shortages;
        SELECT @UnappliedLines=COUNT(*) FROM dbo.InventoryAuditLines l
        WHERE l.AuditSessionId=@SessionId AND l.IsDeleted=0 AND (l.IsAddedAfterSnapshot=1 OR l.Status<>1)
            AND NOT EXISTS(SELECT 1 FROM @Shortages n WHERE n.LineId=l.Id);
        IF @AppliedPieces=0 THROW 51404,N'INVENTORY_AUDIT_STOCK_SYNC_NO_ELIGIBLE_SHORTAGE',1;

        UPDATE g SET PieceCount=CASE WHEN n.IsTray=1 THEN n.ActualPieces ELSE 1 END,
            LocationStatus=CASE WHEN n.ActualPieces=0 THEN 5 ELSE g.LocationStatus END,UpdatedAt=@Now
        FROM dbo.GoldItems g JOIN @Shortages n ON n.GoldItemId=g.Id;
        IF @@ROWCOUNT<>(SELECT COUNT(*) FROM @Shortages) THROW 51403,N'INVENTORY_AUDIT_STOCK_SYNC_UNTRUSTED',1;

        INSERT dbo.InventoryAuditTrayShortages(AuditLineId,GoldItemId,MissingPieces)
            SELECT LineId,GoldItemId,MissingPieces FROM @Shortages WHERE IsTray=1;
        UPDATE l SET Status=2,UpdatedAt=@Now
        FROM dbo.InventoryAuditLines l JOIN @Shortages n ON n.LineId=l.Id;

        SELECT @Amount=SUM(l.SnapshotPurchasePrice) FROM @Shortages n
        JOIN dbo.InventoryAuditLines l ON l.Id=n.LineId WHERE n.CanPost=1;
        IF @Amount IS NOT NULL
        BEGIN
            SET @JournalId=NEWID();
            INSERT dbo.JournalEntries(Id,EntryNumber,EntryDate,ReferenceNumber,Description,Source,CreatedAt,IsDeleted)
            VALUES(@JournalId,CONCAT(N'IA-',REPLACE(CONVERT(nvarchar(36),@OperationId),N'-',N'')),@Now,
                @SessionNumber,CONCAT(N'تسوية نقص جرد — جلسة ',@SessionNumber),N'InventoryAudit',@Now,0);
            INSERT dbo.JournalEntryLines(Id,JournalEntryId,AccountId,DebitIQD,CreditIQD,DebitUSD,CreditUSD,
                DebitEUR,CreditEUR,DebitGold,CreditGold,Karat,Purity,Description,EntityId,CreatedAt,IsDeleted)
            SELECT NEWID(),@JournalId,v.AccountId,
                CASE WHEN v.IsDebit=1 THEN l.SnapshotPurchasePrice ELSE 0 END,
                CASE WHEN v.IsDebit=0 THEN l.SnapshotPurchasePrice ELSE 0 END,0,0,0,0,
                CASE WHEN v.IsDebit=1 THEN l.SnapshotNetWeight ELSE 0 END,
                CASE WHEN v.IsDebit=0 THEN l.SnapshotNetWeight ELSE 0 END,l.Karat,l.Purity,
                CONCAT(N'نقص جرد ',l.ItemBarcode),l.GoldItemId,@Now,0
            FROM @Shortages n JOIN dbo.InventoryAuditLines l ON l.Id=n.LineId
            CROSS JOIN (VALUES(@LossAccount,1),(@InventoryAccount,0)) v(AccountId,IsDebit) WHERE n.CanPost=1;
            INSERT dbo.InventoryAuditSettlementRecords(SettlementId,SessionId,JournalEntryId,ApproverLogin,
                ApproverUsername,Reason,TotalAmountIQD,CreatedAt,OperatorUserId)
            VALUES(@OperationId,@SessionId,@JournalId,ORIGINAL_LOGIN(),@Username,N'إنهاء الجرد وتحديث المخزون',
                @Amount,@Now,@OperatorUserId);
            INSERT dbo.InventoryAuditSettlementDetails(Id,SettlementId,AuditLineId,GoldItemId,Barcode,
                ExpectedPieces,ActualPieces,MissingNetWeight,BookValueIQD,Reason,CreatedAt)
            SELECT NEWID(),@OperationId,l.Id,l.GoldItemId,l.ItemBarcode,l.ExpectedPieces,0,l.SnapshotNetWeight,
                l.SnapshotPurchasePrice,N'نقص قطعة فردية مثبتة في لقطة الجرد',@Now
            FROM @Shortages n JOIN dbo.InventoryAuditLines l ON l.Id=n.LineId WHERE n.CanPost=1;
        END;

        UPDATE s SET Status=1,EndDate=CASE WHEN s.Status=3 THEN s.EndDate ELSE @Now END,UpdatedAt=@Now,TotalItemsExpected=t.ExpectedPieces,
            TotalItemsScanned=t.ScannedPieces,TotalExpectedWeight=t.ExpectedWeight,TotalScannedWeight=t.ScannedWeight
        FROM dbo.InventoryAuditSessions s CROSS APPLY(
            SELECT SUM(ExpectedPieces) ExpectedPieces,SUM(ScannedPieces) ScannedPieces,
                SUM(ExpectedWeight) ExpectedWeight,
                SUM(CASE WHEN IsWeightMeasured=1 THEN ScannedWeight ELSE 0 END) ScannedWeight
            FROM dbo.InventoryAuditLines WHERE AuditSessionId=@SessionId AND IsDeleted=0 AND IsAddedAfterSnapshot=0
        ) t WHERE s.Id=@SessionId AND s.Status IN (0,3) AND s.RowVersion=@Revision;
        IF @@ROWCOUNT<>1 THROW 51402,N'INVENTORY_AUDIT_STOCK_SYNC_STALE',1;

        INSERT dbo.InventoryAuditApprovalRecords(SessionId,ApproverEmployeeId,ApproverUsername,ApprovedAtUtc,Result,OperatorUserId)
        VALUES(@SessionId,NULL,@Username,@Now,N'Completed',@OperatorUserId);
        SET @Archive=JSON_MODIFY(JSON_MODIFY(JSON_MODIFY(@Archive,N'$.AccountingPendingPieces',@PendingPieces),
            N'$.UnappliedLines',@UnappliedLines),N'$.PostingAccountsAvailable',
            CONVERT(bit,CASE WHEN @InventoryAccount IS NOT NULL AND @LossAccount IS NOT NULL THEN 1 ELSE 0 END));
        INSERT dbo.AuditLogs(Id,UserId,TableName,ActionType,OldValues,NewValues,CreatedAt,IsDeleted)
        VALUES(@OperationId,@Username,N'InventoryAuditSessions',N'InventoryAuditCountClosedWithDifferences',
            LOWER(CONVERT(nvarchar(36),@SessionId)),@Archive,@Now,0);

        COMMIT TRANSACTION;SELECT @AppliedPieces,@PendingPieces,@UnappliedLines;
    END TRY
    BEGIN CATCH
        IF XACT_STATE()<>0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END;
";
        internal static string Recover => @"CREATE OR ALTER PROCEDURE dbo.RestoreInventoryAuditTrayShortage
    @AuditLineId uniqueidentifier,@Revision binary(8),@OperatorUserId uniqueidentifier,
    @PiecesToRestore int = NULL,
    @WeightToRestore decimal(18,3) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL SERIALIZABLE;
    BEGIN TRY
        BEGIN TRANSACTION;
        DECLARE @LockResult int = 0;
        EXEC @LockResult = sys.sp_getapplock @Resource = N'ZalvoFen:GoldItems:InventoryAudit', @LockMode = N'Exclusive',
            @LockOwner = N'Transaction', @LockTimeout = 5000, @DbPrincipal = N'ZalvoFenGoldItemFenceLock';
        IF @LockResult < 0 THROW 51401,N'INVENTORY_AUDIT_STOCK_SYNC_LOCK_FAILED',1;

        DECLARE @Username nvarchar(256);
        SELECT @Username = Username FROM dbo.SystemUsers WITH(HOLDLOCK)
        WHERE Id = @OperatorUserId AND IsActive = 1 AND IsDeleted = 0;
        IF @Username IS NULL THROW 51400,N'INVENTORY_AUDIT_STOCK_SYNC_OPERATOR_INVALID',1;

        DECLARE @GoldItemId uniqueidentifier,@CurrentMissingPieces int,@CurrentMissingWeight decimal(18,3),
            @OriginalLocation int,@OriginalMissingPieces int,@OriginalMissingWeight decimal(18,3),
            @OriginalExpectedWeight decimal(18,3),@OriginalSnapshotNetWeight decimal(18,3),
            @PiecesActual int,@WeightActual decimal(18,3),@NetWeightActual decimal(18,3),
            @Now datetime2=SYSUTCDATETIME();
        SELECT @GoldItemId=n.GoldItemId,
            @CurrentMissingPieces=n.MissingPieces,
            @CurrentMissingWeight=ISNULL(n.MissingWeight, ROUND(l.ExpectedWeight - l.ScannedWeight, 3)),
            @OriginalLocation=ISNULL(l.SnapshotLocationStatus, 0),
            @OriginalMissingPieces=(l.ExpectedPieces - l.ScannedPieces),
            @OriginalMissingWeight=ROUND(l.ExpectedWeight - l.ScannedWeight, 3),
            @OriginalExpectedWeight=l.ExpectedWeight,
            @OriginalSnapshotNetWeight=ISNULL(l.SnapshotNetWeight, l.ExpectedWeight)
        FROM dbo.InventoryAuditTrayShortages n WITH(UPDLOCK,HOLDLOCK)
        JOIN dbo.InventoryAuditLines l ON l.Id=n.AuditLineId
        JOIN dbo.GoldItems g WITH(UPDLOCK,HOLDLOCK) ON g.Id=n.GoldItemId
        WHERE n.AuditLineId=@AuditLineId AND n.RecoveredAt IS NULL AND g.IsDeleted=0 AND g.IsBulkItem=1 AND g.RowVersion=@Revision
            AND g.Barcode COLLATE Latin1_General_100_BIN2=l.ItemBarcode COLLATE Latin1_General_100_BIN2;
        IF @GoldItemId IS NULL THROW 51405,N'INVENTORY_AUDIT_TRAY_RECOVERY_STALE',1;

        IF @PiecesToRestore IS NULL OR @PiecesToRestore <= 0 OR @PiecesToRestore >= @CurrentMissingPieces
            SET @PiecesActual = @CurrentMissingPieces;
        ELSE
            SET @PiecesActual = @PiecesToRestore;

        IF @WeightToRestore IS NOT NULL AND @WeightToRestore > 0 AND @WeightToRestore <= @CurrentMissingWeight
            SET @WeightActual = @WeightToRestore;
        ELSE IF @PiecesActual >= @CurrentMissingPieces
            SET @WeightActual = @CurrentMissingWeight;
        ELSE
            SET @WeightActual = ROUND(@CurrentMissingWeight * (CAST(@PiecesActual AS decimal(18,3)) / @CurrentMissingPieces), 3);

        DECLARE @NetRatio decimal(18,6) = CASE WHEN @OriginalExpectedWeight > 0 THEN @OriginalSnapshotNetWeight / @OriginalExpectedWeight ELSE 1 END;
        SET @NetWeightActual = ROUND(@WeightActual * @NetRatio, 3);

        UPDATE dbo.GoldItems SET PieceCount=PieceCount+@PiecesActual,
            GrossWeight=GrossWeight+CASE WHEN @WeightActual>0 THEN @WeightActual ELSE 0 END,
            NetWeight=NetWeight+CASE WHEN @NetWeightActual>0 THEN @NetWeightActual ELSE 0 END,
            LocationStatus=CASE WHEN LocationStatus=5 THEN @OriginalLocation ELSE LocationStatus END,UpdatedAt=@Now
        WHERE Id=@GoldItemId;

        IF @PiecesActual >= @CurrentMissingPieces
        BEGIN
            UPDATE dbo.InventoryAuditTrayShortages
            SET MissingPieces=0, MissingWeight=0, RecoveredAt=@Now,RecoveredByUserId=@OperatorUserId,RecoveredByUsername=@Username
            WHERE AuditLineId=@AuditLineId AND RecoveredAt IS NULL;
        END
        ELSE
        BEGIN
            UPDATE dbo.InventoryAuditTrayShortages
            SET MissingPieces = MissingPieces - @PiecesActual,
                MissingWeight = CASE WHEN @CurrentMissingWeight > @WeightActual THEN @CurrentMissingWeight - @WeightActual ELSE 0 END
            WHERE AuditLineId=@AuditLineId AND RecoveredAt IS NULL;
        END;

        COMMIT TRANSACTION;
        SELECT @PiecesActual;
    END TRY
    BEGIN CATCH
        IF XACT_STATE()<>0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END;";
        /// <summary>
        /// When the writing transaction holds the fence lock exclusively, as Apply and Recover do,
        /// the trigger returns without checking. Any error from that probe is swallowed by the
        /// empty CATCH, so the check below still runs. Otherwise the write fails with 51406 if a
        /// touched item has an open tray shortage and the item was hard- or soft-deleted, or its
        /// purchase price, weights, stone cost or labor cost changed. Piece count and location
        /// changes pass, so stock can still move while the shortage awaits valuation.
        /// </summary>
        internal static string Guard => @"
CREATE OR ALTER TRIGGER dbo.TR_GoldItems_PendingTrayValuation ON dbo.GoldItems AFTER UPDATE, DELETE
AS
BEGIN
    SET NOCOUNT ON;
    -- GoldItems' INSTEAD OF triggers execute the underlying write under the fence executor.
    BEGIN TRY
        IF @@TRANCOUNT > 0 AND APPLOCK_MODE(N'ZalvoFenGoldItemFenceLock',N'ZalvoFen:GoldItems:InventoryAudit',N'Transaction')=N'Exclusive' RETURN;
    END TRY
    BEGIN CATCH
    END CATCH;
    IF EXISTS(SELECT 1 FROM deleted d
        LEFT JOIN inserted i ON i.Id=d.Id
        JOIN dbo.InventoryAuditTrayShortages n ON n.GoldItemId=d.Id
        WHERE n.RecoveredAt IS NULL AND (i.Id IS NULL OR i.IsDeleted=1
            OR i.PurchasePrice<>d.PurchasePrice OR i.GrossWeight<>d.GrossWeight
            OR i.NetWeight<>d.NetWeight OR i.StoneCost<>d.StoneCost OR i.LaborCost<>d.LaborCost))
        THROW 51406,N'INVENTORY_AUDIT_TRAY_VALUATION_PENDING',1;
END;
";
        private static string AcquireFence => @"
DECLARE @LockResult int;
EXEC @LockResult=sys.sp_getapplock @Resource=N'ZalvoFen:GoldItems:InventoryAudit',@LockMode=N'Exclusive',
    @LockOwner=N'Transaction',@LockTimeout=5000,@DbPrincipal=N'ZalvoFenGoldItemFenceLock';
IF @LockResult<0 THROW 51401,N'INVENTORY_AUDIT_STOCK_SYNC_LOCK_FAILED',1;
IF NOT ((SELECT COUNT(*) FROM sys.triggers AS triggerInfo
        WHERE triggerInfo.parent_id=OBJECT_ID(N'dbo.GoldItems') AND triggerInfo.parent_class=1
          AND triggerInfo.is_disabled=0 AND triggerInfo.is_instead_of_trigger=1
          AND triggerInfo.name IN (N'TR_GoldItems_Fence_Insert',N'TR_GoldItems_Fence_Update',N'TR_GoldItems_Fence_Delete'))=3
        AND OBJECT_ID(N'dbo.GoldItems',N'U') IS NOT NULL)
    OR NOT EXISTS(SELECT 1 FROM sys.triggers WHERE object_id=OBJECT_ID(N'dbo.TR_GoldItems_PendingTrayValuation')
        AND is_disabled=0 AND parent_id=OBJECT_ID(N'dbo.GoldItems'))
    THROW 51403,N'INVENTORY_AUDIT_STOCK_SYNC_UNTRUSTED',1;
";
    }
}
