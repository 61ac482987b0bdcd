/*
 * Adds four nonclustered covering indexes, on purchase invoices, trade-in receipts, scrap vault
 * transactions and journal entry lines, and drops them again in Down. Each CREATE and DROP is
 * guarded by a sys.indexes lookup on both the index name and the table, so reruns and partly
 * applied states do not raise errors. All four statements in each direction go to the server as a
 * single SQL command inside the migration transaction.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZalvoFen.Persistence.Data.Migrations;

[DbContext(typeof(ZalvoFenDbContext))]
[Migration(MigrationId)]
public sealed class AddInvoiceDeletionAndVaultIndexes : Migration
{
    public const string MigrationId = "20270602190000_AddInvoiceDeletionAndVaultIndexes";

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Each guard checks only for the index. For a missing table OBJECT_ID returns NULL, so NOT
        // EXISTS is true and CREATE INDEX then fails; all four tables must therefore already
        // exist. Key columns set the seek order, while INCLUDE columns are stored only at the
        // index leaf. A query that filters on IsDeleted and reads, for example, InvoiceNumber and
        // TotalAmount can be answered from the index alone. The scrap vault index has two keys,
        // IsDeleted then Karat, so it also supports seeking one karat among rows that are not
        // deleted.
        migrationBuilder.Sql("""
-- Performance indexes for Purchase Invoice cancellation and filtering
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_PurchaseInvoices_IsDeleted_InvoiceNumber' AND object_id = OBJECT_ID(N'dbo.PurchaseInvoices'))
BEGIN
    CREATE NONCLUSTERED INDEX [IX_PurchaseInvoices_IsDeleted_InvoiceNumber] 
    ON [dbo].[PurchaseInvoices] ([IsDeleted])
    INCLUDE ([InvoiceNumber], [InvoiceDate], [SupplierId], [TotalAmount], [TotalWeight]);
END;

-- Performance indexes for TradeInReceipt cancellation and filtering
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_TradeInReceipts_IsDeleted_ReceiptNumber' AND object_id = OBJECT_ID(N'dbo.TradeInReceipts'))
BEGIN
    CREATE NONCLUSTERED INDEX [IX_TradeInReceipts_IsDeleted_ReceiptNumber] 
    ON [dbo].[TradeInReceipts] ([IsDeleted])
    INCLUDE ([ReceiptNumber], [TransactionDate], [CustomerName], [TotalScrapValue], [TotalPurchaseValue], [NetSettlement]);
END;

-- Performance indexes for ScrapVaultTransaction balance and cancellation
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ScrapVaultTransactions_IsDeleted_Karat' AND object_id = OBJECT_ID(N'dbo.ScrapVaultTransactions'))
BEGIN
    CREATE NONCLUSTERED INDEX [IX_ScrapVaultTransactions_IsDeleted_Karat] 
    ON [dbo].[ScrapVaultTransactions] ([IsDeleted], [Karat])
    INCLUDE ([Weight], [Purity], [Reference], [TransactionDate]);
END;

-- Performance indexes for Cash & Bank journal balance calculations
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_JournalEntryLines_AccountId_DebitCredit' AND object_id = OBJECT_ID(N'dbo.JournalEntryLines'))
BEGIN
    CREATE NONCLUSTERED INDEX [IX_JournalEntryLines_AccountId_DebitCredit] 
    ON [dbo].[JournalEntryLines] ([AccountId])
    INCLUDE ([DebitIQD], [CreditIQD], [DebitUSD], [CreditUSD], [DebitEUR], [CreditEUR], [DebitGold], [CreditGold]);
END;
""", suppressTransaction: false);
    }

    /// <summary>
    /// Drops the same four indexes in the same order. A missing table or index makes its EXISTS
    /// false, so that DROP is skipped instead of failing.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("""
IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_PurchaseInvoices_IsDeleted_InvoiceNumber' AND object_id = OBJECT_ID(N'dbo.PurchaseInvoices'))
    DROP INDEX [IX_PurchaseInvoices_IsDeleted_InvoiceNumber] ON [dbo].[PurchaseInvoices];

IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_TradeInReceipts_IsDeleted_ReceiptNumber' AND object_id = OBJECT_ID(N'dbo.TradeInReceipts'))
    DROP INDEX [IX_TradeInReceipts_IsDeleted_ReceiptNumber] ON [dbo].[TradeInReceipts];

IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ScrapVaultTransactions_IsDeleted_Karat' AND object_id = OBJECT_ID(N'dbo.ScrapVaultTransactions'))
    DROP INDEX [IX_ScrapVaultTransactions_IsDeleted_Karat] ON [dbo].[ScrapVaultTransactions];

IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_JournalEntryLines_AccountId_DebitCredit' AND object_id = OBJECT_ID(N'dbo.JournalEntryLines'))
    DROP INDEX [IX_JournalEntryLines_AccountId_DebitCredit] ON [dbo].[JournalEntryLines];
""", suppressTransaction: false);
    }
}
