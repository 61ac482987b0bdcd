/*
 * Creates the dbo.GoldItemSupplierLabors table with a unique index on GoldItemId, and Down drops
 * the table. Each step is guarded, so a rerun skips whatever already exists.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace ZalvoFen.Persistence.Data.Migrations
{
    [DbContext(typeof(ZalvoFenDbContext))]
    [Migration(MigrationId)]
    public sealed class AddGoldItemSupplierLabor : Migration
    {
        public const string MigrationId = "20270602230000_AddGoldItemSupplierLabor";

        /// <summary>
        /// The index has its own existence check, so it is still added when the table exists
        /// without it. The index is unique and unfiltered, so at most one row per GoldItemId can
        /// exist. A row with IsDeleted set still blocks a new row for the same item.
        /// </summary>
        public const string UpSql = @"IF OBJECT_ID(N'dbo.GoldItemSupplierLabors', N'U') IS NULL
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
END;";

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(UpSql);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table removes its index with it.
            migrationBuilder.Sql(@"IF OBJECT_ID(N'dbo.GoldItemSupplierLabors', N'U') IS NOT NULL
    DROP TABLE [dbo].[GoldItemSupplierLabors];");
        }
    }
}
