/*
 * Rewrites three previously installed inventory-audit procedures. Each one gains an optional
 * @OperatorUserId, resolves the approver from dbo.SystemUsers when that value is given, and stores
 * the operator on the records it inserts. Each text is read from its install list and patched with
 * ordinal Replace calls, then normalised to CRLF. The settlement text comes from
 * AllowSettlementOfClosedInventoryCount.Procedure, which keeps the closed-count change. Up first
 * alters the record tables and grants column access, then installs the rewritten procedures.
 * ModuleHash hashes those same derived texts.
 */
using ZalvoFen.Persistence.Services;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using System.Security.Cryptography;
using System.Text;

namespace ZalvoFen.Persistence.Data.Migrations
{
[DbContext(typeof(ZalvoFenDbContext))]
[Migration(MigrationId)]
public sealed class UseProgramAccountsForLocalInventoryAudit : Migration
{
    public const string MigrationId = "20270602150000_UseProgramAccountsForLocalInventoryAudit";
    private const string ReadOperator = "SELECT @ApproverUsername=u.Username FROM dbo.SystemUsers u WITH(HOLDLOCK)\nWHERE u.Id=@OperatorUserId AND u.IsActive=1 AND u.IsDeleted=0;";
    private static string Matched
    {
        get
        {
            // The employee lookup and its job-role predicate are passed exactly as they appear in
            // the approval procedure. The insert column list and value list each gain
            // OperatorUserId.
            return WithProgramActor(ReadProcedure(
                InventoryAuditApprovalSql.InstallStatements, "dbo.CompleteMatchedInventoryAudit"),
                "SELECT @ApproverUsername=e.Username",
                "AND e.JobRole IN (N'Admin',N'System Admin',N'مدير النظام');")
            .Replace("SessionId,ApproverEmployeeId,ApproverUsername,ApprovedAtUtc,Result)",
                "SessionId,ApproverEmployeeId,ApproverUsername,ApprovedAtUtc,Result,OperatorUserId)", StringComparison.Ordinal)
            .Replace("@ApproverUsername,@ApprovedAtUtc,N'Completed');",
                "@ApproverUsername,@ApprovedAtUtc,N'Completed',@OperatorUserId);", StringComparison.Ordinal);
        }
    }
    private static string Settlement
    {
        get
        {
            // This is the same rewrite as Matched, but this predicate has no space before the
            // parenthesis, matching how the settlement procedure spells it.
            return WithProgramActor(AllowSettlementOfClosedInventoryCount.Procedure,
                "SELECT @ApproverUsername=e.Username",
                "AND e.JobRole IN(N'Admin',N'System Admin',N'مدير النظام');")
            .Replace("ApproverUsername,Reason,TotalAmountIQD,CreatedAt)",
                "ApproverUsername,Reason,TotalAmountIQD,CreatedAt,OperatorUserId)", StringComparison.Ordinal)
            .Replace("LTRIM(RTRIM(@Reason)),@TotalAmount,@Now);",
                "LTRIM(RTRIM(@Reason)),@TotalAmount,@Now,@OperatorUserId);", StringComparison.Ordinal);
        }
    }
    internal static string Recovery
    {
        get
        {
            // When @OperatorUserId is supplied, the username is read right after BEGIN
            // TRANSACTION. If no active, undeleted user matches, error 51311 is thrown. When
            // @OperatorUserId is NULL, @ApproverUsername stays NULL and is written as
            // OperatorUsername.
            return ReadProcedure(InventoryAuditMissingRecoverySql.InstallStatements, "dbo.RestoreMissingInventoryAuditItem")
            .Replace("@Reason nvarchar(500)", "@Reason nvarchar(500),\r\n    @OperatorUserId uniqueidentifier=NULL", StringComparison.Ordinal)
            .Replace("BEGIN TRANSACTION;", "BEGIN TRANSACTION;\nDECLARE @ApproverUsername nvarchar(256);\nIF @OperatorUserId IS NOT NULL\nBEGIN\n    SELECT @ApproverUsername=u.Username FROM dbo.SystemUsers u WITH(HOLDLOCK)\nWHERE u.Id=@OperatorUserId AND u.IsActive=1 AND u.IsDeleted=0;\n    IF @ApproverUsername IS NULL THROW 51311,N'INVENTORY_AUDIT_OPERATOR_INVALID',1;\nEND;", StringComparison.Ordinal)
            .Replace("ReversedPriorLoss,ApproverLogin,Reason,CreatedAt)",
                "ReversedPriorLoss,ApproverLogin,Reason,CreatedAt,OperatorUserId,OperatorUsername)", StringComparison.Ordinal)
            .Replace("ORIGINAL_LOGIN(),LTRIM(RTRIM(@Reason)),@Now);", "ORIGINAL_LOGIN(),LTRIM(RTRIM(@Reason)),@Now,@OperatorUserId,@ApproverUsername);", StringComparison.Ordinal).ReplaceLineEndings("\r\n");
        }
    }
    /// <summary>
    /// Single throws unless exactly one statement begins with the given header. TrimStart
    /// guarantees that the returned text starts with the header, which ModuleHash slices off.
    /// </summary>
    private static string ReadProcedure(IEnumerable<string> statements, string name)
        => statements.Single(x => x.TrimStart().StartsWith("CREATE OR ALTER PROCEDURE " + name, StringComparison.Ordinal)).TrimStart().ReplaceLineEndings("\r\n");
    private static string WithProgramActor(string procedure,string lookup,string predicate)=>procedure
        .Replace("@ApproverEmployeeId uniqueidentifier=NULL","@ApproverEmployeeId uniqueidentifier=NULL,\r\n    @OperatorUserId uniqueidentifier=NULL",StringComparison.Ordinal)
        .Replace(lookup,"IF @OperatorUserId IS NULL\r\n            "+lookup,StringComparison.Ordinal)
        .Replace(predicate,predicate+"\r\n        ELSE\r\n        BEGIN\r\n            SET @ApproverEmployeeId=NULL;\r\n            SELECT @ApproverUsername=u.Username FROM dbo.SystemUsers u WITH(HOLDLOCK)\nWHERE u.Id=@OperatorUserId AND u.IsActive=1 AND u.IsDeleted=0;\r\n        END;",StringComparison.Ordinal).ReplaceLineEndings("\r\n");
    /// <summary>
    /// Returns null for any name other than the three rewritten procedures. The hash is the
    /// uppercase hex SHA-256 of the UTF-16LE text, after two changes: the leading CREATE OR ALTER
    /// PROCEDURE is replaced by CREATE, three spaces and PROCEDURE, and a CRLF is appended. For
    /// example, text starting "CREATE OR ALTER PROCEDURE dbo.X" is hashed as starting "CREATE
    /// PROCEDURE dbo.X".
    /// </summary>
    internal static string? ModuleHash(string name)
    {
        string? sql = name switch
        {
            "dbo.CompleteMatchedInventoryAudit" => Matched,
            "dbo.SettleIndividualInventoryAuditShortages" => Settlement,
            "dbo.RestoreMissingInventoryAuditItem" => Recovery,
            _ => null
        };
        if (sql is null) return null;
        var text = "CREATE   PROCEDURE"
            + sql["CREATE OR ALTER PROCEDURE".Length..] + "\r\n";
        return Convert.ToHexString(SHA256.HashData(Encoding.Unicode.GetBytes(text)));
    }
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Schema changes come first because the rewritten procedures insert OperatorUserId and
        // OperatorUsername. ApproverEmployeeId becomes nullable because the operator branch sets
        // it to NULL. The grant gives the executor role only the four SystemUsers columns that the
        // operator lookup reads.
        migrationBuilder.Sql("""
            ALTER TABLE dbo.InventoryAuditApprovalRecords ALTER COLUMN ApproverEmployeeId uniqueidentifier NULL;
            ALTER TABLE dbo.InventoryAuditApprovalRecords ADD OperatorUserId uniqueidentifier NULL;
            ALTER TABLE dbo.InventoryAuditSettlementRecords ADD OperatorUserId uniqueidentifier NULL;
            ALTER TABLE dbo.InventoryAuditMissingRecoveryRecords ADD OperatorUserId uniqueidentifier NULL, OperatorUsername nvarchar(256) NULL;
            GRANT SELECT (Id,Username,IsActive,IsDeleted) ON OBJECT::dbo.SystemUsers TO [ZalvoFenInventoryAuditApprovalExecutor];
            """);
        // Each rewritten procedure is installed as its own Sql operation.
        migrationBuilder.Sql(Matched);
        migrationBuilder.Sql(Settlement);
        migrationBuilder.Sql(Recovery);
    }
    /// <summary>
    /// Records written after this migration may have a NULL ApproverEmployeeId, so older procedures
    /// could not handle them.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) => throw new NotSupportedException(
        "New audit records can belong to program users without an employee record. Restore a verified backup to roll back.");
}
}
