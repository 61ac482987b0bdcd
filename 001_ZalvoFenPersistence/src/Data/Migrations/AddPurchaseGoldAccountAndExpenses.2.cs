/*
 * Adds a nullable DealType column to dbo.PurchaseInvoices and creates dbo.PurchaseInvoiceExpenses,
 * a child table whose rows reference an invoice by foreign key and carry amount, currency, payee
 * and payment method. The two parts of UpSql are guarded independently, and Down undoes them in
 * reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZalvoFen.Persistence.Data.Migrations;

[DbContext(typeof(ZalvoFenDbContext))]
[Migration(MigrationId)]
public sealed class AddPurchaseGoldAccountAndExpenses : Migration
{
    public const string MigrationId = "20270602200000_AddPurchaseGoldAccountAndExpenses";

    /// <summary>
    /// The DealType check does not test whether the PurchaseInvoices table itself exists, and the
    /// foreign key references that table, so it must exist before this script runs. The
    /// PurchaseInvoiceId index is created only inside the table's IF block, so a database that
    /// already has the table but lacks the index is left without it.
    /// </summary>
    public const string UpSql = """
-- 1. Add DealType to PurchaseInvoices if missing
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
END;
""";

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(UpSql, suppressTransaction: false);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The table is dropped as a whole, taking its foreign key and index with it, before the
        // DealType column is removed.
        migrationBuilder.Sql("""
IF EXISTS (SELECT 1 FROM sys.objects WHERE object_id = OBJECT_ID(N'dbo.PurchaseInvoiceExpenses') AND type = 'U')
BEGIN
    DROP TABLE [dbo].[PurchaseInvoiceExpenses];
END;

IF EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.PurchaseInvoices') AND name = N'DealType')
BEGIN
    ALTER TABLE [dbo].[PurchaseInvoices] DROP COLUMN [DealType];
END;
""", suppressTransaction: false);
    }
}
