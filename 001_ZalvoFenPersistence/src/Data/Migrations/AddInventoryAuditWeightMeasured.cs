/*
 * An Entity Framework Core migration that adds a nullable bit column, IsWeightMeasured, to
 * InventoryAuditLines when applied and drops it when rolled back.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZalvoFen.Persistence.Data.Migrations;

[DbContext(typeof(ZalvoFenDbContext))]
[Migration("20261104120000_AddInventoryAuditWeightMeasured")]
public class AddInventoryAuditWeightMeasured : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Because the column is nullable and has no default, existing audit lines get NULL in it.
        migrationBuilder.AddColumn<bool>(
            name: "IsWeightMeasured",
            table: "InventoryAuditLines",
            type: "bit",
            nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column discards any values stored in it, and running Up again brings it
        // back empty.
        migrationBuilder.DropColumn(
            name: "IsWeightMeasured",
            table: "InventoryAuditLines");
    }
}
