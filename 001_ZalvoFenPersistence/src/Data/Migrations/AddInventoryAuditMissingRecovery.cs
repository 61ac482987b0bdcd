/*
 * Adds missing-item recovery for inventory audits by running
 * InventoryAuditMissingRecoverySql.InstallStatements one by one. The migration cannot be reversed.
 */
using ZalvoFen.Persistence.Services;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZalvoFen.Persistence.Data.Migrations
{
[DbContext(typeof(ZalvoFenDbContext))]
[Migration("20261106210000_AddInventoryAuditMissingRecovery")]
public sealed class AddInventoryAuditMissingRecovery : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Statements run in list order, one Sql operation for each.
        foreach (var statement in InventoryAuditMissingRecoverySql.InstallStatements)
            migrationBuilder.Sql(statement);
    }

    /// <summary>
    /// Throwing makes any downgrade past this point fail, so recovery history and financial rows
    /// are not dropped.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) => throw new NotSupportedException(
        "Removing missing-item recovery history and financial records is not a safe automatic rollback.");
}
}
