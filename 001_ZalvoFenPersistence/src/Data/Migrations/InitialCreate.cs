/*
 * Builds the base SQL Server schema. Up creates 33 tables, each keyed by a uniqueidentifier Id and
 * ending in the same CreatedAt, UpdatedAt, IsDeleted and RowVersion columns, then adds 12 indexes
 * once every table exists. The 24 tables with no foreign key into another table come first. Each
 * of the 9 child tables follows its principal, because CreateTable declares foreign keys inline
 * and the referenced table must already exist. Down drops all 33 so that every child goes before
 * its principal. The later migrations here build on what this creates, such as the GoldItems table
 * and the Start* change-tracking columns of InventoryAuditSessions.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZalvoFen.Persistence.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZalvoFenDbContext))]
    [Migration("20260510212405_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The model's tables, less what the later migrations add without checking first:
            // CustomerLedgers, DailyClosures, DailyClosureExpenses and JewelryRepairOrders
            // (20260513180931_AddJewelryRepairModule), InventoryAuditLines.IsWeightMeasured
            // (20261104120000_AddInventoryAuditWeightMeasured), AppConfigurations.FixedLaborPerGram
            // and EnablePricingRules (20270601234567_AddLaborPricingSettings). The raw inventory-audit
            // tables, DbUpgradeStates and DbUpgradeHistories are left to their SQL.
            migrationBuilder.CreateTable(
                name: "AppConfigurations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    StoreName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    StoreAddress = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    StoreLogoBase64 = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    TaxRegistrationNumber = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ContactPhone = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    VatPercentage = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    ZakatNisabGrams = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    GoldApiKey = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    UsdToIqdRate = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    EurToIqdRate = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    TelegramBotToken = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    TelegramChatId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    GeminiApiKey = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ScaleComPort = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ScaleBaudRate = table.Column<int>(type: "int", nullable: false),
                    ManualGoldPrice = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    ManualGoldPrice24K = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    ManualGoldPrice22K = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    ManualGoldPrice18K = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IsManualGoldPrice = table.Column<bool>(type: "bit", nullable: false),
                    OunceWeight = table.Column<decimal>(type: "decimal(18,7)", precision: 18, scale: 7, nullable: false),
                    InvoiceNote = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    AutoRoundDigits = table.Column<int>(type: "int", nullable: false),
                    LastBackupDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsSetupComplete = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // Only the key constrains this table: there is no CHECK and no unique index,
                    // so the schema accepts any number of settings rows. Every text column is NOT
                    // NULL nvarchar(max), so an insert needs a string, possibly empty, for each of
                    // them. LastBackupDate and UpdatedAt are the only nullable columns. Money and
                    // rate columns keep two decimals and ZakatNisabGrams three. OunceWeight keeps
                    // seven decimals with eleven integer digits, so 28.12345670 is stored as
                    // 28.1234567.
                    table.PrimaryKey("PK_AppConfigurations", x => x.Id);
                });

            // OldValues and NewValues are both NOT NULL, so every log row must carry a string on
            // each side, even when one side has nothing to hold. UserId and TableName are free
            // text with no key into SystemUsers, Employees or any other table. A log row points at
            // other records only through what those strings contain.
            migrationBuilder.CreateTable(
                name: "AuditLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    UserId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    TableName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ActionType = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    OldValues = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    NewValues = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // Only the key is indexed. TableName and UserId are nvarchar(max), which SQL
                    // Server cannot use as index key columns, so filtering log rows by either of
                    // them reads the whole table unless the column type is first narrowed.
                    table.PrimaryKey("PK_AuditLogs", x => x.Id);
                });

            // AccountCode and AccountName are unbounded text with no unique index, so codes stay
            // distinct only if the code that writes accounts keeps them so. AccountType is a plain
            // int with no CHECK, so any int value is stored. IsHidden and IsDeleted are separate
            // bits, and the schema lets an account be hidden, deleted, both or neither.
            migrationBuilder.CreateTable(
                name: "ChartOfAccounts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    AccountCode = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    AccountName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    AccountType = table.Column<int>(type: "int", nullable: false),
                    ParentAccountId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    IsHidden = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // With no other clustered index declared, SQL Server makes this primary key
                    // the clustered index, and the same holds for every table in this migration.
                    table.PrimaryKey("PK_ChartOfAccounts", x => x.Id);
                    // ParentAccountId points back into this same table, so accounts form a tree in
                    // which a null parent marks a top-level account. Restrict is emitted as NO
                    // ACTION on SQL Server, so deleting an account that still has children fails
                    // until they are moved or removed. A cascading delete would be refused here
                    // anyway, because SQL Server rejects ON DELETE CASCADE on a self-referencing
                    // key. The key itself does not prevent a cycle such as A under B under A.
                    table.ForeignKey(
                        name: "FK_ChartOfAccounts_ChartOfAccounts_ParentAccountId",
                        column: x => x.ParentAccountId,
                        principalTable: "ChartOfAccounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Username is the only bounded text column, at 256 characters, and an insert with a
            // longer value fails with a truncation error rather than being cut. No unique index on
            // Username is created here, so duplicate usernames are refused only if the writing
            // code checks for them. BaseSalary, CurrentLoanBalance and the other money columns
            // keep two decimals, so the third decimal digit of a value such as 1250.456 is not
            // kept.
            migrationBuilder.CreateTable(
                name: "Employees",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    FullName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Username = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                    PasswordHash = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    JobRole = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Phone = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    NationalId = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    BaseSalary = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    CurrentLoanBalance = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    AccumulatedExtraHours = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    EarnedVacationDays = table.Column<int>(type: "int", nullable: false),
                    UsedVacationDays = table.Column<int>(type: "int", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // EarnedVacationDays and UsedVacationDays are whole-day ints with no CHECK
                    // between them, so the used count may exceed the earned count.
                    // AccumulatedExtraHours keeps two decimals: 2.25 hours fits exactly, while a
                    // third of an hour is stored as 0.33.
                    table.PrimaryKey("PK_Employees", x => x.Id);
                });

            // Each asset has a ForUs column and a ForThem column rather than one signed amount.
            // The gold and scrap columns keep three decimals and the Usd and Iqd columns two. All
            // eight are NOT NULL, so a row that concerns one asset still stores zeros in the other
            // six columns. DisplayIndex is a plain int with no uniqueness, so two rows can hold
            // the same position.
            migrationBuilder.CreateTable(
                name: "ExcelLedgerRecords",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Date = table.Column<DateTime>(type: "datetime2", nullable: false),
                    TransactionType = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    GoldForUs = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    GoldForThem = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    UsdForUs = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    UsdForThem = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IqdForUs = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IqdForThem = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    ScrapForUs = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    ScrapForThem = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    DisplayIndex = table.Column<int>(type: "int", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // TransactionType is free text rather than an int code, so any string is
                    // accepted, and comparisons on it follow the database's collation.
                    table.PrimaryKey("PK_ExcelLedgerRecords", x => x.Id);
                });

            // Amount and OriginalAmount are both stored with two decimals beside a free-text
            // Currency, and the schema does not relate the two figures. IsIncludedInZReport and
            // ZReportDate are independent: the flag may be set with a null date, or cleared with a
            // date present. Invoices, ReturnReceipts and TradeInReceipts repeat the same pair with
            // the same freedom.
            migrationBuilder.CreateTable(
                name: "Expenses",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Category = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Currency = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    OriginalAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    ExpenseDate = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Notes = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CreatedBy = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    IsIncludedInZReport = table.Column<bool>(type: "bit", nullable: false),
                    ZReportDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // Notes is the only nullable text column. CreatedBy is NOT NULL nvarchar(max),
                    // so every expense names a creator as a string, and that string is not a key
                    // into SystemUsers or Employees.
                    table.PrimaryKey("PK_Expenses", x => x.Id);
                });

            // The later change-tracking, write-fence and approval migrations all act on GoldItems,
            // and the change-tracking migration enables tracking only after finding this table by
            // OBJECT_ID, so this CreateTable must run before them. Barcode is capped at 50
            // characters and is not made unique here. The weight columns and Purity keep three
            // decimals, so a weight entered as 12.3456 cannot keep its fourth decimal. Karat and
            // LocationStatus are plain ints with no CHECK.
            migrationBuilder.CreateTable(
                name: "GoldItems",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Barcode = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    ProductName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ItemType = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Karat = table.Column<int>(type: "int", nullable: false),
                    Purity = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    GrossWeight = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    NetWeight = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    LaborCost = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    StoneCost = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    ProfitMargin = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    SupplierName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    LocationStatus = table.Column<int>(type: "int", nullable: false),
                    PurchasePrice = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    PurchaseGoldRate = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IsBulkItem = table.Column<bool>(type: "bit", nullable: false),
                    PieceCount = table.Column<int>(type: "int", nullable: false),
                    ReservedBySessionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ReservedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ReservedQuantity = table.Column<int>(type: "int", nullable: true),
                    ReservedWeight = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // The four Reserved* columns are nullable and independent, so the schema
                    // allows any mix of set and unset values. ReservedBySessionId has no foreign
                    // key, so it may hold a Guid that matches no row. SQL Server stamps RowVersion
                    // on every insert and update of the row. Its 8 bytes fit exactly into the
                    // varbinary(8) SnapshotRowVersion and ScannedItemRowVersion columns of
                    // InventoryAuditLines.
                    table.PrimaryKey("PK_GoldItems", x => x.Id);
                });

            // GoldItemId ties a labor row to an item by value only. There is no foreign key, so
            // deleting a GoldItems row does not touch this table, and a labor row may name an item
            // that does not exist.
            migrationBuilder.CreateTable(
                name: "GoldItemSupplierLabors",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    GoldItemId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Currency = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // Amount keeps two decimals next to its own Currency, capped at 10 characters,
                    // so each row holds one figure in one currency and the schema converts
                    // nothing. A Currency value longer than 10 characters fails the insert.
                    table.PrimaryKey("PK_GoldItemSupplierLabors", x => x.Id);
                });

            // A session stores its own totals: expected and scanned weight with three decimals,
            // and expected and scanned item counts as ints. These are stored values, not sums over
            // the session's lines, so they agree with InventoryAuditLines only where the writing
            // code keeps them in step. SessionNumber is capped at 50 characters and is not unique.
            // SnapshotVersion and Status are plain ints with no CHECK.
            migrationBuilder.CreateTable(
                name: "InventoryAuditSessions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    SessionNumber = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    StartDate = table.Column<DateTime>(type: "datetime2", nullable: false),
                    EndDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Status = table.Column<int>(type: "int", nullable: false),
                    SnapshotVersion = table.Column<int>(type: "int", nullable: false),
                    TotalExpectedWeight = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    TotalScannedWeight = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    TotalItemsExpected = table.Column<int>(type: "int", nullable: false),
                    TotalItemsScanned = table.Column<int>(type: "int", nullable: false),
                    Notes = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    StartChangeTrackingVersion = table.Column<long>(type: "bigint", nullable: true),
                    StartGoldItemsObjectId = table.Column<int>(type: "int", nullable: true),
                    StartDatabaseId = table.Column<int>(type: "int", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // StartChangeTrackingVersion, StartGoldItemsObjectId and StartDatabaseId are
                    // the baseline columns the change-tracking migration relies on. Their types
                    // match what SQL Server returns from CHANGE_TRACKING_CURRENT_VERSION()
                    // (bigint), OBJECT_ID (int) and DB_ID (int). All three are nullable, so a
                    // session can exist with no baseline. A table gets a new object id when it is
                    // dropped and created again, so a stored id identifies one particular
                    // GoldItems table.
                    table.PrimaryKey("PK_InventoryAuditSessions", x => x.Id);
                });

            // InvoiceId, JournalEntryId and CustomerId are NOT NULL Guids with neither foreign
            // keys nor indexes. An allocation can therefore name an invoice, entry or customer
            // that does not exist, and finding all allocations for one invoice scans the table.
            // PaymentReference is NOT NULL free text.
            migrationBuilder.CreateTable(
                name: "InvoicePaymentAllocations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    InvoiceId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    JournalEntryId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CustomerId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    PaymentReference = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // Amount keeps two decimals and has no CHECK on its sign. No constraint
                    // relates the allocations for an invoice to that invoice's GrandTotal or
                    // AmountPaid; for example, three rows of 100.00 against a 250.00 total are all
                    // accepted.
                    table.PrimaryKey("PK_InvoicePaymentAllocations", x => x.Id);
                });

            // CustomerId is nullable and has no foreign key, while CustomerName and CustomerPhone
            // are NOT NULL text stored on the invoice itself. An invoice can therefore carry a
            // name and phone with no customer id. The Company* columns, InvoiceNoteSnapshot and
            // the two-decimal TaxRateSnapshot are held on the row, so editing AppConfigurations
            // afterwards does not change what a stored invoice says.
            migrationBuilder.CreateTable(
                name: "Invoices",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PaymentMethod = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    InvoiceCurrency = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    InvoiceNumber = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    InvoiceDate = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CustomerId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CustomerName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CustomerPhone = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    IsReturned = table.Column<bool>(type: "bit", nullable: false),
                    ReturnDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    TotalGoldValue = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    TotalLabor = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    TotalStones = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    TotalVAT = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    DiscountAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    GrandTotal = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    RoundingDifference = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    AmountPaid = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    PaymentStatus = table.Column<int>(type: "int", nullable: false),
                    CompanyName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CompanyAddress = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CompanyPhone = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CompanyTaxNumber = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TaxRateSnapshot = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    InvoiceNoteSnapshot = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IsIncludedInZReport = table.Column<bool>(type: "bit", nullable: false),
                    ZReportDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // TotalGoldValue, TotalLabor, TotalStones, TotalVAT, DiscountAmount,
                    // GrandTotal, RoundingDifference and AmountPaid are stored columns, not
                    // computed ones. The database keeps whatever figures are written and does not
                    // recheck how they relate. InvoiceNumber is unbounded text with no unique
                    // index. PaymentStatus is an int, and PaymentMethod and InvoiceCurrency are
                    // free text; no CHECK limits any of them.
                    table.PrimaryKey("PK_Invoices", x => x.Id);
                });

            // LastNumber is an int, whose largest value is 2,147,483,647, so one sequence row can
            // count no higher than that. Prefix and DateKey are nvarchar(max) with no unique index
            // over the pair, so two rows with the same prefix and date key are both accepted.
            migrationBuilder.CreateTable(
                name: "InvoiceSequences",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Prefix = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    DateKey = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    LastNumber = table.Column<int>(type: "int", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // RowVersion changes whenever a sequence row is updated. An update that
                    // compares it with the value read earlier therefore affects no row if another
                    // writer changed LastNumber in between. The schema itself adds no lock or
                    // unique key around this counter.
                    table.PrimaryKey("PK_InvoiceSequences", x => x.Id);
                });

            // EntryNumber is unbounded text, ReferenceNumber is capped at 50 characters and may be
            // null, and Source is NOT NULL free text. None of them is unique, so only Id tells two
            // entries apart.
            migrationBuilder.CreateTable(
                name: "JournalEntries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    EntryNumber = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    EntryDate = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ReferenceNumber = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    Description = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Source = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // Entry lines reference this table through a cascading key, so physically
                    // deleting an entry row also deletes all its lines. Setting IsDeleted is an
                    // ordinary update and leaves the lines as they are.
                    table.PrimaryKey("PK_JournalEntries", x => x.Id);
                });

            // Each account stores a currency balance with two decimals and a gold weight balance
            // with three, plus Karat and Purity columns. The balances are stored values with no
            // link to JournalEntryLines, so nothing in the schema recomputes them from postings.
            migrationBuilder.CreateTable(
                name: "MetalAccounts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    AccountName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CurrencyBalance = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    GoldWeightBalance = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Karat = table.Column<int>(type: "int", nullable: false),
                    Purity = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    AccountType = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // AccountType here is free text, while ChartOfAccounts.AccountType is an int,
                    // so the two columns cannot be compared without a mapping in code.
                    table.PrimaryKey("PK_MetalAccounts", x => x.Id);
                });

            // OwnershipPercentage keeps two decimals and has no CHECK. The schema refuses neither
            // a single value above 100 nor a total across partners other than 100. Three equal
            // shares of 33.333 are stored as 33.33 each and add up to 99.99.
            migrationBuilder.CreateTable(
                name: "Partners",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    FullName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Phone = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    OwnershipPercentage = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    CapitalBalance = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    CurrentAccountBalance = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    ProfitShareDue = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // CapitalBalance, CurrentAccountBalance and ProfitShareDue are stored balances
                    // with two decimals. IsActive and IsDeleted are independent bits.
                    table.PrimaryKey("PK_Partners", x => x.Id);
                });

            // A rule row holds a Karat, a free-text ItemType, a MaxWeight with three decimals and
            // a FlatFeePerPiece with two. Priority is a plain int with no uniqueness, so two
            // active rules can share a priority, and any tie must be broken by the code that
            // chooses among them.
            migrationBuilder.CreateTable(
                name: "PricingRules",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Karat = table.Column<int>(type: "int", nullable: false),
                    ItemType = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    MaxWeight = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    FlatFeePerPiece = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    Priority = table.Column<int>(type: "int", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // IsActive and IsDeleted are independent bits. Nothing stops two rules from
                    // covering the same Karat and ItemType with overlapping MaxWeight values.
                    table.PrimaryKey("PK_PricingRules", x => x.Id);
                });

            // SupplierId is a NOT NULL Guid with no foreign key to Suppliers, and SupplierName is
            // stored beside it, so renaming a supplier leaves existing invoices unchanged.
            // DealType is capped at 50 characters and nullable. PaidAmountIQD, PaidAmountUSD and
            // PaidAmountGold are NOT NULL, so an unpaid amount must be stored as zero.
            // LaborPaidIQD and LaborPaidUSD are nullable, so they can hold null instead.
            migrationBuilder.CreateTable(
                name: "PurchaseInvoices",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    DealType = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    InvoiceNumber = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    InvoiceDate = table.Column<DateTime>(type: "datetime2", nullable: false),
                    SupplierId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    SupplierName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    InvoiceCurrency = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    TotalWeight = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    TotalAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    SecondaryAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    GoldRate = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    PaidAmountIQD = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    PaidAmountUSD = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    PaidAmountGold = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Notes = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    LaborPaidIQD = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    LaborPaidUSD = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // Notes is NOT NULL here, unlike the nullable Notes of Expenses and
                    // InventoryAuditSessions, so an invoice without notes needs an empty string.
                    table.PrimaryKey("PK_PurchaseInvoices", x => x.Id);
                });

            // OriginalInvoiceId is a NOT NULL Guid with no foreign key to Invoices. A receipt can
            // therefore point at an invoice id that does not exist, and receipts that name an
            // invoice do not block deleting that invoice row. TotalRefundAmount and AmountPaid are
            // stored separately with two decimals.
            migrationBuilder.CreateTable(
                name: "ReturnReceipts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PaymentMethod = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    OriginalInvoiceId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ReceiptNumber = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ReturnDate = table.Column<DateTime>(type: "datetime2", nullable: false),
                    TotalRefundAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    AmountPaid = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IsIncludedInZReport = table.Column<bool>(type: "bit", nullable: false),
                    ZReportDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // ReceiptNumber is unbounded text with no unique index, and PaymentMethod is
                    // free text with no list of allowed values.
                    table.PrimaryKey("PK_ReturnReceipts", x => x.Id);
                });

            // Status is free text rather than an int code, so its values are whatever strings are
            // written. GrossWeight and Purity keep three decimals and PurchasePrice two.
            // EstimatedKarat is a plain int.
            migrationBuilder.CreateTable(
                name: "ScrapGoldTransactions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    GrossWeight = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    EstimatedKarat = table.Column<int>(type: "int", nullable: false),
                    Purity = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    PurchasePrice = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    CustomerName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Status = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    TransactionDate = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // CustomerName is NOT NULL text, and the table has no customer id column at
                    // all, so these rows link to customers only by name.
                    table.PrimaryKey("PK_ScrapGoldTransactions", x => x.Id);
                });

            // Each row records one movement, with a Weight of three decimals and a free-text
            // TransactionType and Reference. No column holds a running balance, so any vault total
            // comes from reading rows. The schema allows Weight values of either sign.
            migrationBuilder.CreateTable(
                name: "ScrapVaultTransactions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Karat = table.Column<int>(type: "int", nullable: false),
                    Purity = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Weight = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    TransactionType = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Reference = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    TransactionDate = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // Reference is NOT NULL free text with no foreign key, so it ties a movement
                    // to its source only through what the string holds.
                    table.PrimaryKey("PK_ScrapVaultTransactions", x => x.Id);
                });

            // Name, Phone and Address are all NOT NULL unbounded text, and Name is not unique, so
            // two suppliers may share a name. PurchaseInvoices reference a supplier by SupplierId
            // and also copy the name.
            migrationBuilder.CreateTable(
                name: "Suppliers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Phone = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Address = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Suppliers", x => x.Id);
                });

            // Username is capped at 256 characters and is not unique here. Role is an int with no
            // CHECK, and IsActive and IsDeleted are independent bits. LastLoginDate is nullable,
            // so a user row can exist without any login date.
            migrationBuilder.CreateTable(
                name: "SystemUsers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Username = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                    PasswordHash = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Role = table.Column<int>(type: "int", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    LastLoginDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // PasswordHash is NOT NULL, so a user row cannot be inserted without some
                    // value in that column.
                    table.PrimaryKey("PK_SystemUsers", x => x.Id);
                });

            // CustomerId is nullable with no foreign key, while CustomerName is NOT NULL, so a
            // receipt always names a customer as a string but need not point at a customer row.
            // CreatedBy is capped at 256 characters and nullable, unlike the NOT NULL unbounded
            // CreatedBy of Expenses. NetSettlement is stored beside TotalScrapValue,
            // TotalPurchaseValue and TotalLaborValue, and the schema does not compute it from
            // them.
            migrationBuilder.CreateTable(
                name: "TradeInReceipts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PaymentMethod = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ReceiptNumber = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    TransactionDate = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CustomerName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CustomerId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    TotalScrapValue = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    TotalPurchaseValue = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    TotalLaborValue = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    NetSettlement = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    AmountPaid = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    CreatedBy = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    IsIncludedInZReport = table.Column<bool>(type: "bit", nullable: false),
                    ZReportDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TradeInReceipts", x => x.Id);
                });

            // TotalGoldWithWorkshop and TotalWaste keep three decimals and AccountBalance two.
            // They are stored figures, not sums over ManufacturingOrders, so they change only when
            // written.
            migrationBuilder.CreateTable(
                name: "Workshops",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Phone = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    TotalGoldWithWorkshop = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    TotalWaste = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    AccountBalance = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // Deleting a workshop row cascades to its ManufacturingOrders and from them to
                    // their ManufacturingReceipts, so a single physical delete here can remove two
                    // levels of rows.
                    table.PrimaryKey("PK_Workshops", x => x.Id);
                });

            // Lines copy identifying fields from GoldItems at the same widths: ItemBarcode is
            // nvarchar(50) like Barcode, Karat is an int and Purity keeps three decimals. The
            // Snapshot columns mirror NetWeight (three decimals), PurchasePrice (two),
            // LocationStatus (int) and RowVersion (8 bytes as varbinary(8)). ScannedItemRowVersion
            // has the same size, so a row version read from GoldItems fits either column without
            // loss. GoldItemId has no foreign key, so a line keeps its copies even if the item row
            // is removed.
            migrationBuilder.CreateTable(
                name: "InventoryAuditLines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    AuditSessionId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    GoldItemId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ItemBarcode = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    ProductName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    IsBulkItem = table.Column<bool>(type: "bit", nullable: false),
                    ExpectedWeight = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    ScannedWeight = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    ExpectedPieces = table.Column<int>(type: "int", nullable: false),
                    ScannedPieces = table.Column<int>(type: "int", nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false),
                    Karat = table.Column<int>(type: "int", nullable: false),
                    Purity = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    SnapshotNetWeight = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: true),
                    SnapshotPurchasePrice = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    SnapshotLocationStatus = table.Column<int>(type: "int", nullable: true),
                    SnapshotRowVersion = table.Column<byte[]>(type: "varbinary(8)", maxLength: 8, nullable: true),
                    ScannedItemRowVersion = table.Column<byte[]>(type: "varbinary(8)", maxLength: 8, nullable: true),
                    IsAddedAfterSnapshot = table.Column<bool>(type: "bit", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // The snapshot columns and IsAddedAfterSnapshot are nullable, so a line may
                    // exist without a snapshot. IsAddedAfterSnapshot then has three states: true,
                    // false and null. A SQL test such as IsAddedAfterSnapshot = 0 skips the null
                    // rows. Expected and scanned weights and piece counts are NOT NULL, so a line
                    // with nothing scanned stores zeros.
                    table.PrimaryKey("PK_InventoryAuditLines", x => x.Id);
                    // Cascade means a physical DELETE of a session row deletes its lines in the
                    // same statement. Updating the session's IsDeleted is not a delete and leaves
                    // the lines untouched. This key is why sessions are created before lines and
                    // dropped after them in Down.
                    table.ForeignKey(
                        name: "FK_InventoryAuditLines_InventoryAuditSessions_AuditSessionId",
                        column: x => x.AuditSessionId,
                        principalTable: "InventoryAuditSessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each item row keeps its own weight, karat and purity (three decimals for weight and
            // purity) and its own price parts (two decimals), so later edits to the GoldItems row
            // do not alter a sold line. GoldItemId is NOT NULL but has no foreign key. IsReturned
            // and ReturnDate exist both here and on Invoices, and the schema does not keep the two
            // levels in agreement.
            migrationBuilder.CreateTable(
                name: "InvoiceItems",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    GoldItemId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Barcode = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Weight = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Karat = table.Column<int>(type: "int", nullable: false),
                    Purity = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    GoldValue = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    LaborCost = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    StoneCost = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    ProfitMargin = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    VatRate = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    VATAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    TotalAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IsReturned = table.Column<bool>(type: "bit", nullable: false),
                    ReturnDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    InvoiceId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // Barcode here is nvarchar(max), wider than GoldItems.Barcode at 50
                    // characters. Every barcode from GoldItems fits, but this column cannot be an
                    // index key.
                    table.PrimaryKey("PK_InvoiceItems", x => x.Id);
                    // InvoiceId is nullable, and with no onDelete the key is emitted as NO ACTION.
                    // Deleting an invoice that still has items fails until those items are deleted
                    // or their InvoiceId is set to null. An item whose InvoiceId is null belongs
                    // to no invoice.
                    table.ForeignKey(
                        name: "FK_InvoiceItems_Invoices_InvoiceId",
                        column: x => x.InvoiceId,
                        principalTable: "Invoices",
                        principalColumn: "Id");
                });

            // Each line carries debit and credit columns for IQD, USD, EUR and gold side by side,
            // all NOT NULL, with zero as the empty value. No CHECK requires an entry's debits to
            // equal its credits in any currency, so balancing rests on the code that posts
            // entries. EntityId is a nullable Guid with no foreign key, so it can hold the id of a
            // record in any table.
            migrationBuilder.CreateTable(
                name: "JournalEntryLines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    JournalEntryId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    AccountId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    EntityId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    DebitIQD = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    CreditIQD = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    DebitUSD = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    CreditUSD = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    DebitEUR = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    CreditEUR = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    DebitGold = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    CreditGold = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Karat = table.Column<int>(type: "int", nullable: false),
                    Purity = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Description = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // Karat and Purity are NOT NULL even on lines whose gold columns are zero, so
                    // such lines still store a value for both.
                    table.PrimaryKey("PK_JournalEntryLines", x => x.Id);
                    // Restrict becomes NO ACTION on SQL Server. An account that has any lines,
                    // including lines whose entry has IsDeleted set, cannot be deleted until those
                    // lines are gone.
                    table.ForeignKey(
                        name: "FK_JournalEntryLines_ChartOfAccounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "ChartOfAccounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Deleting an entry row removes its lines with it. The NO ACTION key to
                    // ChartOfAccounts does not block this, because that key checks only deletes of
                    // accounts and changes to AccountId.
                    table.ForeignKey(
                        name: "FK_JournalEntryLines_JournalEntries_JournalEntryId",
                        column: x => x.JournalEntryId,
                        principalTable: "JournalEntries",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ExpenseId is a nullable Guid with no foreign key to Expenses, so the schema does not
            // check whether an expense line points at an Expenses row. ExpenseType (100),
            // Description (255), PaidToParty (150), PaymentMethod (50) and Currency (10) are all
            // capped, and a longer value fails the insert.
            migrationBuilder.CreateTable(
                name: "PurchaseInvoiceExpenses",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Currency = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: false),
                    ExpenseId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    PurchaseInvoiceId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ExpenseType = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    Description = table.Column<string>(type: "nvarchar(255)", maxLength: 255, nullable: true),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    PaidToParty = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: true),
                    PaymentMethod = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PurchaseInvoiceExpenses", x => x.Id);
                    // Deleting a purchase invoice row cascades to its expense lines. Its
                    // PurchaseInvoiceItems rows use a NO ACTION key instead, so that delete fails
                    // while any item still points at the invoice. Because the statement fails as a
                    // whole, the expense lines are kept as well.
                    table.ForeignKey(
                        name: "FK_PurchaseInvoiceExpenses_PurchaseInvoices_PurchaseInvoiceId",
                        column: x => x.PurchaseInvoiceId,
                        principalTable: "PurchaseInvoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Weight and RemainingWeight are separate three-decimal columns with no CHECK between
            // them, so keeping RemainingWeight within Weight rests on the writer. IsConverted and
            // the nullable GoldItemId are not tied together, and either can be set without the
            // other. IsPerPieceLabor, PieceCount and PieceLaborCost sit beside LaborCost, and none
            // of them is computed from the others.
            migrationBuilder.CreateTable(
                name: "PurchaseInvoiceItems",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    LaborCurrency = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ItemType = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Karat = table.Column<int>(type: "int", nullable: false),
                    Purity = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Weight = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    RemainingWeight = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    LaborCost = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IsPerPieceLabor = table.Column<bool>(type: "bit", nullable: false),
                    PieceCount = table.Column<int>(type: "int", nullable: false),
                    PieceLaborCost = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IsConverted = table.Column<bool>(type: "bit", nullable: false),
                    GoldItemId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    PurchaseInvoiceId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // LaborCurrency and ItemType are NOT NULL unbounded text, so an item row needs
                    // a string in each, possibly empty.
                    table.PrimaryKey("PK_PurchaseInvoiceItems", x => x.Id);
                    // PurchaseInvoiceId is nullable and the key is NO ACTION. An item row can
                    // exist outside any invoice, and an item that does point at an invoice blocks
                    // deleting that invoice.
                    table.ForeignKey(
                        name: "FK_PurchaseInvoiceItems_PurchaseInvoices_PurchaseInvoiceId",
                        column: x => x.PurchaseInvoiceId,
                        principalTable: "PurchaseInvoices",
                        principalColumn: "Id");
                });

            // GoldItemId is NOT NULL with no foreign key. Weight, Karat and Purity are copied onto
            // the return line, and RefundAmount keeps two decimals.
            migrationBuilder.CreateTable(
                name: "ReturnReceiptItems",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    GoldItemId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Weight = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    RefundAmount = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Karat = table.Column<int>(type: "int", nullable: false),
                    Purity = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    ReturnReceiptId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // Return lines relate only to ReturnReceipts. No key ties a returned line to
                    // the InvoiceItems row it concerns.
                    table.PrimaryKey("PK_ReturnReceiptItems", x => x.Id);
                    // ReturnReceiptId is nullable and the key is NO ACTION, so deleting a receipt
                    // that has lines fails until those lines are removed or their ReturnReceiptId
                    // is set to null.
                    table.ForeignKey(
                        name: "FK_ReturnReceiptItems_ReturnReceipts_ReturnReceiptId",
                        column: x => x.ReturnReceiptId,
                        principalTable: "ReturnReceipts",
                        principalColumn: "Id");
                });

            // GoldItemId and PiecesCount are nullable, so a trade-in line can describe something
            // through ItemDescription alone, with no GoldItems row and no piece count. IsIncoming
            // is a single NOT NULL bit, so every line is one of exactly two kinds.
            migrationBuilder.CreateTable(
                name: "TradeInItems",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    GoldItemId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ItemDescription = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Weight = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Karat = table.Column<int>(type: "int", nullable: false),
                    Purity = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Value = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IsIncoming = table.Column<bool>(type: "bit", nullable: false),
                    PiecesCount = table.Column<int>(type: "int", nullable: true),
                    TradeInReceiptId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // Weight and Purity keep three decimals and Value two. Karat is NOT NULL even
                    // when GoldItemId is null.
                    table.PrimaryKey("PK_TradeInItems", x => x.Id);
                    // TradeInReceiptId is nullable and the key is NO ACTION. A receipt with lines
                    // cannot be deleted until its lines are gone, and a line with no receipt is
                    // allowed.
                    table.ForeignKey(
                        name: "FK_TradeInItems_TradeInReceipts_TradeInReceiptId",
                        column: x => x.TradeInReceiptId,
                        principalTable: "TradeInReceipts",
                        principalColumn: "Id");
                });

            // This table must follow Workshops because of its key, and ManufacturingReceipts must
            // follow this table. WorkshopId is NOT NULL, so every order belongs to a workshop.
            // SentRawWeight, NetGoldWeight and StoneWeight keep three decimals, and StonePrice and
            // EstimatedWorkshopFees two. Status is free text and SentKarat a plain int.
            migrationBuilder.CreateTable(
                name: "ManufacturingOrders",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    OrderNumber = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    WorkshopId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    SentRawWeight = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    NetGoldWeight = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    StoneWeight = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    StonePrice = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    ReceiverName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SentKarat = table.Column<int>(type: "int", nullable: false),
                    EstimatedWorkshopFees = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Status = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    OrderDate = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    // ReceiverName is the only nullable text column. OrderNumber is unbounded and
                    // not unique.
                    table.PrimaryKey("PK_ManufacturingOrders", x => x.Id);
                    // Deleting a workshop row deletes its orders, and those deletes cascade on to
                    // their receipts. SQL Server accepts this chain because no table in it is
                    // reached by two cascade paths.
                    table.ForeignKey(
                        name: "FK_ManufacturingOrders_Workshops_WorkshopId",
                        column: x => x.WorkshopId,
                        principalTable: "Workshops",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ReceivedItemBarcode is unbounded text and not a key into GoldItems, so a receipt
            // names the produced item only by a barcode string. ReceivedWeight and Purity keep
            // three decimals and LaborCost two.
            migrationBuilder.CreateTable(
                name: "ManufacturingReceipts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ManufacturingOrderId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ReceivedItemBarcode = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ReceivedWeight = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    Karat = table.Column<int>(type: "int", nullable: false),
                    Purity = table.Column<decimal>(type: "decimal(18,3)", precision: 18, scale: 3, nullable: false),
                    LaborCost = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ManufacturingReceipts", x => x.Id);
                    // Physically deleting an order deletes its receipts. This key is the second
                    // step of the cascade that starts at Workshops.
                    table.ForeignKey(
                        name: "FK_ManufacturingReceipts_ManufacturingOrders_ManufacturingOrderId",
                        column: x => x.ManufacturingOrderId,
                        principalTable: "ManufacturingOrders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes come after all tables so that each CreateIndex finds its table. SQL Server
            // does not index foreign key columns on its own, so each key column gets an explicit
            // non-unique index here. Without one, loading a parent's children, or checking for
            // them when the parent is deleted, scans the child table.
            migrationBuilder.CreateIndex(
                name: "IX_ChartOfAccounts_ParentAccountId",
                table: "ChartOfAccounts",
                column: "ParentAccountId");

            // This is the only unique index in this migration. It has no filter, so it also counts
            // rows with IsDeleted set. A second insert for the same GoldItemId fails with a
            // duplicate-key error even while the first row is marked deleted.
            migrationBuilder.CreateIndex(
                name: "UX_GoldItemSupplierLabors_GoldItemId",
                table: "GoldItemSupplierLabors",
                column: "GoldItemId",
                unique: true);

            // Serves both reads of one session's lines and the cascading delete from
            // InventoryAuditSessions, which finds the child lines through this column.
            migrationBuilder.CreateIndex(
                name: "IX_InventoryAuditLines_AuditSessionId",
                table: "InventoryAuditLines",
                column: "AuditSessionId");

            // SQL Server indexes rows whose InvoiceId is null as well, so a search for items that
            // belong to no invoice can also use this index.
            migrationBuilder.CreateIndex(
                name: "IX_InvoiceItems_InvoiceId",
                table: "InvoiceItems",
                column: "InvoiceId");

            // The NO ACTION check run when an account is deleted looks up lines by AccountId, and
            // this index serves it.
            migrationBuilder.CreateIndex(
                name: "IX_JournalEntryLines_AccountId",
                table: "JournalEntryLines",
                column: "AccountId");

            // The cascade from JournalEntries finds the lines to delete through this index.
            migrationBuilder.CreateIndex(
                name: "IX_JournalEntryLines_JournalEntryId",
                table: "JournalEntryLines",
                column: "JournalEntryId");

            // Each level of the workshop cascade has its own index: this one finds a workshop's
            // orders, and the next finds an order's receipts.
            migrationBuilder.CreateIndex(
                name: "IX_ManufacturingOrders_WorkshopId",
                table: "ManufacturingOrders",
                column: "WorkshopId");

            migrationBuilder.CreateIndex(
                name: "IX_ManufacturingReceipts_ManufacturingOrderId",
                table: "ManufacturingReceipts",
                column: "ManufacturingOrderId");

            // PurchaseInvoiceId is indexed on both child tables, so the cascade to expenses and
            // the NO ACTION check against items both use an index.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseInvoiceExpenses_PurchaseInvoiceId",
                table: "PurchaseInvoiceExpenses",
                column: "PurchaseInvoiceId");

            migrationBuilder.CreateIndex(
                name: "IX_PurchaseInvoiceItems_PurchaseInvoiceId",
                table: "PurchaseInvoiceItems",
                column: "PurchaseInvoiceId");

            // ReturnReceiptId and TradeInReceiptId are nullable, and these indexes include the
            // null rows, as the InvoiceItems index does.
            migrationBuilder.CreateIndex(
                name: "IX_ReturnReceiptItems_ReturnReceiptId",
                table: "ReturnReceiptItems",
                column: "ReturnReceiptId");

            migrationBuilder.CreateIndex(
                name: "IX_TradeInItems_TradeInReceiptId",
                table: "TradeInItems",
                column: "TradeInReceiptId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops only the 33 tables this Up created, each child before its principal.
            // First go the 24 tables that no key references. Then come the 9 tables other tables
            // point at, with ManufacturingOrders ahead of Workshops because it is itself a child
            // of Workshops. Dropping a table also removes its own indexes and foreign keys, so no
            // DropIndex or DropForeignKey step is needed.
            migrationBuilder.DropTable(
                name: "AppConfigurations");

            migrationBuilder.DropTable(
                name: "AuditLogs");

            migrationBuilder.DropTable(
                name: "Employees");

            migrationBuilder.DropTable(
                name: "ExcelLedgerRecords");

            migrationBuilder.DropTable(
                name: "Expenses");

            // Reverting this far first runs Down on every later migration. The change-tracking,
            // write-fence and approval migrations throw NotSupportedException there, so this drop
            // is reached only on a database where none of them has been applied.
            migrationBuilder.DropTable(
                name: "GoldItems");

            // The unique index on GoldItemId goes with this table.
            migrationBuilder.DropTable(
                name: "GoldItemSupplierLabors");

            // This table must go before InventoryAuditSessions, because SQL Server refuses to drop
            // a table while a foreign key still references it.
            migrationBuilder.DropTable(
                name: "InventoryAuditLines");

            // Items leave before Invoices for the same reason, since their NO ACTION key points at
            // Invoices.
            migrationBuilder.DropTable(
                name: "InvoiceItems");

            migrationBuilder.DropTable(
                name: "InvoicePaymentAllocations");

            migrationBuilder.DropTable(
                name: "InvoiceSequences");

            // These lines reference both ChartOfAccounts and JournalEntries, so they must be gone
            // before either of those tables is dropped.
            migrationBuilder.DropTable(
                name: "JournalEntryLines");

            // Receipts go first, then ManufacturingOrders and last Workshops. That order covers
            // all three levels of that chain.
            migrationBuilder.DropTable(
                name: "ManufacturingReceipts");

            migrationBuilder.DropTable(
                name: "MetalAccounts");

            migrationBuilder.DropTable(
                name: "Partners");

            migrationBuilder.DropTable(
                name: "PricingRules");

            // Both children of PurchaseInvoices, expenses and items, are dropped here, before the
            // PurchaseInvoices table itself.
            migrationBuilder.DropTable(
                name: "PurchaseInvoiceExpenses");

            migrationBuilder.DropTable(
                name: "PurchaseInvoiceItems");

            // ReturnReceiptItems and TradeInItems must leave before their receipt tables, which
            // come later in this sequence.
            migrationBuilder.DropTable(
                name: "ReturnReceiptItems");

            migrationBuilder.DropTable(
                name: "ScrapGoldTransactions");

            migrationBuilder.DropTable(
                name: "ScrapVaultTransactions");

            migrationBuilder.DropTable(
                name: "Suppliers");

            migrationBuilder.DropTable(
                name: "SystemUsers");

            migrationBuilder.DropTable(
                name: "TradeInItems");

            // From here on only principal tables remain, and every child that referenced them has
            // already been dropped, so these drops meet no referencing key.
            migrationBuilder.DropTable(
                name: "InventoryAuditSessions");

            migrationBuilder.DropTable(
                name: "Invoices");

            // The self-referencing ParentAccountId key belongs to this table, so it does not block
            // the drop; it is removed along with the table.
            migrationBuilder.DropTable(
                name: "ChartOfAccounts");

            migrationBuilder.DropTable(
                name: "JournalEntries");

            // ManufacturingOrders is both a principal and a child. It is dropped after its
            // receipts and before Workshops.
            migrationBuilder.DropTable(
                name: "ManufacturingOrders");

            migrationBuilder.DropTable(
                name: "PurchaseInvoices");

            migrationBuilder.DropTable(
                name: "ReturnReceipts");

            migrationBuilder.DropTable(
                name: "TradeInReceipts");

            // Workshops goes last because ManufacturingOrders, the only table that pointed at it,
            // is already gone.
            migrationBuilder.DropTable(
                name: "Workshops");
        }
    }
}
