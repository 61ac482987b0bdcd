/*
 * Replaces two inventory-audit recovery stored procedures with versions that also accept a legacy
 * case: a single item marked missing by a SnapshotVersion 1 audit session, whose loss was posted
 * as one pooled gold journal entry. Each procedure body is built by string replacement on an
 * existing procedure text. A shared block of SQL is spliced in that gathers and checks the legacy
 * evidence in a table variable. Up installs the review procedure and then the restore procedure,
 * ModuleHash hashes the same generated text for a named procedure, and Down always throws.
 */
using ZalvoFen.Persistence.Data;
using ZalvoFen.Persistence.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using System.Security.Cryptography;
using System.Text;
namespace ZalvoFen.Persistence.Data.Migrations;

[DbContext(typeof(ZalvoFenDbContext))]
[Migration(MigrationId)]
public sealed class RecoverFoundLegacyAuditItems : Migration
{
    public const string MigrationId = "20270602160000_RecoverFoundLegacyAuditItems";
    private const string LegacyEvidence = """
IF (SELECT COUNT(*) FROM dbo.GoldItems WHERE IsDeleted=0
    AND Barcode COLLATE Latin1_General_100_BIN2=@Barcode COLLATE Latin1_General_100_BIN2)<>1
    THROW 51302,N'INVENTORY_AUDIT_MISSING_RECOVERY_ITEM_UNTRUSTED',1;
DECLARE @Legacy TABLE(AuditLineId uniqueidentifier, SessionNumber nvarchar(50), MissingAt datetime2,
    OriginalLocation int, OriginalJournalId uniqueidentifier, InventoryAccount uniqueidentifier,
    LossAccount uniqueidentifier, LossWeight decimal(18,3), Karat int, Purity decimal(18,3));
INSERT @Legacy
SELECT l.Id,s.SessionNumber,s.EndDate,TRY_CONVERT(int,JSON_VALUE(log.OldData,'$.LocationStatus')),
    j.Id,stockLine.AccountId,lossLine.AccountId,l.ExpectedWeight,l.Karat,l.Purity
FROM dbo.GoldItems g
JOIN dbo.InventoryAuditLines l ON l.GoldItemId=g.Id AND l.Status=2 AND l.IsDeleted=0
JOIN dbo.InventoryAuditSessions s ON s.Id=l.AuditSessionId AND s.Status=1 AND s.SnapshotVersion=1 AND s.IsDeleted=0
JOIN dbo.AuditLogs a ON a.TableName=N'GoldItems' AND a.ActionType=N'Modified' AND a.IsDeleted=0
    AND a.CreatedAt>=s.StartDate AND a.CreatedAt<=DATEADD(second,2,s.EndDate)
CROSS APPLY (SELECT CASE WHEN ISJSON(a.OldValues)=1 THEN a.OldValues END,
                    CASE WHEN ISJSON(a.NewValues)=1 THEN a.NewValues END) log(OldData,NewData)
CROSS APPLY (SELECT SUM(CASE WHEN x.Status=2 THEN x.ExpectedWeight ELSE ABS(x.ScannedWeight-x.ExpectedWeight) END)
             FROM dbo.InventoryAuditLines x WHERE x.AuditSessionId=s.Id AND x.IsDeleted=0
              AND x.Status IN (2,4) AND x.Karat=l.Karat AND x.Purity=l.Purity) total(GoldLoss)
JOIN dbo.JournalEntries j ON j.ReferenceNumber=s.SessionNumber AND j.Source=N'InventoryAudit' AND j.IsDeleted=0
JOIN dbo.JournalEntryLines stockLine ON stockLine.JournalEntryId=j.Id AND stockLine.CreditGold=total.GoldLoss AND stockLine.DebitGold=0
JOIN dbo.ChartOfAccounts stock ON stock.Id=stockLine.AccountId AND stock.AccountCode=N'1300' AND stock.IsDeleted=0
JOIN dbo.JournalEntryLines lossLine ON lossLine.JournalEntryId=j.Id AND lossLine.DebitGold=total.GoldLoss AND lossLine.CreditGold=0
JOIN dbo.ChartOfAccounts lossAccount ON lossAccount.Id=lossLine.AccountId AND lossAccount.AccountCode=N'5600' AND lossAccount.IsDeleted=0
WHERE g.Id=@GoldItemId AND g.IsDeleted=0 AND g.LocationStatus=5 AND g.RowVersion=@ExpectedRowVersion
  AND g.IsBulkItem=0 AND g.PieceCount=1 AND l.IsBulkItem=0 AND l.ExpectedPieces=1 AND l.ScannedPieces=0
  AND g.UpdatedAt>=a.CreatedAt AND g.UpdatedAt<=DATEADD(second,2,a.CreatedAt)
  AND EXISTS(SELECT 1 FROM dbo.AuditLogs created
      CROSS APPLY (SELECT CASE WHEN ISJSON(created.NewValues)=1 THEN created.NewValues END) birth(Data)
      WHERE created.TableName=N'GoldItems' AND created.ActionType=N'Added' AND created.IsDeleted=0
        AND created.CreatedAt<s.StartDate AND TRY_CONVERT(uniqueidentifier,JSON_VALUE(birth.Data,'$.Id'))=g.Id
        AND JSON_VALUE(birth.Data,'$.Barcode') COLLATE Latin1_General_100_BIN2=g.Barcode COLLATE Latin1_General_100_BIN2
        AND TRY_CONVERT(datetime2(7),LEFT(JSON_VALUE(birth.Data,'$.CreatedAt'),27),126)=g.CreatedAt
        AND TRY_CONVERT(datetime2(7),LEFT(JSON_VALUE(log.NewData,'$.CreatedAt'),27),126)=g.CreatedAt)
  AND (JSON_VALUE(log.NewData,'$.Id') IS NULL OR TRY_CONVERT(uniqueidentifier,JSON_VALUE(log.NewData,'$.Id'))=g.Id)
  AND g.Barcode COLLATE Latin1_General_100_BIN2=@Barcode COLLATE Latin1_General_100_BIN2
  AND l.ItemBarcode COLLATE Latin1_General_100_BIN2=g.Barcode COLLATE Latin1_General_100_BIN2
  AND JSON_VALUE(log.OldData,'$.Barcode') COLLATE Latin1_General_100_BIN2=g.Barcode COLLATE Latin1_General_100_BIN2
  AND JSON_VALUE(log.NewData,'$.Barcode') COLLATE Latin1_General_100_BIN2=g.Barcode COLLATE Latin1_General_100_BIN2
  AND TRY_CONVERT(int,JSON_VALUE(log.OldData,'$.LocationStatus')) IN(0,1)
  AND TRY_CONVERT(int,JSON_VALUE(log.NewData,'$.LocationStatus'))=5
  AND TRY_CONVERT(decimal(18,3),JSON_VALUE(log.OldData,'$.GrossWeight'))=g.GrossWeight
  AND TRY_CONVERT(decimal(18,3),JSON_VALUE(log.NewData,'$.GrossWeight'))=g.GrossWeight
  AND TRY_CONVERT(decimal(18,3),JSON_VALUE(log.OldData,'$.NetWeight'))=g.NetWeight
  AND TRY_CONVERT(decimal(18,3),JSON_VALUE(log.NewData,'$.NetWeight'))=g.NetWeight
  AND TRY_CONVERT(decimal(18,2),JSON_VALUE(log.OldData,'$.PurchasePrice'))=g.PurchasePrice
  AND TRY_CONVERT(decimal(18,2),JSON_VALUE(log.NewData,'$.PurchasePrice'))=g.PurchasePrice
  AND g.GrossWeight=@MeasuredGrossWeight AND l.ExpectedWeight=g.GrossWeight AND g.NetWeight=g.GrossWeight
  AND g.GrossWeight>0 AND l.Karat=g.Karat AND l.Purity=g.Purity
  AND (SELECT COUNT(*) FROM dbo.InventoryAuditSessions sameNumber WHERE sameNumber.SessionNumber=s.SessionNumber)=1
  AND (SELECT COUNT(*) FROM dbo.JournalEntryLines jl WHERE jl.JournalEntryId=j.Id)=2
  AND NOT EXISTS(SELECT 1 FROM dbo.JournalEntryLines jl WHERE jl.JournalEntryId=j.Id
        AND (jl.DebitIQD<>0 OR jl.CreditIQD<>0 OR jl.DebitUSD<>0 OR jl.CreditUSD<>0
            OR jl.DebitEUR<>0 OR jl.CreditEUR<>0 OR jl.EntityId IS NOT NULL
            OR jl.Karat<>l.Karat OR jl.Purity<>l.Purity OR jl.IsDeleted=1))
  AND (SELECT COUNT(*) FROM dbo.JournalEntries entry
       JOIN dbo.JournalEntryLines jl ON jl.JournalEntryId=entry.Id AND jl.IsDeleted=0
       JOIN dbo.ChartOfAccounts loss ON loss.Id=jl.AccountId AND loss.AccountCode=N'5600'
       WHERE entry.ReferenceNumber=s.SessionNumber AND entry.Source=N'InventoryAudit' AND entry.IsDeleted=0
         AND jl.Karat=l.Karat AND jl.Purity=l.Purity AND jl.DebitGold>0)=1
  AND NOT EXISTS(SELECT 1 FROM dbo.InventoryAuditMissingRecoveryRecords r WHERE r.AuditLineId=l.Id)
  AND NOT EXISTS(SELECT 1 FROM dbo.InventoryAuditSettlementDetails d WHERE d.AuditLineId=l.Id)
  AND NOT EXISTS(SELECT 1 FROM dbo.JournalEntryLines jl JOIN dbo.JournalEntries je ON je.Id=jl.JournalEntryId
                 WHERE jl.EntityId=g.Id AND je.Source=N'InventoryAudit');
DECLARE @LegacyCount int=@@ROWCOUNT;
IF @LegacyCount>1 THROW 51307,N'INVENTORY_AUDIT_MISSING_RECOVERY_HISTORY_AMBIGUOUS',1;
IF @LegacyCount=1 AND (SELECT COUNT(*) FROM dbo.InventoryAuditLines l WHERE l.GoldItemId=@GoldItemId
    AND l.IsDeleted=0 AND l.Status=2 AND NOT EXISTS(SELECT 1 FROM dbo.InventoryAuditMissingRecoveryRecords rr WHERE rr.AuditLineId=l.Id))<>1
    THROW 51307,N'INVENTORY_AUDIT_MISSING_RECOVERY_HISTORY_AMBIGUOUS',1;
""";
    /// <summary>
    /// Swapped in for the line-shape filter of the existing path in both procedures, replacing
    /// every occurrence. That path then also requires a single-piece non-bulk item and a session
    /// with SnapshotVersion 2 or higher, while legacy rows need SnapshotVersion 1, so the two paths
    /// never match the same session.
    /// </summary>
    private const string CurrentRecoveryShape = """
AND g.IsBulkItem=0 AND g.PieceCount=1 AND l.ExpectedPieces=1 AND l.IsBulkItem=0
AND EXISTS(SELECT 1 FROM dbo.InventoryAuditSessions supported WHERE supported.Id=l.AuditSessionId
    AND supported.SnapshotVersion>=2 AND supported.IsDeleted=0)
""";

