using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZalvoFen.Persistence.Data.Migrations
{
    [DbContext(typeof(ZalvoFenDbContext))]
    [Migration("20260627215115_TridentLedger")]
    public partial class TridentLedger : Migration
    {
    }
}
