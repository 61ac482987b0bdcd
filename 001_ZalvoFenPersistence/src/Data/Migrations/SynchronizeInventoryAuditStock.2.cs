/*
 * Creates the dbo.InventoryAuditTrayShortages table and grants a narrow set of table and column
 * permissions to two database roles. It then runs the Guard, Apply and Recover scripts from
 * InventoryAuditStockSyncSql and grants EXECUTE on seven procedures across two roles. Its
 * migration ID sorts before AddTrayShortageManualWeightRecovery, which later works on the same
 * table and grants. Each step is a separate command inside the migration transaction, and rollback
 * is refused.
 */
using ZalvoFen.Persistence.Services;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZalvoFen.Persistence.Data.Migrations;

/// <summary>
/// Adds tray shortage tracking and the inventory audit stock synchronization
/// procedures together with their permissions.
/// </summary>
[DbContext(typeof(ZalvoFenDbContext))]
[Migration(MigrationId)]
public sealed class SynchronizeInventoryAuditStock : Migration
{
    public const string MigrationId = "20270602170000_SynchronizeInventoryAuditStock";
    /// <summary>
    /// This class holds six 64-hex-character constants; RestoreProcedureHash matches
    /// RestoreProcedureHashAlt in AddTrayShortageManualWeightRecovery.
    /// </summary>
    public const string SynchronizeProcedureHash =
        "CE0280A922F88EE396502664329401A779F6F96488A0789CB8D7C667B24CEB7F";
    public const string RestoreProcedureHash =
        "626838E109D59E7E2475A5570281FFD06376925A38B6FA2A75DDDD849ACCC8EB";
    public const string IntermediateRestoreProcedureHash2 =
        "3DF249389AE6F18175B261AAE3F7876C877D48DB6146D6630D8079C1F1F43562";
    public const string LegacyRestoreProcedureHash =
        "DE7794A2E671D8B3E25ECD03BD005711738EC9931ACE8D966109952C59834CDA";
    public const string IntermediateRestoreProcedureHash =
        "E0E1912A59321E811A3B40AA0BFA8322CA719ABC91DEC806F19C8751762B80A7";
    public const string GuardTriggerHash =
        "9285A9AB302BDE957665F7B8EFAFA4976CC96BB5D437F2D3CF010C02F421DAE9";

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // AuditLineId is the primary key, so there is at most one shortage row per audit line. The
        // CREATE TABLE has no existence check, so Up fails on a database that already has the
        // table. The runtime role gets SELECT plus an explicit DENY on writes, and in SQL Server a
        // DENY outweighs any GRANT that reaches the role through another membership. The executor
        // role may insert rows but is given no DELETE, and it may update only the recovery, count
        // and weight columns listed.
        migrationBuilder.Sql("""
CREATE TABLE dbo.InventoryAuditTrayShortages(
    AuditLineId uniqueidentifier NOT NULL CONSTRAINT PK_InventoryAuditTrayShortages PRIMARY KEY,
    GoldItemId uniqueidentifier NOT NULL,
    MissingPieces int NOT NULL,
    RecoveredAt datetime2(7) NULL,
    RecoveredByUserId uniqueidentifier NULL,
    RecoveredByUsername nvarchar(256) NULL,
    MissingWeight decimal(18,3) NULL,
    CONSTRAINT FK_InventoryAuditTrayShortages_Line FOREIGN KEY(AuditLineId) REFERENCES dbo.InventoryAuditLines(Id),
    CONSTRAINT FK_InventoryAuditTrayShortages_Item FOREIGN KEY(GoldItemId) REFERENCES dbo.GoldItems(Id)
);
GRANT SELECT, INSERT ON OBJECT::dbo.InventoryAuditTrayShortages TO [ZalvoFenInventoryAuditApprovalExecutor];
GRANT UPDATE (RecoveredAt,RecoveredByUserId,RecoveredByUsername,MissingPieces,MissingWeight) ON OBJECT::dbo.InventoryAuditTrayShortages TO [ZalvoFenInventoryAuditApprovalExecutor];
GRANT SELECT ON OBJECT::dbo.InventoryAuditTrayShortages TO [ZalvoFenInventoryAuditRuntime];
DENY INSERT, UPDATE, DELETE ON OBJECT::dbo.InventoryAuditTrayShortages TO [ZalvoFenInventoryAuditRuntime];
GRANT UPDATE (PieceCount, GrossWeight, NetWeight) ON OBJECT::dbo.GoldItems TO [ZalvoFenInventoryAuditApprovalExecutor];
GRANT SELECT (ClosureDate,IsDeleted) ON OBJECT::dbo.DailyClosures TO [ZalvoFenInventoryAuditApprovalExecutor];
GRANT INSERT ON OBJECT::dbo.AuditLogs TO [ZalvoFenInventoryAuditApprovalExecutor];
""", suppressTransaction: false);

        // The three scripts run as separate commands in this order, after the table exists and
        // before the EXECUTE grants below. Those grants fail unless the procedures they name exist
        // by then. CRLF normalisation keeps the text sent to the server the same regardless of
        // source line endings.
        migrationBuilder.Sql(InventoryAuditStockSyncSql.Guard.ReplaceLineEndings("\r\n"), suppressTransaction: false);
        migrationBuilder.Sql(InventoryAuditStockSyncSql.Apply.ReplaceLineEndings("\r\n"), suppressTransaction: false);
        migrationBuilder.Sql(InventoryAuditStockSyncSql.Recover.ReplaceLineEndings("\r\n"), suppressTransaction: false);
        // The approver role receives EXECUTE on two procedures, and the runtime role receives it
        // on all seven.
        migrationBuilder.Sql("""
GRANT EXECUTE ON OBJECT::dbo.SynchronizeInventoryAuditStock TO [ZalvoFenInventoryAuditApprover];
GRANT EXECUTE ON OBJECT::dbo.SynchronizeInventoryAuditStock TO [ZalvoFenInventoryAuditRuntime];
GRANT EXECUTE ON OBJECT::dbo.RestoreInventoryAuditTrayShortage TO [ZalvoFenInventoryAuditApprover];
GRANT EXECUTE ON OBJECT::dbo.RestoreInventoryAuditTrayShortage TO [ZalvoFenInventoryAuditRuntime];
GRANT EXECUTE ON OBJECT::dbo.CompleteMatchedInventoryAudit TO [ZalvoFenInventoryAuditRuntime];
GRANT EXECUTE ON OBJECT::dbo.SettleIndividualInventoryAuditShortages TO [ZalvoFenInventoryAuditRuntime];
GRANT EXECUTE ON OBJECT::dbo.RestoreMissingInventoryAuditItem TO [ZalvoFenInventoryAuditRuntime];
GRANT EXECUTE ON OBJECT::dbo.ReadInventoryAuditMissingRecoveryCandidate TO [ZalvoFenInventoryAuditRuntime];
GRANT EXECUTE ON OBJECT::dbo.ReadInventoryAuditMissingRecoveryResult TO [ZalvoFenInventoryAuditRuntime];
""", suppressTransaction: false);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
        => throw new NotSupportedException(
            "Restore the verified pre-upgrade backup to roll back stock synchronization.");
}
