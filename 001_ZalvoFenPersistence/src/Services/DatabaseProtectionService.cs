/*
 * Installs guards in a SQL Server database that reject writes to nine tables, such as Invoices and
 * JournalEntries, in three cases: a schema upgrade is running, an upgrade has failed, or the
 * writing client reports a version below a stored minimum. One static method opens the given
 * connection if needed and cuts an embedded T-SQL script at its GO separator lines. It runs each
 * piece as its own command, then runs each statement from
 * GoldItemsWriteFenceSql.InstallStatements. The triggers read shared state from the
 * DbUpgradeStates table and from the session context keys IsUpgradeRunner and ClientVersion of
 * whichever session writes. The script can be rerun: tables and columns are added only when
 * absent, and the function and triggers use CREATE OR ALTER.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Threading;
using System.Data;
using System.Data.Common;

namespace ZalvoFen.Persistence.Services
{
    /// <summary>
    /// The script creates nine triggers, one each on Invoices, JournalEntries, CustomerLedgers,
    /// GoldItems, InvoicePaymentAllocations, Expenses, PurchaseInvoices, ScrapGoldTransactions and
    /// DailyClosures. All share one body and fire after every insert, update or delete statement,
    /// even one that touches no rows. Checks run in order: any DbUpgradeStates row with
    /// IsUpgradeFailed, then any with IsUpgradeInProgress, each raising unless session key
    /// IsUpgradeRunner is 1. Then, for every session, fn_CompareSemVer(ClientVersion,
    /// MinSupportedClientVersion) below 0 raises INCOMPATIBLE_CLIENT_VERSION. Client '1.2' against
    /// minimum '1.2.0' compares equal and passes. Each failure raises severity 16, naming its code
    /// first, and rolls back the whole enclosing transaction.
    /// </summary>
    public class DatabaseProtectionService
    {
        /// <summary>
        /// Holds GO-separated T-SQL. The first batch only sets QUOTED_IDENTIFIER and ANSI_NULLS,
        /// which SQL Server records with each trigger and function when it is created, so they must
        /// come before the later batches. DbUpgradeStates is created and seeded with one row (both
        /// versions 1.0.0, no upgrade running) only when the table is absent, so reruns add no
        /// rows. The next batch adds the four failure columns to an existing table that lacks them.
        /// fn_CompareSemVer drops a leading v or V and TRY_CASTs up to three dot-separated parts,
        /// counting unparsable parts as 0 and NULL input as equal. For example, 'v1.10' against
        /// '1.9.5' is 1,10,0 versus 1,9,5, so it returns 1.
        /// </summary>
        private const string EmbeddedProtectionSql = """

SET QUOTED_IDENTIFIER ON;
SET ANSI_NULLS ON;
GO

-- 0. Ensure Upgrade Infrastructure Tables Exist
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

    INSERT INTO dbo.DbUpgradeStates (Id, CurrentSchemaVersion, MinSupportedClientVersion, IsUpgradeInProgress, LastUpgradeAt)
    VALUES (NEWID(), '1.0.0', '1.0.0', 0, SYSUTCDATETIME());
END;
GO

IF EXISTS (SELECT * FROM sys.tables WHERE name = 'DbUpgradeStates')
BEGIN
    IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID('dbo.DbUpgradeStates') AND name = 'IsUpgradeFailed')
    BEGIN
        ALTER TABLE dbo.DbUpgradeStates ADD IsUpgradeFailed BIT NOT NULL DEFAULT 0;
    END;
    IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID('dbo.DbUpgradeStates') AND name = 'UpgradeFailureReason')
    BEGIN
        ALTER TABLE dbo.DbUpgradeStates ADD UpgradeFailureReason NVARCHAR(MAX) NULL;
    END;
    IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID('dbo.DbUpgradeStates') AND name = 'FailedAt')
    BEGIN
        ALTER TABLE dbo.DbUpgradeStates ADD FailedAt DATETIME2 NULL;
    END;
    IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID('dbo.DbUpgradeStates') AND name = 'FailedMigrationId')
    BEGIN
        ALTER TABLE dbo.DbUpgradeStates ADD FailedMigrationId NVARCHAR(200) NULL;
    END;
END;
GO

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
END;
GO

-- 1. Semantic Version Comparison Function
CREATE OR ALTER FUNCTION dbo.fn_CompareSemVer
(
    @v1 VARCHAR(50),
    @v2 VARCHAR(50)
)
RETURNS INT
AS
BEGIN
    IF @v1 IS NULL OR @v2 IS NULL RETURN 0;

    SET @v1 = LTRIM(RTRIM(@v1));
    SET @v2 = LTRIM(RTRIM(@v2));
    IF LEFT(@v1, 1) = 'v' OR LEFT(@v1, 1) = 'V' SET @v1 = SUBSTRING(@v1, 2, LEN(@v1));
    IF LEFT(@v2, 1) = 'v' OR LEFT(@v2, 1) = 'V' SET @v2 = SUBSTRING(@v2, 2, LEN(@v2));

    DECLARE @p1_1 INT = 0, @p1_2 INT = 0, @p1_3 INT = 0;
    DECLARE @dot1_1 INT = CHARINDEX('.', @v1);
    DECLARE @dot1_2 INT = CASE WHEN @dot1_1 > 0 THEN CHARINDEX('.', @v1, @dot1_1 + 1) ELSE 0 END;

    IF @dot1_1 > 0
    BEGIN
        SET @p1_1 = TRY_CAST(SUBSTRING(@v1, 1, @dot1_1 - 1) AS INT);
        IF @dot1_2 > 0
        BEGIN
            SET @p1_2 = TRY_CAST(SUBSTRING(@v1, @dot1_1 + 1, @dot1_2 - @dot1_1 - 1) AS INT);
            SET @p1_3 = TRY_CAST(SUBSTRING(@v1, @dot1_2 + 1, 10) AS INT);
        END
        ELSE
        BEGIN
            SET @p1_2 = TRY_CAST(SUBSTRING(@v1, @dot1_1 + 1, 10) AS INT);
        END
    END
    ELSE
    BEGIN
        SET @p1_1 = TRY_CAST(@v1 AS INT);
    END

    DECLARE @p2_1 INT = 0, @p2_2 INT = 0, @p2_3 INT = 0;
    DECLARE @dot2_1 INT = CHARINDEX('.', @v2);
    DECLARE @dot2_2 INT = CASE WHEN @dot2_1 > 0 THEN CHARINDEX('.', @v2, @dot2_1 + 1) ELSE 0 END;

    IF @dot2_1 > 0
    BEGIN
        SET @p2_1 = TRY_CAST(SUBSTRING(@v2, 1, @dot2_1 - 1) AS INT);
        IF @dot2_2 > 0
        BEGIN
            SET @p2_2 = TRY_CAST(SUBSTRING(@v2, @dot2_1 + 1, @dot2_2 - @dot2_1 - 1) AS INT);
            SET @p2_3 = TRY_CAST(SUBSTRING(@v2, @dot2_2 + 1, 10) AS INT);
        END
        ELSE
        BEGIN
            SET @p2_2 = TRY_CAST(SUBSTRING(@v2, @dot2_1 + 1, 10) AS INT);
        END
    END
    ELSE
    BEGIN
        SET @p2_1 = TRY_CAST(@v2 AS INT);
    END

    IF ISNULL(@p1_1, 0) > ISNULL(@p2_1, 0) RETURN 1;
    IF ISNULL(@p1_1, 0) < ISNULL(@p2_1, 0) RETURN -1;

    IF ISNULL(@p1_2, 0) > ISNULL(@p2_2, 0) RETURN 1;
    IF ISNULL(@p1_2, 0) < ISNULL(@p2_2, 0) RETURN -1;

    IF ISNULL(@p1_3, 0) > ISNULL(@p2_3, 0) RETURN 1;
    IF ISNULL(@p1_3, 0) < ISNULL(@p2_3, 0) RETURN -1;

    RETURN 0;
END;
GO

-- 2. Trigger on Invoices
CREATE OR ALTER TRIGGER dbo.TR_Invoices_VersionGuard
ON dbo.Invoices
AFTER INSERT, UPDATE, DELETE
AS
BEGIN
    SET NOCOUNT ON;

    IF EXISTS (SELECT 1 FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeFailed = 1)
    BEGIN
        IF ISNULL(CAST(SESSION_CONTEXT(N'IsUpgradeRunner') AS INT), 0) <> 1
        BEGIN
            DECLARE @failReason NVARCHAR(MAX);
            SELECT TOP 1 @failReason = UpgradeFailureReason FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeFailed = 1;
            RAISERROR(N'UPGRADE_FAILED: قاعدة البيانات في حالة ترقية غير مكتملة (فشل ترحيل سابق). تم إيقاف كافة العمليات المالية والمخزنية لحماية البيانات إلى حين إتمام الترقية أو استعادة النسخة الاحتياطية. السبب: %s', 16, 1, @failReason);
            ROLLBACK TRANSACTION;
            RETURN;
        END;
    END;

    IF EXISTS (SELECT 1 FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeInProgress = 1)
    BEGIN
        IF ISNULL(CAST(SESSION_CONTEXT(N'IsUpgradeRunner') AS INT), 0) <> 1
        BEGIN
            DECLARE @upgradingHost NVARCHAR(100);
            SELECT TOP 1 @upgradingHost = UpgradingHost FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeInProgress = 1;
            RAISERROR(N'UPGRADE_IN_PROGRESS: تم إيقاف العمليات المالية مؤقتاً لوجود ترقية جارية لقاعدة البيانات من الجهاز (%s).', 16, 1, @upgradingHost);
            ROLLBACK TRANSACTION;
            RETURN;
        END;
    END;

    DECLARE @minVer VARCHAR(50);
    SELECT TOP 1 @minVer = MinSupportedClientVersion FROM dbo.DbUpgradeStates WITH (NOLOCK);

    IF @minVer IS NOT NULL
    BEGIN
        DECLARE @clientVer VARCHAR(50) = CAST(SESSION_CONTEXT(N'ClientVersion') AS VARCHAR(50));
        IF @clientVer IS NOT NULL AND dbo.fn_CompareSemVer(@clientVer, @minVer) < 0
        BEGIN
            RAISERROR(N'INCOMPATIBLE_CLIENT_VERSION: إصدار البرنامج المستخدم على هذا الجهاز (%s) قديم أو غير متوافق مع قاعدة البيانات التي تتطلب إصدار (%s) على الأقل. يرجى تحديث البرنامج.', 16, 1, @clientVer, @minVer);
            ROLLBACK TRANSACTION;
            RETURN;
        END;
    END;
END;
GO

-- 3. Trigger on JournalEntries
CREATE OR ALTER TRIGGER dbo.TR_JournalEntries_VersionGuard
ON dbo.JournalEntries
AFTER INSERT, UPDATE, DELETE
AS
BEGIN
    SET NOCOUNT ON;

    IF EXISTS (SELECT 1 FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeFailed = 1)
    BEGIN
        IF ISNULL(CAST(SESSION_CONTEXT(N'IsUpgradeRunner') AS INT), 0) <> 1
        BEGIN
            DECLARE @failReason NVARCHAR(MAX);
            SELECT TOP 1 @failReason = UpgradeFailureReason FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeFailed = 1;
            RAISERROR(N'UPGRADE_FAILED: قاعدة البيانات في حالة ترقية غير مكتملة (فشل ترحيل سابق). تم إيقاف كافة العمليات المالية والمخزنية لحماية البيانات إلى حين إتمام الترقية أو استعادة النسخة الاحتياطية. السبب: %s', 16, 1, @failReason);
            ROLLBACK TRANSACTION;
            RETURN;
        END;
    END;

    IF EXISTS (SELECT 1 FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeInProgress = 1)
    BEGIN
        IF ISNULL(CAST(SESSION_CONTEXT(N'IsUpgradeRunner') AS INT), 0) <> 1
        BEGIN
            DECLARE @upgradingHost NVARCHAR(100);
            SELECT TOP 1 @upgradingHost = UpgradingHost FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeInProgress = 1;
            RAISERROR(N'UPGRADE_IN_PROGRESS: تم إيقاف العمليات المالية مؤقتاً لوجود ترقية جارية لقاعدة البيانات من الجهاز (%s).', 16, 1, @upgradingHost);
            ROLLBACK TRANSACTION;
            RETURN;
        END;
    END;

    DECLARE @minVer VARCHAR(50);
    SELECT TOP 1 @minVer = MinSupportedClientVersion FROM dbo.DbUpgradeStates WITH (NOLOCK);

    IF @minVer IS NOT NULL
    BEGIN
        DECLARE @clientVer VARCHAR(50) = CAST(SESSION_CONTEXT(N'ClientVersion') AS VARCHAR(50));
        IF @clientVer IS NOT NULL AND dbo.fn_CompareSemVer(@clientVer, @minVer) < 0
        BEGIN
            RAISERROR(N'INCOMPATIBLE_CLIENT_VERSION: إصدار البرنامج المستخدم على هذا الجهاز (%s) قديم أو غير متوافق مع قاعدة البيانات التي تتطلب إصدار (%s) على الأقل. يرجى تحديث البرنامج.', 16, 1, @clientVer, @minVer);
            ROLLBACK TRANSACTION;
            RETURN;
        END;
    END;
END;
GO

-- 4. Trigger on CustomerLedgers
CREATE OR ALTER TRIGGER dbo.TR_CustomerLedgers_VersionGuard
ON dbo.CustomerLedgers
AFTER INSERT, UPDATE, DELETE
AS
BEGIN
    SET NOCOUNT ON;

    IF EXISTS (SELECT 1 FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeFailed = 1)
    BEGIN
        IF ISNULL(CAST(SESSION_CONTEXT(N'IsUpgradeRunner') AS INT), 0) <> 1
        BEGIN
            DECLARE @failReason NVARCHAR(MAX);
            SELECT TOP 1 @failReason = UpgradeFailureReason FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeFailed = 1;
            RAISERROR(N'UPGRADE_FAILED: قاعدة البيانات في حالة ترقية غير مكتملة (فشل ترحيل سابق). تم إيقاف كافة العمليات المالية والمخزنية لحماية البيانات إلى حين إتمام الترقية أو استعادة النسخة الاحتياطية. السبب: %s', 16, 1, @failReason);
            ROLLBACK TRANSACTION;
            RETURN;
        END;
    END;

    IF EXISTS (SELECT 1 FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeInProgress = 1)
    BEGIN
        IF ISNULL(CAST(SESSION_CONTEXT(N'IsUpgradeRunner') AS INT), 0) <> 1
        BEGIN
            DECLARE @upgradingHost NVARCHAR(100);
            SELECT TOP 1 @upgradingHost = UpgradingHost FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeInProgress = 1;
            RAISERROR(N'UPGRADE_IN_PROGRESS: تم إيقاف العمليات المالية مؤقتاً لوجود ترقية جارية لقاعدة البيانات من الجهاز (%s).', 16, 1, @upgradingHost);
            ROLLBACK TRANSACTION;
            RETURN;
        END;
    END;

    DECLARE @minVer VARCHAR(50);
    SELECT TOP 1 @minVer = MinSupportedClientVersion FROM dbo.DbUpgradeStates WITH (NOLOCK);

    IF @minVer IS NOT NULL
    BEGIN
        DECLARE @clientVer VARCHAR(50) = CAST(SESSION_CONTEXT(N'ClientVersion') AS VARCHAR(50));
        IF @clientVer IS NOT NULL AND dbo.fn_CompareSemVer(@clientVer, @minVer) < 0
        BEGIN
            RAISERROR(N'INCOMPATIBLE_CLIENT_VERSION: إصدار البرنامج المستخدم على هذا الجهاز (%s) قديم أو غير متوافق مع قاعدة البيانات التي تتطلب إصدار (%s) على الأقل. يرجى تحديث البرنامج.', 16, 1, @clientVer, @minVer);
            ROLLBACK TRANSACTION;
            RETURN;
        END;
    END;
END;
GO

-- 5. Trigger on GoldItems
CREATE OR ALTER TRIGGER dbo.TR_GoldItems_VersionGuard
ON dbo.GoldItems
AFTER INSERT, UPDATE, DELETE
AS
BEGIN
    SET NOCOUNT ON;

    IF EXISTS (SELECT 1 FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeFailed = 1)
    BEGIN
        IF ISNULL(CAST(SESSION_CONTEXT(N'IsUpgradeRunner') AS INT), 0) <> 1
        BEGIN
            DECLARE @failReason NVARCHAR(MAX);
            SELECT TOP 1 @failReason = UpgradeFailureReason FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeFailed = 1;
            RAISERROR(N'UPGRADE_FAILED: قاعدة البيانات في حالة ترقية غير مكتملة (فشل ترحيل سابق). تم إيقاف كافة العمليات المالية والمخزنية لحماية البيانات إلى حين إتمام الترقية أو استعادة النسخة الاحتياطية. السبب: %s', 16, 1, @failReason);
            ROLLBACK TRANSACTION;
            RETURN;
        END;
    END;

    IF EXISTS (SELECT 1 FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeInProgress = 1)
    BEGIN
        IF ISNULL(CAST(SESSION_CONTEXT(N'IsUpgradeRunner') AS INT), 0) <> 1
        BEGIN
            DECLARE @upgradingHost NVARCHAR(100);
            SELECT TOP 1 @upgradingHost = UpgradingHost FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeInProgress = 1;
            RAISERROR(N'UPGRADE_IN_PROGRESS: تم إيقاف العمليات المالية مؤقتاً لوجود ترقية جارية لقاعدة البيانات من الجهاز (%s).', 16, 1, @upgradingHost);
            ROLLBACK TRANSACTION;
            RETURN;
        END;
    END;

    DECLARE @minVer VARCHAR(50);
    SELECT TOP 1 @minVer = MinSupportedClientVersion FROM dbo.DbUpgradeStates WITH (NOLOCK);

    IF @minVer IS NOT NULL
    BEGIN
        DECLARE @clientVer VARCHAR(50) = CAST(SESSION_CONTEXT(N'ClientVersion') AS VARCHAR(50));
        IF @clientVer IS NOT NULL AND dbo.fn_CompareSemVer(@clientVer, @minVer) < 0
        BEGIN
            RAISERROR(N'INCOMPATIBLE_CLIENT_VERSION: إصدار البرنامج المستخدم على هذا الجهاز (%s) قديم أو غير متوافق مع قاعدة البيانات التي تتطلب إصدار (%s) على الأقل. يرجى تحديث البرنامج.', 16, 1, @clientVer, @minVer);
            ROLLBACK TRANSACTION;
            RETURN;
        END;
    END;
END;
GO

-- 6. Trigger on InvoicePaymentAllocations
CREATE OR ALTER TRIGGER dbo.TR_InvoicePaymentAllocations_VersionGuard
ON dbo.InvoicePaymentAllocations
AFTER INSERT, UPDATE, DELETE
AS
BEGIN
    SET NOCOUNT ON;

    IF EXISTS (SELECT 1 FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeFailed = 1)
    BEGIN
        IF ISNULL(CAST(SESSION_CONTEXT(N'IsUpgradeRunner') AS INT), 0) <> 1
        BEGIN
            DECLARE @failReason NVARCHAR(MAX);
            SELECT TOP 1 @failReason = UpgradeFailureReason FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeFailed = 1;
            RAISERROR(N'UPGRADE_FAILED: قاعدة البيانات في حالة ترقية غير مكتملة (فشل ترحيل سابق). تم إيقاف كافة العمليات المالية والمخزنية لحماية البيانات إلى حين إتمام الترقية أو استعادة النسخة الاحتياطية. السبب: %s', 16, 1, @failReason);
            ROLLBACK TRANSACTION;
            RETURN;
        END;
    END;

    IF EXISTS (SELECT 1 FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeInProgress = 1)
    BEGIN
        IF ISNULL(CAST(SESSION_CONTEXT(N'IsUpgradeRunner') AS INT), 0) <> 1
        BEGIN
            DECLARE @upgradingHost NVARCHAR(100);
            SELECT TOP 1 @upgradingHost = UpgradingHost FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeInProgress = 1;
            RAISERROR(N'UPGRADE_IN_PROGRESS: تم إيقاف العمليات المالية مؤقتاً لوجود ترقية جارية لقاعدة البيانات من الجهاز (%s).', 16, 1, @upgradingHost);
            ROLLBACK TRANSACTION;
            RETURN;
        END;
    END;

    DECLARE @minVer VARCHAR(50);
    SELECT TOP 1 @minVer = MinSupportedClientVersion FROM dbo.DbUpgradeStates WITH (NOLOCK);

    IF @minVer IS NOT NULL
    BEGIN
        DECLARE @clientVer VARCHAR(50) = CAST(SESSION_CONTEXT(N'ClientVersion') AS VARCHAR(50));
        IF @clientVer IS NOT NULL AND dbo.fn_CompareSemVer(@clientVer, @minVer) < 0
        BEGIN
            RAISERROR(N'INCOMPATIBLE_CLIENT_VERSION: إصدار البرنامج المستخدم على هذا الجهاز (%s) قديم أو غير متوافق مع قاعدة البيانات التي تتطلب إصدار (%s) على الأقل. يرجى تحديث البرنامج.', 16, 1, @clientVer, @minVer);
            ROLLBACK TRANSACTION;
            RETURN;
        END;
    END;
END;
GO

-- 7. Trigger on Expenses
CREATE OR ALTER TRIGGER dbo.TR_Expenses_VersionGuard
ON dbo.Expenses
AFTER INSERT, UPDATE, DELETE
AS
BEGIN
    SET NOCOUNT ON;

    IF EXISTS (SELECT 1 FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeFailed = 1)
    BEGIN
        IF ISNULL(CAST(SESSION_CONTEXT(N'IsUpgradeRunner') AS INT), 0) <> 1
        BEGIN
            DECLARE @failReason NVARCHAR(MAX);
            SELECT TOP 1 @failReason = UpgradeFailureReason FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeFailed = 1;
            RAISERROR(N'UPGRADE_FAILED: قاعدة البيانات في حالة ترقية غير مكتملة (فشل ترحيل سابق). تم إيقاف كافة العمليات المالية والمخزنية لحماية البيانات إلى حين إتمام الترقية أو استعادة النسخة الاحتياطية. السبب: %s', 16, 1, @failReason);
            ROLLBACK TRANSACTION;
            RETURN;
        END;
    END;

    IF EXISTS (SELECT 1 FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeInProgress = 1)
    BEGIN
        IF ISNULL(CAST(SESSION_CONTEXT(N'IsUpgradeRunner') AS INT), 0) <> 1
        BEGIN
            DECLARE @upgradingHost NVARCHAR(100);
            SELECT TOP 1 @upgradingHost = UpgradingHost FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeInProgress = 1;
            RAISERROR(N'UPGRADE_IN_PROGRESS: تم إيقاف العمليات المالية مؤقتاً لوجود ترقية جارية لقاعدة البيانات من الجهاز (%s).', 16, 1, @upgradingHost);
            ROLLBACK TRANSACTION;
            RETURN;
        END;
    END;

    DECLARE @minVer VARCHAR(50);
    SELECT TOP 1 @minVer = MinSupportedClientVersion FROM dbo.DbUpgradeStates WITH (NOLOCK);

    IF @minVer IS NOT NULL
    BEGIN
        DECLARE @clientVer VARCHAR(50) = CAST(SESSION_CONTEXT(N'ClientVersion') AS VARCHAR(50));
        IF @clientVer IS NOT NULL AND dbo.fn_CompareSemVer(@clientVer, @minVer) < 0
        BEGIN
            RAISERROR(N'INCOMPATIBLE_CLIENT_VERSION: إصدار البرنامج المستخدم على هذا الجهاز (%s) قديم أو غير متوافق مع قاعدة البيانات التي تتطلب إصدار (%s) على الأقل. يرجى تحديث البرنامج.', 16, 1, @clientVer, @minVer);
            ROLLBACK TRANSACTION;
            RETURN;
        END;
    END;
END;
GO

-- 8. Trigger on PurchaseInvoices
CREATE OR ALTER TRIGGER dbo.TR_PurchaseInvoices_VersionGuard
ON dbo.PurchaseInvoices
AFTER INSERT, UPDATE, DELETE
AS
BEGIN
    SET NOCOUNT ON;

    IF EXISTS (SELECT 1 FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeFailed = 1)
    BEGIN
        IF ISNULL(CAST(SESSION_CONTEXT(N'IsUpgradeRunner') AS INT), 0) <> 1
        BEGIN
            DECLARE @failReason NVARCHAR(MAX);
            SELECT TOP 1 @failReason = UpgradeFailureReason FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeFailed = 1;
            RAISERROR(N'UPGRADE_FAILED: قاعدة البيانات في حالة ترقية غير مكتملة (فشل ترحيل سابق). تم إيقاف كافة العمليات المالية والمخزنية لحماية البيانات إلى حين إتمام الترقية أو استعادة النسخة الاحتياطية. السبب: %s', 16, 1, @failReason);
            ROLLBACK TRANSACTION;
            RETURN;
        END;
    END;

    IF EXISTS (SELECT 1 FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeInProgress = 1)
    BEGIN
        IF ISNULL(CAST(SESSION_CONTEXT(N'IsUpgradeRunner') AS INT), 0) <> 1
        BEGIN
            DECLARE @upgradingHost NVARCHAR(100);
            SELECT TOP 1 @upgradingHost = UpgradingHost FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeInProgress = 1;
            RAISERROR(N'UPGRADE_IN_PROGRESS: تم إيقاف العمليات المالية مؤقتاً لوجود ترقية جارية لقاعدة البيانات من الجهاز (%s).', 16, 1, @upgradingHost);
            ROLLBACK TRANSACTION;
            RETURN;
        END;
    END;

    DECLARE @minVer VARCHAR(50);
    SELECT TOP 1 @minVer = MinSupportedClientVersion FROM dbo.DbUpgradeStates WITH (NOLOCK);

    IF @minVer IS NOT NULL
    BEGIN
        DECLARE @clientVer VARCHAR(50) = CAST(SESSION_CONTEXT(N'ClientVersion') AS VARCHAR(50));
        IF @clientVer IS NOT NULL AND dbo.fn_CompareSemVer(@clientVer, @minVer) < 0
        BEGIN
            RAISERROR(N'INCOMPATIBLE_CLIENT_VERSION: إصدار البرنامج المستخدم على هذا الجهاز (%s) قديم أو غير متوافق مع قاعدة البيانات التي تتطلب إصدار (%s) على الأقل. يرجى تحديث البرنامج.', 16, 1, @clientVer, @minVer);
            ROLLBACK TRANSACTION;
            RETURN;
        END;
    END;
END;
GO

-- 9. Trigger on ScrapGoldTransactions
CREATE OR ALTER TRIGGER dbo.TR_ScrapGoldTransactions_VersionGuard
ON dbo.ScrapGoldTransactions
AFTER INSERT, UPDATE, DELETE
AS
BEGIN
    SET NOCOUNT ON;

    IF EXISTS (SELECT 1 FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeFailed = 1)
    BEGIN
        IF ISNULL(CAST(SESSION_CONTEXT(N'IsUpgradeRunner') AS INT), 0) <> 1
        BEGIN
            DECLARE @failReason NVARCHAR(MAX);
            SELECT TOP 1 @failReason = UpgradeFailureReason FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeFailed = 1;
            RAISERROR(N'UPGRADE_FAILED: قاعدة البيانات في حالة ترقية غير مكتملة (فشل ترحيل سابق). تم إيقاف كافة العمليات المالية والمخزنية لحماية البيانات إلى حين إتمام الترقية أو استعادة النسخة الاحتياطية. السبب: %s', 16, 1, @failReason);
            ROLLBACK TRANSACTION;
            RETURN;
        END;
    END;

    IF EXISTS (SELECT 1 FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeInProgress = 1)
    BEGIN
        IF ISNULL(CAST(SESSION_CONTEXT(N'IsUpgradeRunner') AS INT), 0) <> 1
        BEGIN
            DECLARE @upgradingHost NVARCHAR(100);
            SELECT TOP 1 @upgradingHost = UpgradingHost FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeInProgress = 1;
            RAISERROR(N'UPGRADE_IN_PROGRESS: تم إيقاف العمليات المالية مؤقتاً لوجود ترقية جارية لقاعدة البيانات من الجهاز (%s).', 16, 1, @upgradingHost);
            ROLLBACK TRANSACTION;
            RETURN;
        END;
    END;

    DECLARE @minVer VARCHAR(50);
    SELECT TOP 1 @minVer = MinSupportedClientVersion FROM dbo.DbUpgradeStates WITH (NOLOCK);

    IF @minVer IS NOT NULL
    BEGIN
        DECLARE @clientVer VARCHAR(50) = CAST(SESSION_CONTEXT(N'ClientVersion') AS VARCHAR(50));
        IF @clientVer IS NOT NULL AND dbo.fn_CompareSemVer(@clientVer, @minVer) < 0
        BEGIN
            RAISERROR(N'INCOMPATIBLE_CLIENT_VERSION: إصدار البرنامج المستخدم على هذا الجهاز (%s) قديم أو غير متوافق مع قاعدة البيانات التي تتطلب إصدار (%s) على الأقل. يرجى تحديث البرنامج.', 16, 1, @clientVer, @minVer);
            ROLLBACK TRANSACTION;
            RETURN;
        END;
    END;
END;
GO

-- 10. Trigger on DailyClosures
CREATE OR ALTER TRIGGER dbo.TR_DailyClosures_VersionGuard
ON dbo.DailyClosures
AFTER INSERT, UPDATE, DELETE
AS
BEGIN
    SET NOCOUNT ON;

    IF EXISTS (SELECT 1 FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeFailed = 1)
    BEGIN
        IF ISNULL(CAST(SESSION_CONTEXT(N'IsUpgradeRunner') AS INT), 0) <> 1
        BEGIN
            DECLARE @failReason NVARCHAR(MAX);
            SELECT TOP 1 @failReason = UpgradeFailureReason FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeFailed = 1;
            RAISERROR(N'UPGRADE_FAILED: قاعدة البيانات في حالة ترقية غير مكتملة (فشل ترحيل سابق). تم إيقاف كافة العمليات المالية والمخزنية لحماية البيانات إلى حين إتمام الترقية أو استعادة النسخة الاحتياطية. السبب: %s', 16, 1, @failReason);
            ROLLBACK TRANSACTION;
            RETURN;
        END;
    END;

    IF EXISTS (SELECT 1 FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeInProgress = 1)
    BEGIN
        IF ISNULL(CAST(SESSION_CONTEXT(N'IsUpgradeRunner') AS INT), 0) <> 1
        BEGIN
            DECLARE @upgradingHost NVARCHAR(100);
            SELECT TOP 1 @upgradingHost = UpgradingHost FROM dbo.DbUpgradeStates WITH (NOLOCK) WHERE IsUpgradeInProgress = 1;
            RAISERROR(N'UPGRADE_IN_PROGRESS: تم إيقاف العمليات المالية مؤقتاً لوجود ترقية جارية لقاعدة البيانات من الجهاز (%s).', 16, 1, @upgradingHost);
            ROLLBACK TRANSACTION;
            RETURN;
        END;
    END;

    DECLARE @minVer VARCHAR(50);
    SELECT TOP 1 @minVer = MinSupportedClientVersion FROM dbo.DbUpgradeStates WITH (NOLOCK);

    IF @minVer IS NOT NULL
    BEGIN
        DECLARE @clientVer VARCHAR(50) = CAST(SESSION_CONTEXT(N'ClientVersion') AS VARCHAR(50));
        IF @clientVer IS NOT NULL AND dbo.fn_CompareSemVer(@clientVer, @minVer) < 0
        BEGIN
            RAISERROR(N'INCOMPATIBLE_CLIENT_VERSION: إصدار البرنامج المستخدم على هذا الجهاز (%s) قديم أو غير متوافق مع قاعدة البيانات التي تتطلب إصدار (%s) على الأقل. يرجى تحديث البرنامج.', 16, 1, @clientVer, @minVer);
            ROLLBACK TRANSACTION;
            RETURN;
        END;
    END;
END;
GO

""";

        /// <summary>
        /// Once this returns, every write on the guarded tables runs the trigger checks. These read
        /// DbUpgradeStates WITH (NOLOCK) and take MinSupportedClientVersion from TOP 1 with no
        /// ORDER BY, which matches the single seeded row. Nothing here sets the session keys: a
        /// session without ClientVersion skips the version check, and one without IsUpgradeRunner
        /// set to 1 is blocked by either upgrade flag. Batches run in order with no enclosing
        /// transaction, so an error or cancellation leaves earlier batches applied. Every batch is
        /// guarded by IF NOT EXISTS or uses CREATE OR ALTER, so calling again neither duplicates
        /// objects nor adds a second seed row.
        /// </summary>
        public static async Task DeployProtectionTriggersAsync(DbConnection connection, CancellationToken cancellationToken = default)
        {
            // An open connection is used as it is, and any other state leads to OpenAsync. The
            // method never closes or disposes the connection, so the caller that passed it stays
            // responsible for it.
            if (connection.State != ConnectionState.Open)
            {
                // Opening here keeps every later command on one session. That matters because the
                // SET options from the script's first batch apply only to the session they ran in,
                // and the function and triggers created later capture them.
                await connection.OpenAsync(cancellationToken);
            }

            // GO is a client-side separator, not T-SQL, and CREATE FUNCTION and CREATE TRIGGER
            // must each begin their own batch, so the script is cut at every line holding only GO.
            // Multiline makes ^ and $ match at line boundaries, and IgnoreCase also accepts go or
            // Go. The surrounding \s* absorbs indentation, blank lines and a trailing carriage
            // return, so both LF and CRLF line endings split correctly. GO appearing inside a
            // longer line is not a split point.
            var batches = Regex.Split(EmbeddedProtectionSql, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            // Pieces run in script order: session options, tables and columns, the comparison
            // function, then the triggers. The function and the upgrade-state table therefore
            // exist before any trigger that uses them is created.
            foreach (var batch in batches)
            {
                // Trim strips the newlines left beside each GO. The first piece, for instance,
                // starts with the script's leading blank line.
                var cleanBatch = batch.Trim();
                // The script ends with GO and a blank line, so its last piece is only whitespace.
                // That piece is skipped rather than sent to the server as an empty command.
                if (string.IsNullOrWhiteSpace(cleanBatch)) continue;

                // The using declaration disposes each command at the end of its iteration. No
                // Transaction is assigned, so with the connection in its default autocommit mode
                // each batch takes effect as soon as it completes.
                using var cmd = connection.CreateCommand();
                // The trimmed text is sent unchanged and with no parameters, since the script is a
                // fixed constant with no outside values.
                cmd.CommandText = cleanBatch;
                // The returned row count is discarded. A server error surfaces here as an
                // exception and stops the loop, leaving later batches and the
                // GoldItemsWriteFenceSql statements unrun. One such error is a CREATE TRIGGER on a
                // guarded table that does not exist yet, so the method must run after those tables
                // are created. Cancellation through the token stops the run in the same partial
                // way.
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }

            // Runs only after every embedded batch has succeeded, so DbUpgradeStates,
            // fn_CompareSemVer and the GoldItems trigger from the script already exist here. Each
            // element is sent whole as one command without the GO splitting used above. An element
            // holding more than one batch would therefore reach the server as a single batch.
            foreach (var itemBatch in GoldItemsWriteFenceSql.InstallStatements)
            {
                // Follows the same pattern as the loop above: a fresh command per statement, on
                // the same open session and with the same cancellation token.
                using var cmd = connection.CreateCommand();
                cmd.CommandText = itemBatch;
                // A failure or cancellation here leaves the whole embedded script applied and only
                // the earlier install statements run. As with the script, the exception propagates
                // to the caller.
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
        }
    }
}
