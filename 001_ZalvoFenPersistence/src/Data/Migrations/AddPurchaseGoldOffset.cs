/*
 * Adds a nullable GoldOffsetPure column to dbo.PurchaseInvoices, guarded so a rerun or a missing
 * table changes nothing. Down drops it under the same kind of check.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace ZalvoFen.Persistence.Data.Migrations
{
    [DbContext(typeof(ZalvoFenDbContext))]
    [Migration(MigrationId)]
    public sealed class AddPurchaseGoldOffset : Migration
    {
        public const string MigrationId = "20270602250000_AddPurchaseGoldOffset";

        /// <summary>
        /// DECIMAL(18, 3) keeps three decimals, so 2.3456 stored here becomes 2.346 when SQL Server
        /// rounds it to the column's scale. Existing rows get NULL.
        /// </summary>
        public const string UpSql = @"IF OBJECT_ID(N'dbo.PurchaseInvoices', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.PurchaseInvoices') AND name = N'GoldOffsetPure')
BEGIN
    ALTER TABLE [dbo].[PurchaseInvoices] ADD [GoldOffsetPure] DECIMAL(18, 3) NULL;
END;";

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(UpSql);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"IF EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.PurchaseInvoices') AND name = N'GoldOffsetPure')
    ALTER TABLE [dbo].[PurchaseInvoices] DROP COLUMN [GoldOffsetPure];");
        }
    }
}
