/*
 * Runs every statement in InventoryAuditVarianceSettlementSql.InstallStatements in order and
 * blocks rollback by throwing from Down.
 */
using ZalvoFen.Persistence.Services;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZalvoFen.Persistence.Data.Migrations
{
/// <summary>Installs the server-side accounting settlement boundary for completed audits.</summary>
[DbContext(typeof(ZalvoFenDbContext))]
[Migration("20261106200000_AddInventoryAuditShortageSettlement")]
public sealed class AddInventoryAuditShortageSettlement : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // AddLocalInventoryAuditApproval runs this same list again.
        // AllowSettlementOfClosedInventoryCount reads its settlement procedure at run time. An
        // edit to the list therefore also changes what those migrations execute.
        foreach (var statement in InventoryAuditVarianceSettlementSql.InstallStatements)
            migrationBuilder.Sql(statement);
    }

    /// <summary>
    /// A downgrade that targets an earlier migration stops here.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) => throw new NotSupportedException(
        "Removing financial audit settlement history is not a safe automatic rollback.");
}
}
