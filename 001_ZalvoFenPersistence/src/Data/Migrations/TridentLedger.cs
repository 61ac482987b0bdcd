using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZalvoFen.Persistence.Data.Migrations
{
    [DbContext(typeof(ZalvoFenDbContext))]
    [Migration("20260627215115_TridentLedger")]
    public partial class TridentLedger : Migration
    {
        // The body of this migration is not in the code base and nothing records what it
        // changed, so it changes nothing. Its id stays so that databases which already list it in
        // __EFMigrationsHistory keep the same chain.

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
