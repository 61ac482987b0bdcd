/*
 * Adds two nullable DECIMAL(18,2) columns, LaborPaidIQD and LaborPaidUSD, to dbo.PurchaseInvoices
 * and drops them in Down. Each column has its own guard, so a database that already has one of
 * them gets only the other.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZalvoFen.Persistence.Data.Migrations;

[DbContext(typeof(ZalvoFenDbContext))]
[Migration(MigrationId)]
public sealed class AddPurchaseLaborPayment : Migration
{
    public const string MigrationId = "20270602210000_AddPurchaseLaborPayment";

    /// <summary>
    /// Both blocks also require the PurchaseInvoices table; if it is absent, neither ALTER runs and
    /// Up completes without changes. Existing invoices get NULL in both columns, not zero.
    /// </summary>
    public const string UpSql = """
IF OBJECT_ID(N'dbo.PurchaseInvoices', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.PurchaseInvoices') AND name = N'LaborPaidIQD')
BEGIN
    ALTER TABLE [dbo].[PurchaseInvoices] ADD [LaborPaidIQD] DECIMAL(18, 2) NULL;
END;

IF OBJECT_ID(N'dbo.PurchaseInvoices', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.PurchaseInvoices') AND name = N'LaborPaidUSD')
BEGIN
    ALTER TABLE [dbo].[PurchaseInvoices] ADD [LaborPaidUSD] DECIMAL(18, 2) NULL;
END;
""";

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(UpSql, suppressTransaction: false);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Each DROP checks only its own column, so Down also succeeds when only one of the two
        // columns exists.
        migrationBuilder.Sql("""
IF EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.PurchaseInvoices') AND name = N'LaborPaidIQD')
    ALTER TABLE [dbo].[PurchaseInvoices] DROP COLUMN [LaborPaidIQD];
IF EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.PurchaseInvoices') AND name = N'LaborPaidUSD')
    ALTER TABLE [dbo].[PurchaseInvoices] DROP COLUMN [LaborPaidUSD];
""", suppressTransaction: false);
    }
}
