/*
 * Adds a nullable Notes column to dbo.CustomerLedgers and removes it on rollback, with each step
 * guarded by a catalog check so it can be re-run without error. Up runs the public UpSql text
 * inside the migration transaction.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZalvoFen.Persistence.Data.Migrations;

[DbContext(typeof(ZalvoFenDbContext))]
[Migration(MigrationId)]
public sealed class AddCustomerNotes : Migration
{
    public const string MigrationId = "20270602220000_AddCustomerNotes";

    /// <summary>
    /// When CustomerLedgers does not exist the whole block is skipped instead of failing, and
    /// existing rows get NULL in Notes.
    /// </summary>
    public const string UpSql = """
IF OBJECT_ID(N'dbo.CustomerLedgers', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.CustomerLedgers') AND name = N'Notes')
BEGIN
    ALTER TABLE [dbo].[CustomerLedgers] ADD [Notes] NVARCHAR(1000) NULL;
END;
""";

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(UpSql, suppressTransaction: false);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
IF EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.CustomerLedgers') AND name = N'Notes')
    ALTER TABLE [dbo].[CustomerLedgers] DROP COLUMN [Notes];
""", suppressTransaction: false);
    }
}