    /// <summary>
    /// Takes the one install statement that creates the review procedure, where Single throws if
    /// there are none or several, and edits it in order. The legacy block and an early legacy
    /// result go before the row counter, the counter also captures one verified line id, and the
    /// final query is pinned to that id. String.Replace changes nothing, and raises no error, when
    /// its search text is absent, so a changed source procedure can silently lose a splice. The
    /// legacy result carries a null settlement id, a zero cash amount and a fixed note.
    /// </summary>
    private static string Review =>
        InventoryAuditMissingRecoverySql.InstallStatements.Single(x => x.TrimStart().StartsWith(
            "CREATE OR ALTER PROCEDURE dbo.ReadInventoryAuditMissingRecoveryCandidate",
            StringComparison.Ordinal))
        .TrimStart()
        .Replace("DECLARE @Rows int;", LegacyEvidence + """

IF @LegacyCount=1
BEGIN
    SELECT @GoldItemId,@Barcode,OriginalLocation,SessionNumber,MissingAt,
        CONVERT(uniqueidentifier,NULL),OriginalJournalId,CONVERT(decimal(18,2),0),
        LossWeight,Karat,Purity,N'قيد فقد قديم مجمع مثبت بالوزن، دون مبلغ نقدي'
    FROM @Legacy;
    RETURN;
END;
DECLARE @Rows int,@VerifiedLineId uniqueidentifier;
""", StringComparison.Ordinal)
        .Replace("SELECT @Rows=COUNT(*)", "SELECT @Rows=COUNT(*),@VerifiedLineId=MAX(l.Id)",
            StringComparison.Ordinal)
        .Replace("WHERE g.Id=@GoldItemId AND g.RowVersion=@ExpectedRowVersion AND g.LocationStatus=5",
            "WHERE l.Id=@VerifiedLineId AND g.Id=@GoldItemId AND g.RowVersion=@ExpectedRowVersion AND g.LocationStatus=5",
            StringComparison.Ordinal)
        .Replace("AND l.ExpectedPieces=1 AND l.IsBulkItem=0", CurrentRecoveryShape,
            StringComparison.Ordinal)
        .ReplaceLineEndings("\r\n");

