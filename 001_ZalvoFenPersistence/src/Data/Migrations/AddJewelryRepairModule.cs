/*
 * Sets up the schema for a jewelry shop's customer credit ledgers, end-of-day cash closures with
 * their expenses, and repair orders, on SQL Server. Up creates four tables; Down drops these and
 * two more. Every table shares the same base columns: a Guid key, CreatedAt and UpdatedAt
 * timestamps, an IsDeleted flag and a rowversion concurrency token. Money columns use
 * decimal(18,2), while gold and weight columns use decimal(18,3). The class attributes bind the
 * migration to ZalvoFenDbContext and give the ID that EF Core records in its history table once
 * the migration has run.
 */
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
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Creates the four tables the program maps. CustomerLedgers.Notes comes later with
            // 20270602220000_AddCustomerNotes. CustomerLedgerTransactions and DiamondItems, which
            // Down also drops, have no entity in the program, so their columns are unknown and
            // they are not created here.
            migrationBuilder.CreateTable(
                name: "CustomerLedgers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CustomerName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    PhoneNumber = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Address = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CreditLimit = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    CreditLimitUSD = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    CreditLimitGold = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    CurrencyCode = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    MonthlyInterestRate = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    HardLimitEnabled = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // The rowversion column is filled in by SQL Server on every insert and update.
                    // rowVersion: true makes EF Core include it in UPDATE and DELETE filters, so a
                    // write made with a stale value affects zero rows and raises
                    // DbUpdateConcurrencyException. The credit limits come in three scales, one
                    // per CurrencyCode amount, USD and gold, each checked separately by whatever
                    // reads them.
                    table.PrimaryKey("PK_CustomerLedgers", x => x.Id);
                });

            // A closure keeps parallel figures for local cash, USD and gold. The gold columns use
            // scale 3, so SQL Server rounds 12.3456 to 12.346 on insert, while the scale-2 money
            // columns round 10.005 to 10.01.
            migrationBuilder.CreateTable(
                name: "DailyClosures",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ClosureDate = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CutoffTime = table.Column<DateTime>(type: "datetime2", nullable: false),
                    TotalSystemSales = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    TotalSystemPurchases = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    ActualCashInRegister = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    ActualCashInRegisterUSD = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    ActualGoldInRegister = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    TotalExpenses = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    NetDifference = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    NetDifferenceUSD = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    NetDifferenceGold = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    TotalDeferredDebts = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    ClosedBy = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Notes = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // DailyClosures must exist before DailyClosureExpenses is created, because
                    // that table's foreign key points at this primary key.
                    table.PrimaryKey("PK_DailyClosures", x => x.Id);
                });

            // Status is plain nvarchar(max), so the database accepts any text and valid states are
            // kept only by the application. OrderNumber has no unique constraint, and an
            // nvarchar(max) column can't be an index key in SQL Server, so duplicate order numbers
            // are not rejected here.
            migrationBuilder.CreateTable(
                name: "JewelryRepairOrders",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    OrderNumber = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CustomerName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    PhoneNumber = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ItemType = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ProblemDescription = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Weight = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Karat = table.Column<int>(type: "int", nullable: false),
                    Status = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ExpectedCost = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    AmountPaid = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    ExpectedDeliveryDate = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // Weight uses scale 3 to match the gold columns, and Karat is a whole number.
                    table.PrimaryKey("PK_JewelryRepairOrders", x => x.Id);
                });

            // DailyClosureId is nullable, so an expense row can be saved before or without being
            // attached to a closure.
            migrationBuilder.CreateTable(
                name: "DailyClosureExpenses",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Description = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    DailyClosureId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // Id is the only key, and Description and Amount are required, so nothing
                    // stops two identical expenses on the same closure.
                    table.PrimaryKey("PK_DailyClosureExpenses", x => x.Id);
                    // No onDelete is given, so the constraint uses ReferentialAction.NoAction.
                    // Deleting a DailyClosures row that still has expenses is rejected by SQL
                    // Server rather than cascading or nulling the link. Soft deletes through
                    // IsDeleted do not touch the constraint.
                    table.ForeignKey(
                        name: "FK_DailyClosureExpenses_DailyClosures_DailyClosureId",
                        column: x => x.DailyClosureId,
                        principalTable: "DailyClosures",
                        principalColumn: "Id");
                });

            // SQL Server does not index foreign key columns on its own. This index serves loading
            // a closure's expenses and the check made when a closure row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_DailyClosureExpenses_DailyClosureId",
                table: "DailyClosureExpenses",
                column: "DailyClosureId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table only succeeds if it exists at that point. A missing table stops the
            // revert with an error, and the later drops do not run.
            migrationBuilder.DropTable(
                name: "CustomerLedgerTransactions");

            // Expenses are dropped before DailyClosures because their foreign key still references
            // it. Swapping the two drops would make SQL Server refuse to drop the referenced
            // table.
            migrationBuilder.DropTable(
                name: "DailyClosureExpenses");

            // Each drop removes the table with all its rows, so reverting this migration loses the
            // stored data for good.
            migrationBuilder.DropTable(
                name: "DiamondItems");

            // JewelryRepairOrders has no foreign keys in either direction, so its place in the
            // drop order doesn't matter.
            migrationBuilder.DropTable(
                name: "JewelryRepairOrders");

            // CustomerLedgers is not referenced by any foreign key created in Up, so it can be
            // dropped at any point.
            migrationBuilder.DropTable(
                name: "CustomerLedgers");

            // This drop has to stay after the DailyClosureExpenses drop, because only then is its
            // primary key no longer referenced.
            migrationBuilder.DropTable(
                name: "DailyClosures");
        }
    }
}
