/*
 * Makes sure dbo.InventoryAuditTrayShortages has a MissingWeight column and backfills it from each
 * row's audit line. It then reapplies the audit roles' permissions, reruns the shared Recover
 * script and grants execute on the restore procedure. Down throws instead of rolling back.
 */
using System;
using ZalvoFen.Persistence.Services;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZalvoFen.Persistence.Data.Migrations
{
    [DbContext(typeof(ZalvoFenDbContext))]
    [Migration(MigrationId)]
    public sealed class AddTrayShortageManualWeightRecovery : Migration
    {
        public const string MigrationId = "20270602180000_AddTrayShortageManualWeightRecovery";
        public const string RestoreProcedureHash = "304A9C39F54085ADCB5B260C8D3180A1950BC20490637CCEEDB263537A8C9C20";
        public const string RestoreProcedureHashAlt = "626838E109D59E7E2475A5570281FFD06376925A38B6FA2A75DDDD849ACCC8EB";
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Skipped when the column exists, as it does when the table came from
            // SynchronizeInventoryAuditStock, whose CREATE TABLE already declares MissingWeight.
            migrationBuilder.Sql(@"IF NOT EXISTS (
    SELECT 1 FROM sys.columns 
    WHERE object_id = OBJECT_ID(N'dbo.InventoryAuditTrayShortages') 
    AND name = N'MissingWeight'
)
BEGIN
    ALTER TABLE dbo.InventoryAuditTrayShortages ADD MissingWeight decimal(18,3) NULL;
END;");
            // This is a separate Sql call, so its batch is compiled after the column exists; in
            // the ALTER's batch, SQL Server would reject MissingWeight. Only NULL rows change:
            // expected 12.3456 minus scanned 10.1 gives ROUND(2.2456, 3) = 2.246.
            migrationBuilder.Sql(@"UPDATE n 
SET MissingWeight = ROUND(l.ExpectedWeight - l.ScannedWeight, 3) 
FROM dbo.InventoryAuditTrayShortages n 
JOIN dbo.InventoryAuditLines l ON l.Id = n.AuditLineId 
WHERE n.MissingWeight IS NULL;

GRANT SELECT, INSERT ON OBJECT::dbo.InventoryAuditTrayShortages TO [ZalvoFenInventoryAuditApprovalExecutor];
GRANT UPDATE (RecoveredAt,RecoveredByUserId,RecoveredByUsername,MissingPieces,MissingWeight) ON OBJECT::dbo.InventoryAuditTrayShortages TO [ZalvoFenInventoryAuditApprovalExecutor];
GRANT SELECT ON OBJECT::dbo.InventoryAuditTrayShortages TO [ZalvoFenInventoryAuditRuntime];
GRANT UPDATE (PieceCount, GrossWeight, NetWeight) ON OBJECT::dbo.GoldItems TO [ZalvoFenInventoryAuditApprovalExecutor];");
            // CRLF line endings make the server receive the same text whatever endings the
            // constant was compiled with.
            migrationBuilder.Sql(InventoryAuditStockSyncSql.Recover.ReplaceLineEndings("\r\n"));
            migrationBuilder.Sql(
@"GRANT EXECUTE ON OBJECT::dbo.RestoreInventoryAuditTrayShortage TO [ZalvoFenInventoryAuditApprover];
GRANT EXECUTE ON OBJECT::dbo.RestoreInventoryAuditTrayShortage TO [ZalvoFenInventoryAuditRuntime];");
        }
        /// <summary>
        /// Rolling back past this migration through EF fails with this exception.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder) => throw new NotSupportedException(
            "Restore the verified pre-upgrade backup to roll back database upgrades.");
    }
}