    private static string Restore => UseProgramAccountsForLocalInventoryAudit.Recovery.Replace(
        "SELECT @AuditLineId=l.Id",
        LegacyEvidence + """

IF @LegacyCount=1
    SELECT @AuditLineId=AuditLineId,@SessionNumber=SessionNumber,@OriginalLocation=OriginalLocation,
        @OriginalJournalId=OriginalJournalId,@InventoryAccount=InventoryAccount,@LossAccount=LossAccount,
        @BookValue=0,@NetWeight=LossWeight,@Karat=Karat,@Purity=Purity FROM @Legacy;
ELSE
SELECT @AuditLineId=l.Id
""", StringComparison.Ordinal).Replace("AND l.ExpectedPieces=1 AND l.IsBulkItem=0",
            CurrentRecoveryShape, StringComparison.Ordinal).Replace(
            "IF @OriginalSettlementId IS NOT NULL",
            "IF @OriginalJournalId IS NOT NULL OR @OriginalSettlementId IS NOT NULL\nBEGIN\nIF @LegacyCount=0",
            StringComparison.Ordinal).Replace(
            "SET @RecoveryJournalId=NEWID();",
            "END;\nSET @RecoveryJournalId=NEWID();",
            StringComparison.Ordinal).ReplaceLineEndings("\r\n");

