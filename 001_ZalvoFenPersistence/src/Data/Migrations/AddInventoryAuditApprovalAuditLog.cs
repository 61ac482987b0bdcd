/*
 * Installs the inventory-audit approval objects by running each SQL statement from
 * InventoryAuditApprovalSql.InstallStatements in list order. Rolling back is refused.
 */
using ZalvoFen.Persistence.Services;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZalvoFen.Persistence.Data.Migrations
{
[DbContext(typeof(ZalvoFenDbContext))]
[Migration("20270602120000_AddInventoryAuditApprovalAuditLog")]
public sealed class AddInventoryAuditApprovalAuditLog : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Each statement is sent as its own Sql operation, so the order of the list is the order
        // of execution.
        foreach (var statement in InventoryAuditApprovalSql.InstallStatements)
            migrationBuilder.Sql(statement);
    }
    /// <summary>
    /// Throwing here makes any EF Core downgrade past this migration stop with
    /// NotSupportedException.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) => throw new NotSupportedException(
        "The immutable approval audit is permanent; rollback requires a separately reviewed data-preserving procedure.");
}
}
