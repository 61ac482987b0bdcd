/*
 * Ensures dbo.InventoryAuditTrayShortages has a MissingWeight column, backfills that column from
 * audit line weights, reissues role grants and reruns the shared Recover script from
 * InventoryAuditStockSyncSql. The steps are separate SQL commands run in a fixed order inside the
 * migration transaction, and Down refuses to run.
 */
using ZalvoFen.Persistence.Services;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZalvoFen.Persistence.Data.Migrations;

/// <summary>
/// Adds the missing weight column to tray shortages and refreshes the shortage restore procedure.
/// </summary>
[DbContext(typeof(ZalvoFenDbContext))]
[Migration(MigrationId)]
public sealed class AddTrayShortageManualWeightRecovery : Migration
{
    public const string MigrationId = "20270602180000_AddTrayShortageManualWeightRecovery";
    public const string RestoreProcedureHash =
        "304A9C39F54085ADCB5B260C8D3180A1950BC20490637CCEEDB263537A8C9C20";
    /// <summary>
    /// This value equals RestoreProcedureHash in SynchronizeInventoryAuditStock.
    /// </summary>
    public const string RestoreProcedureHashAlt =
        "626838E109D59E7E2475A5570281FFD06376925A38B6FA2A75DDDD849ACCC8EB";

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
IF NOT EXISTS (
    SELECT 1 FROM sys.columns 
    WHERE object_id = OBJECT_ID(N'dbo.InventoryAuditTrayShortages') 
    AND name = N'MissingWeight'
)
BEGIN
    ALTER TABLE dbo.InventoryAuditTrayShortages ADD MissingWeight decimal(18,3) NULL;
END;
""", suppressTransaction: false);
        // The backfill is kept apart from the ALTER because SQL Server compiles a whole batch
        // before running it and would reject the new column name. Only NULL weights are filled:
        // ExpectedWeight 12.3456 and ScannedWeight 10.1 give ROUND(2.2456, 3) = 2.246, and a scan
        // heavier than expected gives a negative weight.
        migrationBuilder.Sql("""

UPDATE n 
SET MissingWeight = ROUND(l.ExpectedWeight - l.ScannedWeight, 3) 
FROM dbo.InventoryAuditTrayShortages n 
JOIN dbo.InventoryAuditLines l ON l.Id = n.AuditLineId 
WHERE n.MissingWeight IS NULL;

GRANT SELECT, INSERT ON OBJECT::dbo.InventoryAuditTrayShortages TO [ZalvoFenInventoryAuditApprovalExecutor];
GRANT UPDATE (RecoveredAt,RecoveredByUserId,RecoveredByUsername,MissingPieces,MissingWeight) ON OBJECT::dbo.InventoryAuditTrayShortages TO [ZalvoFenInventoryAuditApprovalExecutor];
GRANT SELECT ON OBJECT::dbo.InventoryAuditTrayShortages TO [ZalvoFenInventoryAuditRuntime];
GRANT UPDATE (PieceCount, GrossWeight, NetWeight) ON OBJECT::dbo.GoldItems TO [ZalvoFenInventoryAuditApprovalExecutor];
""", suppressTransaction: false);

        // Line endings are rewritten to CRLF so that the script text sent to the server is the
        // same whatever line endings the source was built with.
        migrationBuilder.Sql(InventoryAuditStockSyncSql.Recover.ReplaceLineEndings("\r\n"), suppressTransaction: false);
        migrationBuilder.Sql("""
GRANT EXECUTE ON OBJECT::dbo.RestoreInventoryAuditTrayShortage TO [ZalvoFenInventoryAuditApprover];
GRANT EXECUTE ON OBJECT::dbo.RestoreInventoryAuditTrayShortage TO [ZalvoFenInventoryAuditRuntime];
""", suppressTransaction: false);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
        => throw new NotSupportedException("Restore the verified pre-upgrade backup to roll back database upgrades.");
}
