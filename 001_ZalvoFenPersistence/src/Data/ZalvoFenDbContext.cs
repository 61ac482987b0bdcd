/*
 * Maps the shop's domain entities to SQL Server through EF Core and fixes the column shapes that
 * raw SQL and stored procedures depend on. ConfigureConventions first sets every decimal to
 * (18,2); OnModelCreating then overrides particular properties, so an explicit precision always
 * wins over that default. All BaseEntity types go through one loop that stops key generation,
 * marks RowVersion as the concurrency token and hides soft-deleted rows. The rest declares the
 * triggers, delete rules, field-backed navigation, unique index, lengths and nullability of
 * specific tables.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;

namespace ZalvoFen.Persistence.Data;

/// <summary>
/// The shop database. Each table is named after its DbSet, which is the name the raw SQL in
/// Services and Migrations uses. Everything else is mapped by convention.
/// </summary>
public class ZalvoFenDbContext : DbContext
{
    private readonly ICurrentUserService _currentUserService;

    public ZalvoFenDbContext(DbContextOptions<ZalvoFenDbContext> options, ICurrentUserService currentUserService)
        : base(options)
    {
        _currentUserService = currentUserService;
    }

    /// <summary>
    /// Each get-only property returns the context's set for its type, and EF names the table after
    /// the property.
    /// </summary>
    public DbSet<AppConfiguration> AppConfigurations => Set<AppConfiguration>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<ChartOfAccount> ChartOfAccounts => Set<ChartOfAccount>();
    public DbSet<CustomerLedger> CustomerLedgers => Set<CustomerLedger>();
    public DbSet<DailyClosure> DailyClosures => Set<DailyClosure>();
    public DbSet<DailyClosureExpense> DailyClosureExpenses => Set<DailyClosureExpense>();
    public DbSet<Employee> Employees => Set<Employee>();
    public DbSet<Expense> Expenses => Set<Expense>();
    public DbSet<ExcelLedgerRecord> ExcelLedgerRecords => Set<ExcelLedgerRecord>();
    public DbSet<GoldItem> GoldItems => Set<GoldItem>();
    public DbSet<GoldItemSupplierLabor> GoldItemSupplierLabors => Set<GoldItemSupplierLabor>();
    public DbSet<InventoryAuditSession> InventoryAuditSessions => Set<InventoryAuditSession>();
    public DbSet<InventoryAuditLine> InventoryAuditLines => Set<InventoryAuditLine>();
    public DbSet<Invoice> Invoices => Set<Invoice>();
    public DbSet<InvoiceItem> InvoiceItems => Set<InvoiceItem>();
    public DbSet<InvoicePaymentAllocation> InvoicePaymentAllocations => Set<InvoicePaymentAllocation>();
    public DbSet<InvoiceSequence> InvoiceSequences => Set<InvoiceSequence>();
    public DbSet<ReturnReceipt> ReturnReceipts => Set<ReturnReceipt>();
    public DbSet<ReturnReceiptItem> ReturnReceiptItems => Set<ReturnReceiptItem>();
    public DbSet<TradeInReceipt> TradeInReceipts => Set<TradeInReceipt>();
    public DbSet<TradeInItem> TradeInItems => Set<TradeInItem>();
    public DbSet<JewelryRepairOrder> JewelryRepairOrders => Set<JewelryRepairOrder>();
    public DbSet<JournalEntry> JournalEntries => Set<JournalEntry>();
    public DbSet<JournalEntryLine> JournalEntryLines => Set<JournalEntryLine>();
    public DbSet<ManufacturingOrder> ManufacturingOrders => Set<ManufacturingOrder>();
    public DbSet<ManufacturingReceipt> ManufacturingReceipts => Set<ManufacturingReceipt>();
    public DbSet<Workshop> Workshops => Set<Workshop>();
    public DbSet<MetalAccount> MetalAccounts => Set<MetalAccount>();
    public DbSet<Partner> Partners => Set<Partner>();
    public DbSet<PricingRule> PricingRules => Set<PricingRule>();
    public DbSet<PurchaseInvoice> PurchaseInvoices => Set<PurchaseInvoice>();
    public DbSet<PurchaseInvoiceItem> PurchaseInvoiceItems => Set<PurchaseInvoiceItem>();
    public DbSet<PurchaseInvoiceExpense> PurchaseInvoiceExpenses => Set<PurchaseInvoiceExpense>();
    public DbSet<ScrapGoldTransaction> ScrapGoldTransactions => Set<ScrapGoldTransaction>();
    public DbSet<ScrapVaultTransaction> ScrapVaultTransactions => Set<ScrapVaultTransaction>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<SystemUser> SystemUsers => Set<SystemUser>();

    /// <summary>
    /// Money is decimal(18,2) unless OnModelCreating says otherwise.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // This only sets the default: a decimal that OnModelCreating never names stays (18,2),
        // while each one given to Grams or HasPrecision there gets its own precision instead.
        configurationBuilder.Properties<decimal>().HavePrecision(18, 2);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // Ids are set by BaseEntity, RowVersion is the SQL Server rowversion the procedures
        // compare, and soft-deleted rows stay out of queries unless IgnoreQueryFilters is used.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes()
                     .Where(t => typeof(BaseEntity).IsAssignableFrom(t.ClrType)).ToList())
        {
            // The entity types were copied into a list first, so configuring them inside this loop
            // does not change the sequence being enumerated.
            var entity = modelBuilder.Entity(entityType.ClrType);
            // EF inserts the Id the entity already holds and never asks the database to generate
            // one.
            entity.Property(nameof(BaseEntity.Id)).ValueGeneratedNever();
            // As a rowversion, the column is generated by SQL Server and used in the WHERE clause
            // of EF updates and deletes; when another writer has changed the row, no row matches
            // and SaveChanges throws DbUpdateConcurrencyException.
            entity.Property(nameof(BaseEntity.RowVersion)).IsRowVersion();
            // The filter is built as an expression tree because the CLR type is known only at run
            // time; for a GoldItem it is the same as e => !e.IsDeleted, and it also applies to
            // Include and navigation loads.
            var row = Expression.Parameter(entityType.ClrType, "e");
            entity.HasQueryFilter(Expression.Lambda(
                Expression.Not(Expression.Property(row, nameof(BaseEntity.IsDeleted))), row));
        }

        // EF must not read its results back with a bare OUTPUT clause on tables with triggers.
        modelBuilder.Entity<GoldItem>().ToTable(t =>
        {
            // EF only needs to know that a table has a trigger to change the SQL it saves with;
            // these names match the GoldItems entries in the preflight inspector's list, which
            // does not include the pending-tray valuation trigger.
            t.HasTrigger("TR_GoldItems_VersionGuard");
            t.HasTrigger("TR_GoldItems_Fence_Insert");
            t.HasTrigger("TR_GoldItems_Fence_Update");
            t.HasTrigger("TR_GoldItems_Fence_Delete");
            t.HasTrigger("TR_GoldItems_PendingTrayValuation");
        });
        // Each of these tables gets the same save behaviour as GoldItems; the name matches its
        // entry in the preflight inspector's trigger list.
        modelBuilder.Entity<Invoice>().ToTable(t => t.HasTrigger("TR_Invoices_VersionGuard"));
        modelBuilder.Entity<JournalEntry>().ToTable(t => t.HasTrigger("TR_JournalEntries_VersionGuard"));
        modelBuilder.Entity<CustomerLedger>().ToTable(t => t.HasTrigger("TR_CustomerLedgers_VersionGuard"));
        modelBuilder.Entity<InvoicePaymentAllocation>().ToTable(t => t.HasTrigger("TR_InvoicePaymentAllocations_VersionGuard"));
        modelBuilder.Entity<Expense>().ToTable(t => t.HasTrigger("TR_Expenses_VersionGuard"));
        modelBuilder.Entity<PurchaseInvoice>().ToTable(t => t.HasTrigger("TR_PurchaseInvoices_VersionGuard"));
        modelBuilder.Entity<ScrapGoldTransaction>().ToTable(t => t.HasTrigger("TR_ScrapGoldTransactions_VersionGuard"));
        modelBuilder.Entity<DailyClosure>().ToTable(t => t.HasTrigger("TR_DailyClosures_VersionGuard"));
        // This approval-boundary trigger is not among the triggers that the preflight inspector
        // checks for.
        modelBuilder.Entity<InventoryAuditSession>().ToTable(t => t.HasTrigger("TR_InventoryAuditSessions_ApprovalBoundary"));

        // The seeder hard-deletes duplicate accounts; it must never take ledger lines or
        // sub-accounts with it.
        modelBuilder.Entity<ChartOfAccount>()
            .HasOne(x => x.ParentAccount)
            .WithMany(x => x.SubAccounts)
            .HasForeignKey(x => x.ParentAccountId)
            .OnDelete(DeleteBehavior.Restrict);
        // With Restrict, deleting an account that still has journal lines fails instead of
        // removing the lines; WithMany() has no argument, so ChartOfAccount carries no collection
        // of its lines.
        modelBuilder.Entity<JournalEntryLine>()
            .HasOne(x => x.Account)
            .WithMany()
            .HasForeignKey(x => x.AccountId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<InventoryAuditSession>()
            .HasMany(x => x.Lines)
            .WithOne(x => x.AuditSession)
            .HasForeignKey(x => x.AuditSessionId);
        // With field access, EF reads and writes _lines directly rather than going through the
        // Lines property, both when it loads the lines and when it tracks changes; renaming the
        // field breaks this mapping.
        modelBuilder.Entity<InventoryAuditSession>()
            .Navigation(x => x.Lines)
            .HasField("_lines")
            .UsePropertyAccessMode(PropertyAccessMode.Field);

        // Display values filled from GoldItemSupplierLabors; they have no GoldItems column.
        modelBuilder.Entity<GoldItem>().Ignore(x => x.SupplierLaborAmount);
        // Ignored properties are never loaded or saved, so they keep their default value until
        // code fills them from the related GoldItemSupplierLabor row.
        modelBuilder.Entity<GoldItem>().Ignore(x => x.SupplierLaborCurrency);

        // The unique index allows at most one supplier labor row per gold item; inserting a second
        // row for the same GoldItemId fails in the database.
        modelBuilder.Entity<GoldItemSupplierLabor>()
            .HasIndex(x => x.GoldItemId)
            .IsUnique()
            .HasDatabaseName("UX_GoldItemSupplierLabors_GoldItemId");

        // Lengths the procedures and the raw DDL use.
        modelBuilder.Entity<GoldItem>().Property(x => x.Barcode).HasMaxLength(50);
        modelBuilder.Entity<InventoryAuditLine>().Property(x => x.ItemBarcode).HasMaxLength(50);
        // Eight bytes is the size of a SQL Server rowversion, so a RowVersion snapshot fits
        // exactly, matching the 8-byte @Revision parameter the stock procedures take.
        modelBuilder.Entity<InventoryAuditLine>().Property(x => x.SnapshotRowVersion).HasMaxLength(8);
        modelBuilder.Entity<InventoryAuditLine>().Property(x => x.ScannedItemRowVersion).HasMaxLength(8);
        modelBuilder.Entity<InventoryAuditSession>().Property(x => x.SessionNumber).HasMaxLength(50);
        modelBuilder.Entity<JournalEntry>().Property(x => x.ReferenceNumber).HasMaxLength(50);
        // The length comes from the entity's own constant, so any check that uses that constant
        // and the column agree; changing the constant changes the model and needs a migration.
        modelBuilder.Entity<CustomerLedger>().Property(x => x.Notes).HasMaxLength(CustomerLedger.MaxNotesLength);
        modelBuilder.Entity<GoldItemSupplierLabor>().Property(x => x.Currency).HasMaxLength(GoldItemSupplierLabor.MaxCurrencyLength);
        // IsRequired(false) makes the column nullable even if the property is declared as a
        // non-nullable string.
        modelBuilder.Entity<PurchaseInvoice>().Property(x => x.DealType).HasMaxLength(50).IsRequired(false);
        modelBuilder.Entity<PurchaseInvoiceExpense>(b =>
        {
            b.Property(x => x.ExpenseType).HasMaxLength(100);
            b.Property(x => x.Description).HasMaxLength(255).IsRequired(false);
            b.Property(x => x.Currency).HasMaxLength(10);
            b.Property(x => x.PaidToParty).HasMaxLength(150).IsRequired(false);
            b.Property(x => x.PaymentMethod).HasMaxLength(50);
        });
        modelBuilder.Entity<TradeInReceipt>().Property(x => x.CreatedBy).HasMaxLength(256);
        modelBuilder.Entity<SystemUser>().Property(x => x.Username).HasMaxLength(256);
        modelBuilder.Entity<Employee>().Property(x => x.Username).HasMaxLength(256);

        // Left unset by some paths: ClosedBy is NULL in the raw DDL, ReceiverName stays null
        // until SetAdditionalDetails, and the company snapshot is only set by a till sale.
        modelBuilder.Entity<DailyClosure>().Property(x => x.ClosedBy).IsRequired(false);
        modelBuilder.Entity<ManufacturingOrder>().Property(x => x.ReceiverName).IsRequired(false);
        modelBuilder.Entity<Invoice>(b =>
        {
            b.Property(x => x.CompanyName).IsRequired(false);
            b.Property(x => x.CompanyAddress).IsRequired(false);
            b.Property(x => x.CompanyPhone).IsRequired(false);
            b.Property(x => x.CompanyTaxNumber).IsRequired(false);
            b.Property(x => x.InvoiceNoteSnapshot).IsRequired(false);
        });

        // Gram weights and per-mille purity are decimal(18,3), as the procedures declare them;
        // purity has one scale everywhere because the procedures compare it across tables.
        void Grams<T>(params string[] properties) where T : class
        {
            // Callers pass names through nameof, so renaming a property keeps the call pointing at
            // it rather than at a stale string.
            foreach (var property in properties)
            {
                // Scale 3 keeps three decimal places: for a gram weight that is a resolution of
                // 0.001 g, one milligram, and a purity such as 875 per mille is stored as 875.000.
                modelBuilder.Entity<T>().Property(property).HasPrecision(18, 3);
            }
        }

        Grams<AppConfiguration>(nameof(AppConfiguration.ZakatNisabGrams), nameof(AppConfiguration.FixedLaborPerGram));
        // OunceWeight gets seven decimal places, finer than the three used by the gram columns.
        modelBuilder.Entity<AppConfiguration>().Property(x => x.OunceWeight).HasPrecision(18, 7);
        Grams<CustomerLedger>(nameof(CustomerLedger.CreditLimitGold));
        Grams<DailyClosure>(nameof(DailyClosure.ActualGoldInRegister), nameof(DailyClosure.NetDifferenceGold));
        Grams<ExcelLedgerRecord>(nameof(ExcelLedgerRecord.GoldForUs), nameof(ExcelLedgerRecord.GoldForThem),
            nameof(ExcelLedgerRecord.ScrapForUs), nameof(ExcelLedgerRecord.ScrapForThem));
        // GoldItem's weight and purity columns get the same (18,3) shape as the InvoiceItem,
        // TradeInItem and InventoryAuditLine weight and purity columns below, so the procedures
        // compare values of equal scale.
        Grams<GoldItem>(nameof(GoldItem.Purity), nameof(GoldItem.GrossWeight), nameof(GoldItem.NetWeight),
            nameof(GoldItem.ReservedWeight));
        Grams<InventoryAuditLine>(nameof(InventoryAuditLine.ExpectedWeight), nameof(InventoryAuditLine.ScannedWeight),
            nameof(InventoryAuditLine.Purity), nameof(InventoryAuditLine.SnapshotNetWeight));
        Grams<InventoryAuditSession>(nameof(InventoryAuditSession.TotalExpectedWeight),
            nameof(InventoryAuditSession.TotalScannedWeight));
        Grams<InvoiceItem>(nameof(InvoiceItem.Weight), nameof(InvoiceItem.Purity));
        Grams<ReturnReceiptItem>(nameof(ReturnReceiptItem.Weight), nameof(ReturnReceiptItem.Purity));
        Grams<TradeInItem>(nameof(TradeInItem.Weight), nameof(TradeInItem.Purity));
        Grams<JewelryRepairOrder>(nameof(JewelryRepairOrder.Weight));
        Grams<JournalEntryLine>(nameof(JournalEntryLine.DebitGold), nameof(JournalEntryLine.CreditGold),
            nameof(JournalEntryLine.Purity));
        Grams<ManufacturingOrder>(nameof(ManufacturingOrder.SentRawWeight), nameof(ManufacturingOrder.NetGoldWeight),
            nameof(ManufacturingOrder.StoneWeight));
        Grams<ManufacturingReceipt>(nameof(ManufacturingReceipt.ReceivedWeight), nameof(ManufacturingReceipt.Purity));
        Grams<MetalAccount>(nameof(MetalAccount.GoldWeightBalance), nameof(MetalAccount.Purity));
        Grams<PricingRule>(nameof(PricingRule.MaxWeight));
        // PaidAmountGold and GoldOffsetPure are listed here, so they are stored with three
        // decimals and not with the (18,2) money default.
        Grams<PurchaseInvoice>(nameof(PurchaseInvoice.TotalWeight), nameof(PurchaseInvoice.PaidAmountGold),
            nameof(PurchaseInvoice.GoldOffsetPure));
        Grams<PurchaseInvoiceItem>(nameof(PurchaseInvoiceItem.Weight), nameof(PurchaseInvoiceItem.RemainingWeight),
            nameof(PurchaseInvoiceItem.Purity));
        Grams<ScrapGoldTransaction>(nameof(ScrapGoldTransaction.GrossWeight), nameof(ScrapGoldTransaction.Purity));
        Grams<ScrapVaultTransaction>(nameof(ScrapVaultTransaction.Weight), nameof(ScrapVaultTransaction.Purity));
        Grams<Workshop>(nameof(Workshop.TotalGoldWithWorkshop), nameof(Workshop.TotalWaste));
    }
}
