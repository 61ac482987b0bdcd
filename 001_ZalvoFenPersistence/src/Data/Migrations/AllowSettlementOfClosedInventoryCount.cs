/*
 * Reinstalls the shortage settlement procedure with three exact text substitutions, so a count
 * with status 3 can be settled as well as one with status 0. The prior procedure text is taken
 * from InventoryAuditVarianceSettlementSql when the migration runs. ReplaceRequired throws if any
 * anchor is missing or repeated, so a change to that source text stops the migration instead of
 * producing a different procedure.
 */
using ZalvoFen.Persistence.Services;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZalvoFen.Persistence.Data.Migrations
{
[DbContext(typeof(ZalvoFenDbContext))]
[Migration(MigrationId)]
public sealed class AllowSettlementOfClosedInventoryCount : Migration
{
    public const string MigrationId = "20270602140000_AllowSettlementOfClosedInventoryCount";
    public const string ModuleHash = "91F17EEA6A7E2F87E61456FB72AA25A26F25E2FC410814A44351968805E3312E";
    /// <summary>
    /// Single throws unless exactly one install statement starts with this header. Line endings
    /// become CRLF so the anchor strings match.
    /// </summary>
    private static string PriorProcedure => InventoryAuditVarianceSettlementSql.InstallStatements
        .Single(x => x.TrimStart().StartsWith(
            "CREATE OR ALTER PROCEDURE dbo.SettleIndividualInventoryAuditShortages", StringComparison.Ordinal))
        .ReplaceLineEndings("\r\n");
    internal static string Procedure => ReplaceRequired(ReplaceRequired(ReplaceRequired(
        PriorProcedure.TrimStart(),
        "@Status IS NULL OR @Status<>0", "@Status IS NULL OR @Status NOT IN (0,3)"),
        "SET Status=1,EndDate=@Now,TotalExpectedWeight=", "SET Status=1,EndDate=CASE WHEN @Status=3 THEN EndDate ELSE @Now END,TotalExpectedWeight="),
        "WHERE Id=@SessionId AND Status=0 AND RowVersion=", "WHERE Id=@SessionId AND Status=@Status AND RowVersion=");

    private static string ReplaceRequired(string sql, string before, string after)
    {
        var first = sql.IndexOf(before, StringComparison.Ordinal);
        // The second search starts just past the first match. For example, a 5-character anchor
        // found at index 10 is searched for again from index 15, and any second hit also throws.
        if (first < 0 || sql.IndexOf(before, first + before.Length, StringComparison.Ordinal) >= 0)
            throw new InvalidOperationException("The reviewed settlement procedure no longer matches the migration.");
        return sql.Remove(first, before.Length).Insert(first, after);
    }
    protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.Sql(Procedure);
    /// <summary>
    /// Rolling back this migration requires restoring a backup.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) => throw new NotSupportedException(
        "An earlier client cannot review closed counts; restore a verified pre-upgrade backup to roll back.");
}
}
