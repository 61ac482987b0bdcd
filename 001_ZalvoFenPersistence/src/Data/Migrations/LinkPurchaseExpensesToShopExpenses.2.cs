/*
 * Adds a nullable ExpenseId UNIQUEIDENTIFIER column to dbo.PurchaseInvoiceExpenses and drops it in
 * Down, with both steps guarded by catalog checks.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZalvoFen.Persistence.Data.Migrations;

[DbContext(typeof(ZalvoFenDbContext))]
[Migration(MigrationId)]
public sealed class LinkPurchaseExpensesToShopExpenses : Migration
{
    public const string MigrationId = "20270602240000_LinkPurchaseExpensesToShopExpenses";

    /// <summary>
    /// No foreign key or index is created for ExpenseId, so its values are not checked against any
    /// table. The table-existence test makes Up a no-op when PurchaseInvoiceExpenses is missing.
    /// This migration's ID sorts after AddPurchaseGoldAccountAndExpenses, which creates that table.
    /// </summary>
    public const string UpSql = """
IF OBJECT_ID(N'dbo.PurchaseInvoiceExpenses', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.PurchaseInvoiceExpenses') AND name = N'ExpenseId')
BEGIN
    ALTER TABLE [dbo].[PurchaseInvoiceExpenses] ADD [ExpenseId] UNIQUEIDENTIFIER NULL;
END;
""";

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(UpSql, suppressTransaction: false);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
IF EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.PurchaseInvoiceExpenses') AND name = N'ExpenseId')
    ALTER TABLE [dbo].[PurchaseInvoiceExpenses] DROP COLUMN [ExpenseId];
""", suppressTransaction: false);
    }
}
