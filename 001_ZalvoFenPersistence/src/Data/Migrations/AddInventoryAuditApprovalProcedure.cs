using ZalvoFen.Persistence.Services;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZalvoFen.Persistence.Data.Migrations
{
[DbContext(typeof(ZalvoFenDbContext))]
[Migration("20261106192000_AddInventoryAuditApprovalProcedure")]
public sealed class AddInventoryAuditApprovalProcedure : Migration
{
    /// <summary>
    /// Needs the fence role (previous migration) and IsWeightMeasured (20261104120000); creates the
    /// approver role and the executor user that 20261106200000 and later grant to.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        foreach (var statement in InventoryAuditApprovalSql.InstallStatements)
            migrationBuilder.Sql(statement);
    }

    protected override void Down(MigrationBuilder migrationBuilder) => throw new NotSupportedException(
        "The approval procedure and its audit are permanent; rollback requires a separately reviewed data-preserving procedure.");
}
}
