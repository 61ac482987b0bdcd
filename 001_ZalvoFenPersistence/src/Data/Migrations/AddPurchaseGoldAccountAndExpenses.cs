/*
 * Adds a nullable DealType column to dbo.PurchaseInvoices and creates the
 * dbo.PurchaseInvoiceExpenses table, whose rows point at a purchase invoice through a foreign key
 * and an index on PurchaseInvoiceId. Both steps are guarded, so rerunning the script changes
 * nothing. Down removes the table and then the column.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace ZalvoFen.Persistence.Data.Migrations
{
    [DbContext(typeof(ZalvoFenDbContext))]
    [Migration(MigrationId)]
    public sealed class AddPurchaseGoldAccountAndExpenses : Migration
    {
        public const string MigrationId = "20270602200000_AddPurchaseGoldAccountAndExpenses";

        /// <summary>
        /// The column is nullable, so adding it to a table that already has rows needs no default.
        /// The index sits inside the same BEGIN block as CREATE TABLE, so it is created only
        /// together with the table, never for a table that already exists without it. The foreign
        /// key needs dbo.PurchaseInvoices to exist first.
        /// </summary>
        public const string UpSql = @"-- 1. Add DealType to PurchaseInvoices if missing
IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.PurchaseInvoices') AND name = N'DealType')
BEGIN
    ALTER TABLE [dbo].[PurchaseInvoices] ADD [DealType] NVARCHAR(50) NULL;
END;

-- 2. Create PurchaseInvoiceExpenses table if missing
IF NOT EXISTS (SELECT 1 FROM sys.objects WHERE object_id = OBJECT_ID(N'dbo.PurchaseInvoiceExpenses') AND type = 'U')
BEGIN
    CREATE TABLE [dbo].[PurchaseInvoiceExpenses] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [PurchaseInvoiceId] UNIQUEIDENTIFIER NOT NULL,
        [ExpenseType] NVARCHAR(100) NOT NULL,
        [Description] NVARCHAR(255) NULL,
        [Amount] DECIMAL(18, 2) NOT NULL,
        [Currency] NVARCHAR(10) NOT NULL,
        [PaidToParty] NVARCHAR(150) NULL,
        [PaymentMethod] NVARCHAR(50) NOT NULL,
        [CreatedAt] DATETIME2(7) NOT NULL,
        [UpdatedAt] DATETIME2(7) NULL,
        [IsDeleted] BIT NOT NULL,
        [RowVersion] ROWVERSION NOT NULL,
        CONSTRAINT [PK_PurchaseInvoiceExpenses] PRIMARY KEY ([Id]),
        CONSTRAINT [FK_PurchaseInvoiceExpenses_PurchaseInvoiceId] 
            FOREIGN KEY ([PurchaseInvoiceId]) REFERENCES [dbo].[PurchaseInvoices] ([Id])
    );

    CREATE NONCLUSTERED INDEX [IX_PurchaseInvoiceExpenses_PurchaseInvoiceId]
    ON [dbo].[PurchaseInvoiceExpenses] ([PurchaseInvoiceId]);
END;";

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(UpSql);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table deletes every expense row it holds.
            migrationBuilder.Sql(@"IF EXISTS (SELECT 1 FROM sys.objects WHERE object_id = OBJECT_ID(N'dbo.PurchaseInvoiceExpenses') AND type = 'U')
BEGIN
    DROP TABLE [dbo].[PurchaseInvoiceExpenses];
END;

IF EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.PurchaseInvoices') AND name = N'DealType')
BEGIN
    ALTER TABLE [dbo].[PurchaseInvoices] DROP COLUMN [DealType];
END;");
        }
    }
}
