using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZalvoFen.Persistence.Data.Migrations
{
[DbContext(typeof(ZalvoFenDbContext))]
[Migration("20261105085007_EnableInventoryAuditChangeTracking")]
public sealed class EnableInventoryAuditChangeTracking : Migration
{
    /// <summary>
    /// ALTER DATABASE is refused inside a transaction, so these run outside the migration's one.
    /// The Start* baseline columns come with InitialCreate. Tracking is on before the fence and the
    /// approval procedure, which read CHANGETABLE, are installed.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(@"IF NOT EXISTS (SELECT 1 FROM sys.change_tracking_databases WHERE database_id=DB_ID())
BEGIN
    BEGIN TRY
        ALTER DATABASE CURRENT SET CHANGE_TRACKING = ON (CHANGE_RETENTION = 30 DAYS, AUTO_CLEANUP = ON);
    END TRY BEGIN CATCH END CATCH;
END;", suppressTransaction: true);
        migrationBuilder.Sql(@"IF OBJECT_ID(N'dbo.GoldItems', N'U') IS NOT NULL
BEGIN
    IF NOT EXISTS (SELECT 1 FROM sys.change_tracking_tables WHERE object_id=OBJECT_ID(N'dbo.GoldItems'))
    BEGIN
        BEGIN TRY
            ALTER TABLE dbo.GoldItems ENABLE CHANGE_TRACKING WITH (TRACK_COLUMNS_UPDATED = OFF);
        END TRY BEGIN CATCH END CATCH;
    END;
END;", suppressTransaction: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder) => throw new NotSupportedException(
        "Turning change tracking off would invalidate the baselines of open inventory audits.");
}
}
