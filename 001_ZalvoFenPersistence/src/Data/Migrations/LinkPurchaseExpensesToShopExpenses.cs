/*
 * Adds a nullable ExpenseId GUID column to dbo.PurchaseInvoiceExpenses, and Down drops it.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace ZalvoFen.Persistence.Data.Migrations
{
    [DbContext(typeof(ZalvoFenDbContext))]
    [Migration(MigrationId)]
    public sealed class LinkPurchaseExpensesToShopExpenses : Migration
    {
        public const string MigrationId = "20270602240000_LinkPurchaseExpensesToShopExpenses";

        /// <summary>
        /// AddPurchaseGoldAccountAndExpenses, whose migration ID sorts earlier, creates this table.
        /// If the table is missing or already has the column, nothing happens. No foreign key is
        /// added, and existing expense rows get NULL.
        /// </summary>
        public const string UpSql = @"IF OBJECT_ID(N'dbo.PurchaseInvoiceExpenses', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.PurchaseInvoiceExpenses') AND name = N'ExpenseId')
BEGIN
    ALTER TABLE [dbo].[PurchaseInvoiceExpenses] ADD [ExpenseId] UNIQUEIDENTIFIER NULL;
END;";

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(UpSql);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"IF EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.PurchaseInvoiceExpenses') AND name = N'ExpenseId')
    ALTER TABLE [dbo].[PurchaseInvoiceExpenses] DROP COLUMN [ExpenseId];");
        }
    }
}
