/*
 * Sets up the database side of inventory audit stock synchronization by creating
 * dbo.InventoryAuditTrayShortages, keyed by audit line and tied to a gold item. It grants the
 * approval executor role narrow read, insert and column-update rights and leaves the runtime role
 * read-only on that table. It then runs the Guard, Apply and Recover scripts from
 * InventoryAuditStockSyncSql and finally grants execute on the audit procedures. Down throws, so
 * rollback means restoring a backup.
 */
using System;
using ZalvoFen.Persistence.Services;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZalvoFen.Persistence.Data.Migrations
{
    [DbContext(typeof(ZalvoFenDbContext))]
    [Migration(MigrationId)]
    public sealed class SynchronizeInventoryAuditStock : Migration
    {
        public const string MigrationId = "20270602170000_SynchronizeInventoryAuditStock";
        public const string SynchronizeProcedureHash = "CE0280A922F88EE396502664329401A779F6F96488A0789CB8D7C667B24CEB7F";
        public const string RestoreProcedureHash = "626838E109D59E7E2475A5570281FFD06376925A38B6FA2A75DDDD849ACCC8EB";
        public const string IntermediateRestoreProcedureHash2 = "3DF249389AE6F18175B261AAE3F7876C877D48DB6146D6630D8079C1F1F43562";
        public const string LegacyRestoreProcedureHash = "DE7794A2E671D8B3E25ECD03BD005711738EC9931ACE8D966109952C59834CDA";
        public const string IntermediateRestoreProcedureHash = "E0E1912A59321E811A3B40AA0BFA8322CA719ABC91DEC806F19C8751762B80A7";
        public const string GuardTriggerHash = "9285A9AB302BDE957665F7B8EFAFA4976CC96BB5D437F2D3CF010C02F421DAE9";
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The CREATE TABLE has no existence guard, so this batch fails if the table is already
            // there. AuditLineId is the primary key, so each audit line has at most one shortage
            // row. The UPDATE grant covers only the listed columns, so the executor role cannot
            // change AuditLineId or GoldItemId. The DENY blocks the runtime role from inserting,
            // updating or deleting rows directly, leaving it the SELECT granted just before.
            migrationBuilder.Sql(
@"CREATE TABLE dbo.InventoryAuditTrayShortages(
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
GRANT INSERT ON OBJECT::dbo.AuditLogs TO [ZalvoFenInventoryAuditApprovalExecutor];");
            // The three scripts run in this fixed order, each as its own batch with line endings
            // normalized to CRLF.
            migrationBuilder.Sql(InventoryAuditStockSyncSql.Guard.ReplaceLineEndings("\r\n"));
            migrationBuilder.Sql(InventoryAuditStockSyncSql.Apply.ReplaceLineEndings("\r\n"));
            migrationBuilder.Sql(InventoryAuditStockSyncSql.Recover.ReplaceLineEndings("\r\n"));
            // Every named procedure must already exist when this batch runs, or its GRANT fails.
            migrationBuilder.Sql(
@"GRANT EXECUTE ON OBJECT::dbo.SynchronizeInventoryAuditStock TO [ZalvoFenInventoryAuditApprover];
GRANT EXECUTE ON OBJECT::dbo.SynchronizeInventoryAuditStock TO [ZalvoFenInventoryAuditRuntime];
GRANT EXECUTE ON OBJECT::dbo.RestoreInventoryAuditTrayShortage TO [ZalvoFenInventoryAuditApprover];
GRANT EXECUTE ON OBJECT::dbo.RestoreInventoryAuditTrayShortage TO [ZalvoFenInventoryAuditRuntime];
GRANT EXECUTE ON OBJECT::dbo.CompleteMatchedInventoryAudit TO [ZalvoFenInventoryAuditRuntime];
GRANT EXECUTE ON OBJECT::dbo.SettleIndividualInventoryAuditShortages TO [ZalvoFenInventoryAuditRuntime];
GRANT EXECUTE ON OBJECT::dbo.RestoreMissingInventoryAuditItem TO [ZalvoFenInventoryAuditRuntime];
GRANT EXECUTE ON OBJECT::dbo.ReadInventoryAuditMissingRecoveryCandidate TO [ZalvoFenInventoryAuditRuntime];
GRANT EXECUTE ON OBJECT::dbo.ReadInventoryAuditMissingRecoveryResult TO [ZalvoFenInventoryAuditRuntime];");
        }
        /// <summary>
        /// Rolling back past this migration through EF fails with this exception.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder) => throw new NotSupportedException(
            "Restore the verified pre-upgrade backup to roll back stock synchronization.");
    }
}
