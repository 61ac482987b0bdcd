using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZalvoFen.Persistence.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZalvoFenDbContext))]
    [Migration("20260709144416_OmniscientAuditFixes")]
    public partial class OmniscientAuditFixes : Migration
    {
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
