/*
 * Creates dbo.GoldItemSupplierLabors, which holds an Amount and Currency row per gold item,
 * together with a unique index on GoldItemId. Up runs the two guarded blocks of UpSql in the
 * migration transaction, and Down drops the table, which also removes the index.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZalvoFen.Persistence.Data.Migrations;

[DbContext(typeof(ZalvoFenDbContext))]
[Migration(MigrationId)]
public sealed class AddGoldItemSupplierLabor : Migration
{
    public const string MigrationId = "20270602230000_AddGoldItemSupplierLabor";

    /// <summary>
    /// The index block checks the table and the index name separately, so a database that already
    /// has the table but not the index still gets the index. The index has no filter, so a
    /// soft-deleted row (IsDeleted = 1) still blocks a second row for the same GoldItemId.
    /// </summary>
    public const string UpSql = """
IF OBJECT_ID(N'dbo.GoldItemSupplierLabors', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[GoldItemSupplierLabors] (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [GoldItemId] UNIQUEIDENTIFIER NOT NULL,
        [Amount] DECIMAL(18, 2) NOT NULL,
        [Currency] NVARCHAR(10) NOT NULL,
        [CreatedAt] DATETIME2 NOT NULL,
        [UpdatedAt] DATETIME2 NULL,
        [IsDeleted] BIT NOT NULL,
        [RowVersion] ROWVERSION NOT NULL,
        CONSTRAINT [PK_GoldItemSupplierLabors] PRIMARY KEY ([Id])
    );
END;

IF OBJECT_ID(N'dbo.GoldItemSupplierLabors', N'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID(N'dbo.GoldItemSupplierLabors') AND name = N'UX_GoldItemSupplierLabors_GoldItemId')
BEGIN
    CREATE UNIQUE NONCLUSTERED INDEX [UX_GoldItemSupplierLabors_GoldItemId]
        ON [dbo].[GoldItemSupplierLabors] ([GoldItemId]);
END;
""";

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(UpSql, suppressTransaction: false);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
IF OBJECT_ID(N'dbo.GoldItemSupplierLabors', N'U') IS NOT NULL
    DROP TABLE [dbo].[GoldItemSupplierLabors];
""", suppressTransaction: false);
    }
}
