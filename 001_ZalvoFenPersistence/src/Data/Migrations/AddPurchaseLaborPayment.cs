/*
 * Adds nullable LaborPaidIQD and LaborPaidUSD amount columns to dbo.PurchaseInvoices, and Down
 * drops whichever of them exists.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace ZalvoFen.Persistence.Data.Migrations
{
    [DbContext(typeof(ZalvoFenDbContext))]
    [Migration(MigrationId)]
    public sealed class AddPurchaseLaborPayment : Migration
    {
        public const string MigrationId = "20270602210000_AddPurchaseLaborPayment";

        /// <summary>
        /// Each column has its own guard, so if one was already added the other is still created,
        /// and a second run does nothing. Both are DECIMAL(18, 2), holding two decimal places, and
        /// existing invoices get NULL in each.
        /// </summary>
        public const string UpSql = @"IF OBJECT_ID(N'dbo.PurchaseInvoices', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.PurchaseInvoices') AND name = N'LaborPaidIQD')
BEGIN
    ALTER TABLE [dbo].[PurchaseInvoices] ADD [LaborPaidIQD] DECIMAL(18, 2) NULL;
END;

IF OBJECT_ID(N'dbo.PurchaseInvoices', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.PurchaseInvoices') AND name = N'LaborPaidUSD')
BEGIN
    ALTER TABLE [dbo].[PurchaseInvoices] ADD [LaborPaidUSD] DECIMAL(18, 2) NULL;
END;";

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(UpSql);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The two drops are independent, so rollback works with either column missing.
            migrationBuilder.Sql(@"IF EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.PurchaseInvoices') AND name = N'LaborPaidIQD')
    ALTER TABLE [dbo].[PurchaseInvoices] DROP COLUMN [LaborPaidIQD];
IF EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.PurchaseInvoices') AND name = N'LaborPaidUSD')
    ALTER TABLE [dbo].[PurchaseInvoices] DROP COLUMN [LaborPaidUSD];");
        }
    }
}
