/*
 * Runs the approval install statements, then the variance settlement install statements, in that
 * sequence. Rollback is refused.
 */
using ZalvoFen.Persistence.Services;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZalvoFen.Persistence.Data.Migrations
{
[DbContext(typeof(ZalvoFenDbContext))]
[Migration("20270602130000_AddLocalInventoryAuditApproval")]
public sealed class AddLocalInventoryAuditApproval : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Approval statements run first. Both lists are the same ones executed by
        // AddInventoryAuditApprovalAuditLog and AddInventoryAuditShortageSettlement.
        foreach (var statement in InventoryAuditApprovalSql.InstallStatements)
            migrationBuilder.Sql(statement);
        foreach (var statement in InventoryAuditVarianceSettlementSql.InstallStatements)
            migrationBuilder.Sql(statement);
    }
    protected override void Down(MigrationBuilder migrationBuilder) => throw new NotSupportedException(
        "Local audit approval changes are data-preserving and require a separately reviewed forward-only rollback.");
}
}
