using Microsoft.EntityFrameworkCore.Migrations;
using ZalvoFen.Persistence.Data;

#nullable disable

namespace ZalvoFen.Persistence.Data.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(ZalvoFenDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260513180931_AddJewelryRepairModule")]
    public partial class AddJewelryRepairModule : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Child tables are dropped before their parents, so CustomerLedgerTransactions goes
            // ahead of CustomerLedgers and DailyClosureExpenses ahead of DailyClosures. Dropping a
            // parent first would fail while a foreign key still references it.
            migrationBuilder.DropTable(
                name: "CustomerLedgerTransactions");

            migrationBuilder.DropTable(
                name: "DailyClosureExpenses");

            migrationBuilder.DropTable(
                name: "DiamondItems");

            migrationBuilder.DropTable(
                name: "JewelryRepairOrders");

            // CustomerLedgers and DailyClosures come last because their dependent tables are
            // already gone.
            migrationBuilder.DropTable(
                name: "CustomerLedgers");

            migrationBuilder.DropTable(
                name: "DailyClosures");
        }
    }
}
