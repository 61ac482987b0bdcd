/*
 * Adds two pricing settings to AppConfigurations and removes them again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZalvoFen.Persistence.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZalvoFenDbContext))]
    [Migration("20270601234567_AddLaborPricingSettings")]
    public class AddLaborPricingSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows get NULL. decimal(18,3) holds up to 15 integer digits and 3 fractional
            // digits, for example 123456789012345.678.
            migrationBuilder.AddColumn<decimal>(
                name: "FixedLaborPerGram",
                table: "AppConfigurations",
                type: "decimal(18,3)",
                precision: 18,
                scale: 3,
                nullable: true);

            // The column is non-nullable, so a default is required. Every existing configuration
            // row starts with pricing rules turned off (false).
            migrationBuilder.AddColumn<bool>(
                name: "EnablePricingRules",
                table: "AppConfigurations",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Columns are dropped in the reverse order of creation, and any values stored in them
            // are lost.
            migrationBuilder.DropColumn(
                name: "EnablePricingRules",
                table: "AppConfigurations");

            migrationBuilder.DropColumn(
                name: "FixedLaborPerGram",
                table: "AppConfigurations");
        }
    }
}
