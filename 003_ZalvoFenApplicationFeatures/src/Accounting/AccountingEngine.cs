/*
 * Posts double-entry journal entries for sales, purchases, expenses, inventory changes,
 * manufacturing issues and reversals, and settles customer payments against open invoices. Each
 * public operation runs its work through ExecuteInTransactionAsync. That method opens, saves and
 * commits a transaction only when no transaction is already active, so nested calls such as the
 * allocation rollback inside ReverseJournalEntryAsync join the caller's transaction. Account codes
 * resolve to IDs through GetAccountIdAsync, whose cache is static and so shared by every instance.
 * Every entry is checked with ValidateBalance before it is added to the repository.
 */
using System.Collections.Concurrent;
using System.Data;
using ZalvoFen.Application.Features.Accounting.Commands;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Accounting;

public partial class AccountingEngine : IAccountingEngine
{
    /// <summary>
    /// Shared by every operation; all entry, invoice and allocation changes go through it so that
    /// they commit or roll back together.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;

    public AccountingEngine(IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    private async Task ExecuteInTransactionAsync(Func<CancellationToken, Task> action, CancellationToken ct, bool serializable = false)
    {
        // Ownership is decided once, before the action runs. An outer caller that already began a
        // transaction keeps the only right to save, commit or roll back, so a failing nested call
        // leaves the decision to it.
        bool ownsTransaction = !_unitOfWork.HasActiveTransaction;
        if (ownsTransaction)
        {
            // The serializable level is only applied when this call opens the transaction; joining
            // an existing one keeps whatever level the outer caller chose.
            if (serializable)
                await _unitOfWork.BeginNonInventoryTransactionAsync(IsolationLevel.Serializable, ct);
            else
                await _unitOfWork.BeginNonInventoryTransactionAsync(ct);
        }

        try
        {
            await action(ct);
            
            if (ownsTransaction)
            {
                // SaveChanges is issued inside the open transaction before commit, so a save
                // failure is caught below and rolled back rather than leaving a committed but
                // unsaved state.
                await _unitOfWork.SaveChangesAsync(ct);
            }
            
            if (ownsTransaction)
            {
                await _unitOfWork.CommitTransactionAsync(ct);
            }
        }
        catch
        {
            // Any exception, including cancellation, rolls back only an owned transaction and is
            // then rethrown unchanged to the caller.
            if (ownsTransaction)
            {
                await _unitOfWork.RollbackTransactionAsync(ct);
            }
            throw;
        }
    }

    /// <summary>
    /// Resolves and caches the account ID for the specified account code with concurrency protection.
    /// </summary>
    private async ValueTask<Guid> GetAccountIdAsync(string accountCode, CancellationToken ct)
    {
        // A lock-free read serves codes already cached; only a cache miss takes the lock.
        if (_accountCache.TryGetValue(accountCode, out var accId))
            return accId;

        await _accountCacheLock.WaitAsync(ct);
        try
        {
            // Double-check after waiting for the lock
            if (_accountCache.TryGetValue(accountCode, out accId))
                return accId;

            var account = await _unitOfWork.Repository<ChartOfAccount>().Query()
                .AsNoTracking()
                .FirstOrDefaultAsync(a => a.AccountCode == accountCode, ct);
            
            // A missing code is not cached, so every later lookup of the same code queries again
            // and throws again until the account exists.
            if (account == null)
            {
                throw new InvalidOperationException($"Account code {accountCode} not found in Chart of Accounts. Ensure standard Chart of Accounts is seeded.");
            }

            _accountCache[accountCode] = account.Id;
            return account.Id;
        }
        finally
        {
            // Released in finally so that a thrown lookup or cancellation does not leave later
            // callers waiting forever.
            _accountCacheLock.Release();
        }
    }

    public async Task RecordSalesInvoiceAsync(Invoice invoice, CancellationToken ct)
    {
        await ExecuteInTransactionAsync(async (token) =>
        {
            await ExecuteCreateSaleAsync(invoice, token);
        }, ct);
    }
    public const string SaleScrapLineText = "استلام ذهب كسر (دفعة من الزبون)";

    /// <summary>Tags a line with the invoice document it was posted from.</summary>
    public static string ShrinkageSourceTag(string? sourceDocument) => " | فاتورة: " + sourceDocument;

    /// <summary>Converts a weight at the given purity into its equivalent weight at the work-in-progress purity.</summary>
    public static decimal ToWipWeight(decimal weight, decimal purity, decimal wipPurity)
    {
        if (wipPurity <= 0m) return weight;
        // When wipPurity is zero or negative the weight is returned unchanged instead of dividing
        // by zero. Otherwise the 24k equivalent is scaled by 1000 over the target purity and
        // rounded to 3 places; for example, if To24kEquivalent gives 8.75 for 10 at 875, then 8.75
        // * 1000 / 750 = 11.667 at purity 750.
        return GoldHelper.RoundGoldValue((GoldHelper.To24kEquivalent(weight, purity) * 1000m) / wipPurity, 3);
    }

    /// <summary>
    /// Empties the static cache for all instances, so the next lookup of each code reads the chart
    /// of accounts again.
    /// </summary>
    public static void ClearAccountCache() => _accountCache.Clear();

    public async Task RecordPurchaseInvoiceAsync(PurchaseInvoice purchaseInvoice, decimal paidIQD, decimal paidUSD, decimal paidGold, int paidGoldKarat = 21, decimal paidGoldPurity = 875m, CancellationToken ct = default)
    {
        // The third argument requests serializable isolation, used here only for purchase invoices
        // and only when this call opens the transaction.
        await ExecuteInTransactionAsync(async (token) =>
        {
            await PostPurchaseInvoiceAsync(purchaseInvoice, paidIQD, paidUSD, paidGold, paidGoldKarat, paidGoldPurity, token);
        }, ct, true);
    }
    /// <summary>
    /// Each currency uses its own columns. Inventory is debited and the payable is credited for the
    /// expected labor. The amount actually paid is then debited to the payable and credited to cash.
    /// </summary>
    private static void AddPurchaseLaborLines(JournalEntry journalEntry, PurchaseInvoice invoice, Guid inventoryAccountId, Guid payableAccountId, Guid cashAccountId)
    {
        // The payment note wording switches when any expense on the invoice is paid with the
        // "WithLabor" method, and it applies to both currencies.
        var laborNote = invoice.Expenses.Any(e => e.PaymentMethod == "WithLabor") ? "أجور ومصاريف" : "أجور صياغة";
        // Expected labor and labor paid are posted independently per currency. For example, IQD
        // expected 500000 and paid 200000 gives inventory Dr 500000, payable Cr 500000, payable Dr
        // 200000 and cash Cr 200000, leaving 300000 owed to the supplier.
        foreach (var (currency, expectedLabor, effectiveLaborPaid) in new (string Currency, decimal ExpectedLabor, decimal EffectiveLaborPaid)[]
        {
            ("IQD", invoice.TotalLaborIQD, invoice.EffectiveLaborPaidIQD),
            ("USD", invoice.TotalLaborUSD, invoice.EffectiveLaborPaidUSD),
        })
        {
            bool isUsd = currency == "USD";
            if (expectedLabor > 0)
            {
                decimal iqd = isUsd ? 0 : expectedLabor;
                decimal usd = isUsd ? expectedLabor : 0;
                journalEntry.AddLine(inventoryAccountId, iqd, 0, usd, 0, 0, 0, 0, 0, 21, 875, $"أجور صياغة مشتريات ({currency})");
                journalEntry.AddLine(payableAccountId, 0, iqd, 0, usd, 0, 0, 0, 0, 21, 875, $"أجور صياغة مشتريات على حساب المورد ({currency}): {invoice.SupplierName}", invoice.SupplierId);
            }
            
            // A currency with nothing paid still keeps its expected-labor lines above; only the
            // settlement pair is skipped.
            if (effectiveLaborPaid <= 0) continue;
            decimal paidIqd = isUsd ? 0 : effectiveLaborPaid;
            decimal paidUsd = isUsd ? effectiveLaborPaid : 0;
            journalEntry.AddLine(payableAccountId, paidIqd, 0, paidUsd, 0, 0, 0, 0, 0, 21, 875, $"تسديد {laborNote} مشتريات ({currency}): {invoice.SupplierName}", invoice.SupplierId);
            journalEntry.AddLine(cashAccountId, 0, paidIqd, 0, paidUsd, 0, 0, 0, 0, 21, 875, $"تسديد {laborNote} مشتريات نقداً من الصندوق ({currency})");
        }
    }

    public async Task RecordExpenseAsync(Expense expense, CancellationToken ct)
    {
        await ExecuteInTransactionAsync(async (token) =>
        {
            // Any currency other than "USD" is posted in the IQD columns.
            bool isUsd = expense.Currency == "USD";
            decimal amount = expense.AmountInCurrency;

            // The reference takes the first 8 characters of the expense Guid's string form.
            var journalEntry = new JournalEntry($"EXP-{expense.Id.ToString().Substring(0, 8)}", $"مصروف: {expense.Category}", "Expenses");

            var cashAccountId = await GetAccountIdAsync("1100", ct);
            var expenseAccountId = await GetAccountIdAsync(
                ExpenseAccountRouting.ResolveAccountCode(expense.Category), ct);

            // AddLine arguments are account, then debit and credit for IQD, USD, EUR and gold in
            // that order, followed by karat, purity, description and entity. Cash is credited and
            // the routed expense account is debited with the same amount, so the entry balances.
            journalEntry.AddLine(cashAccountId, 0, isUsd ? 0 : amount, 0, isUsd ? amount : 0, 0, 0, 0, 0, 21, 875, isUsd ? "دفع نقدي - دولار" : "دفع نقدي", default);
            journalEntry.AddLine(expenseAccountId, isUsd ? 0 : amount, 0, isUsd ? amount : 0, 0, 0, 0, 0, 0, 21, 875, expense.Notes ?? expense.Category, default);

            journalEntry.ValidateBalance();
            await _unitOfWork.Repository<JournalEntry>().AddAsync(journalEntry);
        }, ct);
    }

    public async Task ReverseExpenseAsync(Expense expense, CancellationToken ct)
    {
        await ExecuteInTransactionAsync(async (token) =>
        {
            bool isUsd = expense.Currency == "USD";
            decimal amount = expense.AmountInCurrency;

            var journalEntry = new JournalEntry($"REV-EXP-{expense.Id.ToString().Substring(0, 8)}", $"عكس مصروف محذوف: {expense.Category}", "Expense Reversal");
            // The reversal is dated to the original expense date rather than to the time of
            // deletion.
            journalEntry.SetEntryDate(expense.ExpenseDate);

            var cashAccountId = await GetAccountIdAsync("1100", ct);
            var expenseAccountId = await GetAccountIdAsync(
                ExpenseAccountRouting.ResolveAccountCode(expense.Category), ct);

            // The sides are the mirror of RecordExpenseAsync: cash is debited back and the expense
            // account is credited.
            journalEntry.AddLine(cashAccountId, isUsd ? 0 : amount, 0, isUsd ? amount : 0, 0, 0, 0, 0, 0, 21, 875, isUsd ? "عكس دفع مصروفات نقدية - دولار (استرجاع)" : "عكس دفع مصروفات نقدية (استرجاع)", default);
            journalEntry.AddLine(expenseAccountId, 0, isUsd ? 0 : amount, 0, isUsd ? amount : 0, 0, 0, 0, 0, 21, 875, expense.Notes ?? expense.Category, default);

            journalEntry.ValidateBalance();
            await _unitOfWork.Repository<JournalEntry>().AddAsync(journalEntry);
        }, ct);
    }

    public async Task ReverseJournalEntryAsync(Guid originalEntryId, string reason, CancellationToken ct)
    {
        await ExecuteInTransactionAsync(async (token) =>
        {
            var originalEntry = await _unitOfWork.Repository<JournalEntry>().Query()
                .Include(x => x.Lines)
                .FirstOrDefaultAsync(x => x.Id == originalEntryId, ct);

            // Throwing here rolls back an owned transaction, so a bad ID adds nothing.
            if (originalEntry == null)
            {
                throw new InvalidOperationException("القيد المطلوب عكسه غير موجود.");
            }

            // An entry without lines returns without posting anything; the owning wrapper still
            // saves and commits, which has nothing to write.
            if (!originalEntry.Lines.Any())
            {
                return;
            }

            // The reference is cut to 50 characters, so long original references produce truncated
            // reversal references. The existence check below uses the same truncated value.
            string reversalReference = $"Reversal of {originalEntry.ReferenceNumber}";
            if (reversalReference.Length > 50) reversalReference = reversalReference.Substring(0, 50);
            string originalEntryNumber = originalEntry.EntryNumber;
            
            // Idempotency check: use a lightweight AnyAsync against the original entry number
            bool reversalExists = await _unitOfWork.Repository<JournalEntry>().Query()
                .AsNoTracking()
                .AnyAsync(x => x.ReferenceNumber == reversalReference && x.Description.Contains(originalEntryNumber), ct);
            
            // If a matching reversal already exists, repeated calls post nothing further, and the
            // allocation rollback below is also skipped.
            if (reversalExists) return;

            var reversalEntry = new JournalEntry(
                reversalReference,
                $"عكس القيد {originalEntryNumber}: {reason}",
                originalEntry.Source);

            foreach (var line in originalEntry.Lines)
            {
                // Each line is copied with debit and credit swapped in every currency and in gold,
                // keeping the account, karat, purity and entity, so the reversal nets the original
                // to zero.
                reversalEntry.AddLine(
                    line.AccountId,
                    line.CreditIQD,
                    line.DebitIQD,
                    line.CreditUSD,
                    line.DebitUSD,
                    line.CreditEUR,
                    line.DebitEUR,
                    line.CreditGold,
                    line.DebitGold,
                    line.Karat,
                    line.Purity,
                    $"عكس: {line.Description}",
                    line.EntityId);
            }

            reversalEntry.ValidateBalance();
            await _unitOfWork.Repository<JournalEntry>().AddAsync(reversalEntry);

            // ScrapVault reversal for purchase invoices
            if (originalEntry.Source == "Purchases")
            {
                // For purchase entries, the scrap-vault movements recorded under the original
                // reference with the gold-payment type are each offset by a new movement of
                // negated weight under the reversal reference.
                var txs = await _unitOfWork.Repository<ScrapVaultTransaction>().Query()
                    .Where(x => x.Reference == originalEntry.ReferenceNumber && x.TransactionType == "تسديد ذهب فاتورة مشتريات")
                    .ToListAsync(ct);
                
                foreach (var tx in txs)
                {
                    await _unitOfWork.Repository<ScrapVaultTransaction>().AddAsync(new ScrapVaultTransaction(
                        tx.Karat,
                        tx.Purity,
                        -tx.Weight,
                        "عكس تسديد ذهب فاتورة مشتريات",
                        reversalReference
                    ));
                }
            }

            // This runs inside the same transaction because one is already active, so allocation
            // reversals commit or roll back together with the reversing entry.
            await RollbackCustomerPaymentAllocationAsync(originalEntryId, ct);
        }, ct);
    }

    public async Task<Guid> RecordCustomJournalEntryAsync(
        DateTime entryDate, string referenceNumber, string source, string description,
        IEnumerable<OpeningBalanceItem> lines, CancellationToken cancellationToken)
    {
        // Filled from inside the lambda. A failure throws before the return, so Guid.Empty is
        // never handed back for a failed post.
        Guid entryId = Guid.Empty;
        await ExecuteInTransactionAsync(async (token) =>
        {
            var journalEntry = new JournalEntry(referenceNumber, description, source);
            journalEntry.SetEntryDate(entryDate);

            // Every line carries the entry's description rather than a line-specific one; an
            // imbalance across the supplied lines throws at ValidateBalance.
            foreach (var line in lines)
            {
                journalEntry.AddLine(
                    line.AccountId,
                    line.DebitIQD,
                    line.CreditIQD,
                    line.DebitUSD,
                    line.CreditUSD,
                    line.DebitEUR,
                    line.CreditEUR,
                    line.DebitGold,
                    line.CreditGold,
                    line.Karat,
                    line.Purity,
                    description,
                    line.EntityId);
            }

            journalEntry.ValidateBalance();
            await _unitOfWork.Repository<JournalEntry>().AddAsync(journalEntry);
            entryId = journalEntry.Id;
        }, cancellationToken);
        return entryId;
    }

    public async Task<decimal> AllocateCustomerPaymentAsync(
        Guid customerId,
        Guid journalEntryId,
        string paymentReference,
        decimal amountIQD,
        CancellationToken ct = default)
    {
        decimal allocated = 0m;
        // Returns 0 without opening a transaction when the amount is non-positive or either ID is
        // empty.
        if (amountIQD <= 0 || customerId == Guid.Empty || journalEntryId == Guid.Empty) return allocated;

        await ExecuteInTransactionAsync(async (_) =>
        {
            // Candidates are the customer's non-returned invoices not marked Paid, oldest first by
            // InvoiceDate and then CreatedAt, so older debts are settled before newer ones.
            var sales = await _unitOfWork.Repository<Invoice>().Query()
                .Include(x => x.SaleItems)
                .Where(x => x.CustomerId == customerId &&
                            !x.IsReturned &&
                            x.PaymentStatus != InvoicePaymentStatus.Paid)
                .OrderBy(x => x.InvoiceDate)
                .ThenBy(x => x.CreatedAt)
                .ToListAsync(ct);

            decimal remaining = amountIQD;
            foreach (var sale in sales)
            {
                if (remaining <= 0) break;
                if (sale.OutstandingAmount <= 0) continue;

                // The amount taken is whatever ApplySettlement returns. For example, with 150000
                // remaining, if it returns 100000, then 50000 passes to the next invoice.
                var applied = sale.ApplySettlement(remaining);
                if (applied <= 0) continue;

                remaining -= applied;
                allocated += applied;
                _unitOfWork.Repository<Invoice>().Update(sale);

                // Each allocation records the invoice, payment entry and amount, so
                // RollbackCustomerPaymentAllocationAsync can later undo exactly this amount by
                // entry ID.
                await _unitOfWork.Repository<InvoicePaymentAllocation>().AddAsync(new InvoicePaymentAllocation(
                    sale.Id, journalEntryId, customerId, paymentReference, applied));
            }
        }, ct);

        // Can be less than amountIQD when open invoices run out; the remainder is not recorded
        // anywhere by this method.
        return allocated;
    }

    public async Task RollbackCustomerPaymentAllocationAsync(Guid journalEntryId, CancellationToken ct = default)
    {
        await ExecuteInTransactionAsync(async (_) =>
        {
            // Only allocations not yet soft-deleted are selected, so a second rollback for the
            // same entry finds nothing and reverts no settlement twice.
            var allocations = await _unitOfWork.Repository<InvoicePaymentAllocation>().Query()
                .Where(x => x.JournalEntryId == journalEntryId && !x.IsDeleted)
                .ToListAsync(ct);

            foreach (var allocation in allocations)
            {
                // If the invoice is missing, the allocation is still marked reversed.
                var sale = await _unitOfWork.Repository<Invoice>().GetByIdAsync(allocation.InvoiceId);
                if (sale != null)
                {
                    sale.RevertSettlement(allocation.Amount);
                    _unitOfWork.Repository<Invoice>().Update(sale);
                }
                allocation.SoftDelete();
                _unitOfWork.Repository<InvoicePaymentAllocation>().Update(allocation);
            }
        }, ct);
    }

    public async Task RefundInvoiceAllocatedPaymentsAsync(Invoice invoice, string reason, CancellationToken ct = default)
    {
        await ExecuteInTransactionAsync(async (_) =>
        {
            await ReverseAllocationPostingAsync(invoice, reason, ct);
        }, ct);
    }

    public async Task RecordInventoryAdditionAsync(GoldItem item, decimal laborCostIQD, CancellationToken ct, decimal laborCostUSD = 0)
    {
        // Negative labor costs are clamped to zero before posting.
        laborCostIQD = Math.Max(0, laborCostIQD);
        laborCostUSD = Math.Max(0, laborCostUSD);

        await ExecuteInTransactionAsync(async (token) =>
        {
            var journalEntry = new JournalEntry(item.Barcode, $"إضافة مخزون يدوي: {item.ProductName}", "Inventory");

            var inventoryAccountId = await GetAccountIdAsync("1300", ct);
            var reserveAccountId = await GetAccountIdAsync("3999", ct);

            // Inventory is debited with the labor cost and the item's net weight in gold; the
            // reserve account takes the matching credit on both.
            journalEntry.AddLine(inventoryAccountId, laborCostIQD, 0, laborCostUSD, 0, 0, 0, item.NetWeight, 0, item.Karat, item.Purity, $"إضافة مخزون: {item.ProductName} ({item.Karat}K)");
            journalEntry.AddLine(reserveAccountId, 0, laborCostIQD, 0, laborCostUSD, 0, 0, 0, item.NetWeight, item.Karat, item.Purity, "تسوية رصيد افتتاحي للمخزون");

            journalEntry.ValidateBalance();
            await _unitOfWork.Repository<JournalEntry>().AddAsync(journalEntry);
        }, ct);
    }

    public async Task<(decimal RemovedCostIQD, decimal RemovedCostUSD)> RecordInventoryDeletionAsync(GoldItem item, CancellationToken ct)
    {
        // Starts at zero and is only replaced after the entry is built, so the caller receives the
        // costs that were actually posted.
        var removedLabor = (RemovedCostIQD: 0m, RemovedCostUSD: 0m);
        await ExecuteInTransactionAsync(async (token) =>
        {
            var journalEntry = new JournalEntry(item.Barcode, $"حذف مخزون يدوي: {item.ProductName}", "Inventory");

            var inventoryAccountId = await GetAccountIdAsync("1300", ct);

            // Look up the stock's actual average labor cost
            var targetPurity = item.Purity > 0m ? item.Purity : 875m;
            var target24kWeight = GoldHelper.To24kEquivalent(item.NetWeight, targetPurity);

            // The labor removed is the stock's average cost for this 24k-equivalent weight, not a
            // figure stored on the item.
            var (totalCostIQD, totalCostUSD) = await GetAverageInventoryLaborCostAsync(inventoryAccountId, target24kWeight, ct);

            journalEntry.AddLine(inventoryAccountId, 0, totalCostIQD, 0, totalCostUSD, 0, 0, 0, item.NetWeight, item.Karat, item.Purity, $"حذف مخزون: {item.ProductName} ({item.Karat}K)");

            var reserveAccountId = await GetAccountIdAsync("3999", ct);
            // The reserve is debited with the same cost and weight that inventory is credited
            // with, mirroring RecordInventoryAdditionAsync.
            journalEntry.AddLine(reserveAccountId, totalCostIQD, 0, totalCostUSD, 0, 0, 0, item.NetWeight, 0, item.Karat, item.Purity, "عكس تسوية رصيد افتتاحي للمخزون المحذوف");

            journalEntry.ValidateBalance();
            await _unitOfWork.Repository<JournalEntry>().AddAsync(journalEntry);

            removedLabor = (totalCostIQD, totalCostUSD);
        }, ct);

        return removedLabor;
    }

    public async Task RecordManufacturingIssueAsync(ManufacturingOrder order, string paymentMethod, CancellationToken ct, decimal? sentPurity = null, bool fromScrapVault = false)
    {
        await ExecuteInTransactionAsync(async (token) =>
        {
            // Exact transferred purity when known (splits/alloys don't round-trip through karat).
            var purity = sentPurity is > 0m ? sentPurity.Value : GoldHelper.GetPurity(order.SentKarat);
            var journalEntry = new JournalEntry(order.OrderNumber, $"أمر تصنيع لورشة", "Manufacturing");

            if (order.EstimatedWorkshopFees > 0)
            {
                // Fees are only posted for "Cash" or "Debt". Any other payment method records just
                // the gold transfer below.
                if (paymentMethod == "Cash" || paymentMethod == "Debt")
                {
                    var laborExpenseAccountId = await GetAccountIdAsync("5500", ct); // أجور الصيّاغ / تحت التشغيل
                    journalEntry.AddLine(laborExpenseAccountId, order.EstimatedWorkshopFees, 0, 0, 0, 0, 0, 0, 0, 21, 875, $"أجور تحت التشغيل (أمر {order.OrderNumber})");

                    if (paymentMethod == "Cash")
                    {
                        var cashAccountId = await GetAccountIdAsync("1100", ct);
                        journalEntry.AddLine(cashAccountId, 0, order.EstimatedWorkshopFees, 0, 0, 0, 0, 0, 0, 21, 875, "دفع نقدي من الصندوق");
                    }
                    else
                    {
                        var payableAccountId = await GetAccountIdAsync("2100", ct); // Workshops Payable
                        // Under Debt the fee is credited to the payable account tagged with the
                        // workshop, instead of being credited to cash.
                        journalEntry.AddLine(payableAccountId, 0, order.EstimatedWorkshopFees, 0, 0, 0, 0, 0, 0, 21, 875, "التزام تقديري تجاه الورشة (أجور تصنيع)", order.WorkshopId);
                    }
                }
            }

            // Transfer raw gold FROM inventory TO work in progress (1320).
            // Where the gold comes from depends on the issue type:
            //   Fresh issue (default) → 1300 مخزون ذهب
            //   Scrap-vault issue    → the scrap gold account
            var sourceAccountId = fromScrapVault
                ? await GetOrCreateScrapGoldAccountIdAsync(ct)
                : await GetAccountIdAsync("1300", ct);
            var rawGoldDebitAccountId = await GetAccountIdAsync("1320", ct); // WIP control for workshops
            // The same raw weight, karat and purity are debited to work in progress and credited
            // to the source account, so the gold columns balance independently of the fee lines.
            journalEntry.AddLine(rawGoldDebitAccountId, 0, 0, 0, 0, 0, 0, order.SentRawWeight, 0, order.SentKarat, purity, $"نقل ذهب للورشة (بضاعة قيد التشغيل) - أمر {order.OrderNumber}", order.WorkshopId);
            journalEntry.AddLine(sourceAccountId, 0, 0, 0, 0, 0, 0, 0, order.SentRawWeight, order.SentKarat, purity, $"{(fromScrapVault ? "صرف كسر للورشة - أمر " : "نقل ذهب للورشة - أمر ")}{order.OrderNumber}");

            journalEntry.ValidateBalance();
            await _unitOfWork.Repository<JournalEntry>().AddAsync(journalEntry);
        }, ct);
    }
}