    /// <summary>
    /// Returns the uppercase hex SHA-256 of the generated text for one of the two known procedure
    /// names, or null for any other name.
    /// </summary>
    internal static string? ModuleHash(string name)
    {
        var definition = name switch
        {
            "dbo.ReadInventoryAuditMissingRecoveryCandidate" => Review,
            "dbo.RestoreMissingInventoryAuditItem" => Restore,
            _ => null,
        };
        if (definition is null) return null;
        // The leading CREATE OR ALTER PROCEDURE becomes CREATE, three spaces and PROCEDURE, and a
        // CRLF is appended. The text is then hashed as UTF-16 little-endian bytes, so any change
        // in spacing, line endings or encoding yields a different hash.
        var body = "CREATE   PROCEDURE" + definition["CREATE OR ALTER PROCEDURE".Length..] + "\r\n";
        return Convert.ToHexString(SHA256.HashData(Encoding.Unicode.GetBytes(body)));
    }
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Both statements run inside the migration transaction rather than outside it, with the
        // review procedure installed before the restore procedure.
        migrationBuilder.Sql(Review, suppressTransaction: false);
        migrationBuilder.Sql(Restore, suppressTransaction: false);
    }

    /// <summary>
    /// Rollback is refused by throwing NotSupportedException, and the message points to restoring a
    /// verified backup instead.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
        => throw new NotSupportedException(
            "Restore a verified backup to roll back inventory recovery accounting.");
}
