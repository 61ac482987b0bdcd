using ZalvoFen.Persistence.Services;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZalvoFen.Persistence.Data.Migrations
{
[DbContext(typeof(ZalvoFenDbContext))]
[Migration("20261105211734_AddGoldItemsWriteFence")]
public sealed class AddGoldItemsWriteFence : Migration
{
    /// <summary>
    /// Creates the fence role and executor user that the approval procedure and the settlement
    /// migrations after it name, then the fence procedure and triggers.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        foreach (var statement in GoldItemsWriteFenceSql.InstallStatements)
            migrationBuilder.Sql(statement);
    }

    protected override void Down(MigrationBuilder migrationBuilder) => throw new NotSupportedException(
        "Removing the GoldItems write fence would let stock change under an inventory audit approval.");
}
}
