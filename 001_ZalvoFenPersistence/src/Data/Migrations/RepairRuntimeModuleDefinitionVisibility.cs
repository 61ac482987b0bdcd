/*
 * Executes each statement of GoldItemsWriteFenceSql.InstallStatements in order and refuses to be
 * rolled back.
 */
using ZalvoFen.Persistence.Services;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZalvoFen.Persistence.Data.Migrations
{
[DbContext(typeof(ZalvoFenDbContext))]
[Migration("20261107120000_RepairRuntimeModuleDefinitionVisibility")]
public sealed class RepairRuntimeModuleDefinitionVisibility : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        foreach (var statement in GoldItemsWriteFenceSql.InstallStatements)
            migrationBuilder.Sql(statement);
    }

    /// <summary>
    /// Throwing keeps the installed definitions in place; per the message, runtime schema
    /// verification depends on them.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) => throw new NotSupportedException(
        "Removing module-definition visibility would block fail-closed runtime schema verification.");
}
}
