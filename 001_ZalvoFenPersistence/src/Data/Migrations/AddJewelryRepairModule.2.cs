using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.EntityFrameworkCore;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace ZalvoFen.Persistence.Data.Migrations
{
    [DbContext(typeof(ZalvoFenDbContext))]
    [Migration("20260513180931_AddJewelryRepairModule")]
    public partial class AddJewelryRepairModule : Migration
    {
    }
}
