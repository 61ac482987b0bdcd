/*
 * Handles the supplier requests sent through MediatR: creating and updating suppliers, paying or
 * receiving money and gold, editing a recorded payment, converting currency, waiving amounts,
 * settling to gold, handing an item back, and reading balances. The write handlers check the Admin
 * role first. Most of them then require the current day to be open, open a serializable
 * transaction on the shared unit of work, post journal entries through the accounting engine,
 * save, and commit. On any exception they roll back and rethrow. Payments out are also spread over
 * the supplier's purchase invoices, oldest first. Balances are read from accounts-payable journal
 * lines whose EntityId is the supplier's id.
 */
using MediatR;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Suppliers;

/// <summary>
/// One class implements every supplier handler so they all share the same injected services.
/// Several helpers and the edit handler rely on changes staged through the same unit of work
/// landing in one save and one transaction.
/// </summary>
public class SupplierHandlers :
    IRequestHandler<CreateSupplierCommand, Guid>,
    IRequestHandler<UpdateSupplierCommand, bool>,
    IRequestHandler<EditSupplierPaymentCommand, bool>,
    IRequestHandler<PaySupplierCommand, bool>,
    IRequestHandler<ConvertSupplierCurrencyCommand, bool>,
    IRequestHandler<WaiveSupplierAmountCommand, bool>,
    IRequestHandler<DeliverItemToSupplierCommand, bool>,
    IRequestHandler<SettleSupplierToGoldCommand, (decimal weight, decimal iqd)>,
    IRequestHandler<GetAllSuppliersQuery, List<SupplierDto>>,
    IRequestHandler<GetSupplierByIdQuery, SupplierDto?>
{
    /// <summary>
    /// All repositories, saves and transactions go through this instance, so helper methods such as
    /// ConsumeUnregisteredAssetGoldAsync stage changes that the calling handler's SaveChangesAsync
    /// writes.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAccountingEngine _accountingEngine;
    private readonly IAuthorizationService _auth;
    /// <summary>
    /// Used only by EnsureScrapVaultBalanceAsync, to ask for the scrap vault balances through
    /// another request.
    /// </summary>
    private readonly MediatR.IMediator _mediator;

    public SupplierHandlers(IUnitOfWork unitOfWork, IAccountingEngine accountingEngine, IAuthorizationService auth, MediatR.IMediator mediator)
    {
        _unitOfWork = unitOfWork;
        _accountingEngine = accountingEngine;
        _auth = auth;
        _mediator = mediator;
    }

    /// <summary>
    /// Creates a supplier with no balance and no journal entries, and returns its Id after the save
    /// completes.
    /// </summary>
    public async Task<Guid> Handle(CreateSupplierCommand request, CancellationToken ct)
    {
        _auth.RequireRole(UserRole.Admin);
        var supplier = new Supplier(request.Name, request.Phone, request.Address);
        await _unitOfWork.Repository<Supplier>().AddAsync(supplier);
        await _unitOfWork.SaveChangesAsync(ct);
        return supplier.Id;
    }

    /// <summary>
    /// Returns true only when the save reports at least one written row.
    /// </summary>
    public async Task<bool> Handle(UpdateSupplierCommand request, CancellationToken ct)
    {
        _auth.RequireRole(UserRole.Admin);
        var supplier = await _unitOfWork.Repository<Supplier>().GetByIdAsync(request.Id) !;
        supplier.UpdateInfo(request.Name, request.Phone, request.Address);
        _unitOfWork.Repository<Supplier>().Update(supplier);
        return await _unitOfWork.SaveChangesAsync(ct) > 0;
    }

    /// <summary>
    /// Replaces a recorded payment. It soft-deletes the journal entry named by JournalEntryId, its
    /// lines and the matching scrap vault row, then records the new amounts as a fresh payment.
    /// Afterwards it rebuilds every invoice's paid amounts from the ledger instead of adjusting
    /// them in place.
    /// </summary>
    public async Task<bool> Handle(EditSupplierPaymentCommand request, CancellationToken ct)
    {
        _auth.RequireRole(UserRole.Admin);

        // Guard: can't edit a closed day
        await Common.DailyClosureGuard.EnsureTodayOpenAsync(_unitOfWork, ct);

        // Zero is accepted for each amount, so an edit can reduce a component to nothing.
        if (request.AmountIQD < 0 || request.AmountUSD < 0 || request.AmountGold < 0)
            throw new InvalidOperationException("المبالغ يجب أن تكون موجبة.");

        // The original entry's date is read without tracking and before the transaction. An entry
        // posted on a closed day is refused even when today is open. If no entry has this id, the
        // date check is skipped.
        var originalEntryDate = await _unitOfWork.Repository<JournalEntry>()
            .Query().AsNoTracking()
            .Where(x => x.Id == request.JournalEntryId)
            .Select(x => (DateTime?)x.EntryDate)
            .FirstOrDefaultAsync(ct);
        if (originalEntryDate.HasValue)
            await Common.DailyClosureGuard.EnsureUtcTimestampOpenAsync(_unitOfWork, originalEntryDate.Value, ct);

        // Serializable isolation keeps the soft-deletes, the new payment and the invoice rebuild
        // consistent with concurrent payments for the same supplier.
        await _unitOfWork.BeginNonInventoryTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            var supplier = await _unitOfWork.Repository<Supplier>().GetByIdAsync(request.SupplierId) !;

            // Loaded with tracking so that SoftDelete and Update are written by the save below.
            var oldJournal = await _unitOfWork.Repository<JournalEntry>()
                .Query().FirstOrDefaultAsync(x => x.Id == request.JournalEntryId);

            if (oldJournal != null)
            {
                oldJournal.SoftDelete();
                _unitOfWork.Repository<JournalEntry>().Update(oldJournal);
                // The lines are soft-deleted as well, so they drop out of the payable query
                // further down, which filters on both line and entry IsDeleted.
                var lines = await _unitOfWork.Repository<JournalEntryLine>().Query()
                    .Where(x => x.JournalEntryId == request.JournalEntryId).ToListAsync();
                foreach (var l in lines) {
                    l.SoftDelete();
                    _unitOfWork.Repository<JournalEntryLine>().Update(l);
                }

                // Scrap rows are matched by the reference text that PaySupplier and this handler
                // write, built from the supplier's current name.
                var supplierScraps = await _unitOfWork.Repository<ScrapVaultTransaction>().Query()
                    .Where(x => x.Reference == $"مورد: {supplier.Name}").ToListAsync();

                // The old gold weight is the largest single DebitGold or CreditGold among the
                // lines. For example, a debit of 5 g on one line and a credit of 5 g on another
                // give 5. With no lines the weight is 0 and no scrap row is touched.
                decimal oldGoldWeight = lines.Count > 0 ? lines.Max(x => Math.Max(x.DebitGold, x.CreditGold)) : 0;

                if (oldGoldWeight > 0)
                {
                    // Picks the first scrap row dated within 60 seconds of the old entry that has
                    // the same absolute weight. The sign is ignored because paid-out rows are
                    // stored as negative weights. For example, an entry at 12:00:00 and a row at
                    // 12:00:30 weighing -5 match an old weight of 5.
                    var prevScrap = supplierScraps
                        .FirstOrDefault(scrap => Math.Abs((scrap.TransactionDate - oldJournal.EntryDate).TotalSeconds) < 60
                                              && Math.Abs(scrap.Weight) == oldGoldWeight);
                    if (prevScrap != null)
                    {
                        prevScrap.SoftDelete();
                        _unitOfWork.Repository<ScrapVaultTransaction>().Update(prevScrap);
                    }
                }
            }

            // Every invoice of the supplier, in any currency, is reset to zero paid here. The loop
            // after the save reallocates from totals, so the result does not depend on the order
            // of earlier payments.
            var invoices = await _unitOfWork.Repository<PurchaseInvoice>().Query()
                            .Where(x => x.SupplierId == request.SupplierId).ToListAsync(ct);
            foreach (var inv in invoices) {
                inv.SetPaidAmounts(0, 0, 0);
                _unitOfWork.Repository<PurchaseInvoice>().Update(inv);
            }

            await _accountingEngine.RecordSupplierPaymentAsync(supplier, request.AmountIQD, request.AmountUSD, request.AmountGold,
                request.GoldKarat, request.GoldPurity, request.Notes, request.IsReceiving, ct, request.IsScrapGold, request.GoldPricePerGram);

            // A receipt adds positive weight to the vault and a payment out subtracts it,
            // mirroring PaySupplier.
            if (request.AmountGold > 0 && request.IsScrapGold)
            {
                var desc = request.IsReceiving ? "شراء كسر مورد" : "تسديد كسر";
                var weight = request.IsReceiving ? request.AmountGold : -request.AmountGold;
                var scrap = new ScrapVaultTransaction(request.GoldKarat, request.GoldPurity, weight, desc, $"مورد: {supplier.Name}");
                await _unitOfWork.Repository<ScrapVaultTransaction>().AddAsync(scrap);
            }

            // This save must come before the payable query below. That query runs against the
            // database, so it only sees the soft-deletes and the rows the engine staged once they
            // are written.
            await _unitOfWork.SaveChangesAsync(ct);

            // If no accounts-payable account exists, every invoice keeps the zero paid amounts set
            // above.
            var payableAcc = await _unitOfWork.Repository<ChartOfAccount>().Query().FirstOrDefaultAsync(x => x.AccountCode == AccountCodes.AccountsPayable);
            if (payableAcc != null)
            {
                // Lines from the "Purchases" source are excluded here. Amounts paid at purchase
                // time are taken from GetPurchaseTimePaymentsAsync instead, so they are not
                // counted twice.
                var payableLines = await _unitOfWork.Repository<JournalEntryLine>().Query().Where(x =>
                    x.AccountId == payableAcc.Id && x.EntityId == request.SupplierId
                    && x.JournalEntry.Source != "Purchases"
                    && !x.IsDeleted
                    && !x.JournalEntry.IsDeleted
                ).ToListAsync(ct);

                // Debit minus credit on the payable account is the total paid out to the supplier
                // outside purchases. Only a positive net is allocated below.
                decimal netIQD = payableLines.Sum(x => x.DebitIQD - x.CreditIQD);
                decimal netUSD = payableLines.Sum(x => x.DebitUSD - x.CreditUSD);
                decimal netGold = payableLines.Sum(x => x.DebitGold - x.CreditGold);

                var suppInvoices = invoices.OrderBy(x => x.InvoiceDate).ToList();
                var purchaseTimePayments = await GetPurchaseTimePaymentsAsync(suppInvoices, ct);
                foreach (var inv in suppInvoices)
                {
                    // When an invoice has no purchase-time entry, TryGetValue leaves the tuple at
                    // zeros. Max(0, …) clamps negative totals left by reversals.
                    purchaseTimePayments.TryGetValue(inv.InvoiceNumber, out var paidAtPurchase);
                    decimal iqdP = Math.Max(0, paidAtPurchase.iqd), usdP = Math.Max(0, paidAtPurchase.usd), gldP = Math.Max(0, paidAtPurchase.gold);
                    // Cash pools go only to invoices of the matching currency, each capped at
                    // TotalAmount minus what is already paid. The gold pool applies to every
                    // invoice against TotalWeight. For example, with netIQD 150, invoice A (total
                    // 100, 20 paid at purchase) takes 80 and invoice B (total 100) takes the
                    // remaining 70.
                    if (inv.InvoiceCurrency == "IQD" && netIQD > 0) { var c = Math.Min(netIQD, Math.Max(0, inv.TotalAmount - iqdP)); iqdP += c; netIQD -= c; }
                    if (inv.InvoiceCurrency == "USD" && netUSD > 0) { var c = Math.Min(netUSD, Math.Max(0, inv.TotalAmount - usdP)); usdP += c; netUSD -= c; }
                    if (netGold > 0) { var c = Math.Min(netGold, Math.Max(0, inv.TotalWeight - gldP)); gldP += c; netGold -= c; }
                    inv.SetPaidAmounts(iqdP, usdP, gldP);
                    _unitOfWork.Repository<PurchaseInvoice>().Update(inv);
                }
            }
            await _unitOfWork.SaveChangesAsync(ct);

            await _unitOfWork.CommitTransactionAsync(ct);
            return true;
        }
        catch
        {
            // Rolls back everything staged since the transaction began, including the earlier
            // save, then rethrows the original exception to the caller.
            await _unitOfWork.RollbackTransactionAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Records a payment to, or a receipt from, a supplier. Only a payment out is applied to the
    /// supplier's open invoices.
    /// </summary>
    public async Task<bool> Handle(PaySupplierCommand request, CancellationToken ct)
    {
        _auth.RequireRole(UserRole.Admin);

        // Guard: can't pay on a closed day
        await Common.DailyClosureGuard.EnsureTodayOpenAsync(_unitOfWork, ct);

        if (request.AmountIQD < 0 || request.AmountUSD < 0 || request.AmountGold < 0)
            throw new InvalidOperationException("لا يمكن دفع قيم سالبة.");

        await _unitOfWork.BeginNonInventoryTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            var supplier = await _unitOfWork.Repository<Supplier>().GetByIdAsync(request.SupplierId) !;
            decimal payIqd = request.AmountIQD;
            decimal payUsd = request.AmountUSD;
            decimal payGold = request.AmountGold;

            // Gold paid out must be covered first. Scrap gold is only checked against the vault
            // balance, while other gold is drawn from unconverted purchase items. Either check
            // throws before anything is journaled.
            if (!request.IsReceiving && payGold > 0)
            {
                // Paying out gold: check the scrap vault, or consume unregistered purchased gold
                if (request.IsScrapGold)
                    await EnsureScrapVaultBalanceAsync(request.GoldKarat, request.GoldPurity, payGold, ct);
                else
                    await ConsumeUnregisteredAssetGoldAsync(request.GoldKarat, request.GoldPurity, payGold, ct);
            }

            await _accountingEngine.RecordSupplierPaymentAsync(supplier, payIqd, payUsd, payGold,
                request.GoldKarat, request.GoldPurity, request.Notes, request.IsReceiving, ct, request.IsScrapGold, request.GoldPricePerGram);

            if (payGold > 0 && request.IsScrapGold)
            {
                var desc = request.IsReceiving ? "استلام ذهب من المورد" : "تسديد ذهب للمورد";
                var weight = request.IsReceiving ? payGold : -payGold;
                // The payment edit finds this row by its reference.
                var scrap = new ScrapVaultTransaction(request.GoldKarat, request.GoldPurity, weight, desc, $"مورد: {supplier.Name}");
                await _unitOfWork.Repository<ScrapVaultTransaction>().AddAsync(scrap);
            }

            // Receipts are journaled but leave invoice paid amounts unchanged.
            if (!request.IsReceiving)
            {
                if (payIqd > 0)
                {
                    // Pays the oldest open IQD invoices first. For example, 150 paid against open
                    // balances of 100 and 80 settles the first in full and adds 50 to the second.
                    // Any amount beyond all open invoices stays journaled but unallocated.
                    decimal remaining = payIqd;
                    var invsIqd = await _unitOfWork.Repository<PurchaseInvoice>().Query()
                        .Where(x => x.SupplierId == request.SupplierId && x.InvoiceCurrency == "IQD" && x.TotalAmount > x.PaidAmountIQD)
                        .OrderBy(x => x.InvoiceDate)
                        .ToListAsync(ct);
                    foreach (var inv in invsIqd)
                    {
                        if (remaining <= 0) break;
                        var rem = inv.TotalAmount - inv.PaidAmountIQD;
                        if (remaining >= rem)
                        {
                            inv.SetPaidAmounts(inv.TotalAmount, inv.PaidAmountUSD, inv.PaidAmountGold);
                            remaining -= rem;
                        }
                        else
                        {
                            inv.SetPaidAmounts(inv.PaidAmountIQD + remaining, inv.PaidAmountUSD, inv.PaidAmountGold);
                            remaining = 0;
                        }
                        _unitOfWork.Repository<PurchaseInvoice>().Update(inv);
                    }
                }

                // Same allocation as IQD, limited to USD invoices and their PaidAmountUSD.
                if (payUsd > 0)
                {
                    decimal remaining = payUsd;
                    var invsUsd = await _unitOfWork.Repository<PurchaseInvoice>().Query()
                        .Where(x => x.SupplierId == request.SupplierId && x.InvoiceCurrency == "USD" && x.TotalAmount > x.PaidAmountUSD)
                        .OrderBy(x => x.InvoiceDate)
                        .ToListAsync(ct);
                    foreach (var inv in invsUsd)
                    {
                        if (remaining <= 0) break;
                        var rem = inv.TotalAmount - inv.PaidAmountUSD;
                        if (remaining >= rem)
                        {
                            inv.SetPaidAmounts(inv.PaidAmountIQD, inv.TotalAmount, inv.PaidAmountGold);
                            remaining -= rem;
                        }
                        else
                        {
                            inv.SetPaidAmounts(inv.PaidAmountIQD, inv.PaidAmountUSD + remaining, inv.PaidAmountGold);
                            remaining = 0;
                        }
                        _unitOfWork.Repository<PurchaseInvoice>().Update(inv);
                    }
                }

                // Gold is allocated across invoices of every currency, comparing TotalWeight with
                // PaidAmountGold.
                if (payGold > 0)
                {
                    decimal remaining = payGold;
                    var invsGold = await _unitOfWork.Repository<PurchaseInvoice>().Query()
                        .Where(x => x.SupplierId == request.SupplierId && x.TotalWeight > x.PaidAmountGold)
                        .OrderBy(x => x.InvoiceDate)
                        .ToListAsync(ct);
                    foreach (var inv in invsGold)
                    {
                        if (remaining <= 0) break;
                        var rem = inv.TotalWeight - inv.PaidAmountGold;
                        if (remaining >= rem)
                        {
                            inv.SetPaidAmounts(inv.PaidAmountIQD, inv.PaidAmountUSD, inv.TotalWeight);
                            remaining -= rem;
                        }
                        else
                        {
                            inv.SetPaidAmounts(inv.PaidAmountIQD, inv.PaidAmountUSD, inv.PaidAmountGold + remaining);
                            remaining = 0;
                        }
                        _unitOfWork.Repository<PurchaseInvoice>().Update(inv);
                    }
                }
            }
            // A single save writes the journal, the scrap row, the invoice updates and any items
            // consumed by ConsumeUnregisteredAssetGoldAsync.
            await _unitOfWork.SaveChangesAsync(ct);

            await _unitOfWork.CommitTransactionAsync(ct);
            return true;
        }
        catch
        {
            await _unitOfWork.RollbackTransactionAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Sums, per invoice number, what was paid when each purchase was recorded. Cash-account
    /// credits count as IQD and USD, and credits on the gold-inventory or scrap-inventory accounts
    /// count as gold. Reversal entries subtract their debits. An empty invoice list returns an
    /// empty map without querying.
    /// </summary>
    private async Task<Dictionary<string, (decimal iqd, decimal usd, decimal gold)>> GetPurchaseTimePaymentsAsync(List<PurchaseInvoice> invoices, CancellationToken ct)
    {
        var res = new Dictionary<string, (decimal iqd, decimal usd, decimal gold)>();
        if (invoices.Count == 0) return res;

        var cashAccId = await _unitOfWork.Repository<ChartOfAccount>().Query().Where(x => x.AccountCode == AccountCodes.Cash).Select(x => (Guid?)x.Id).FirstOrDefaultAsync(ct);
        var inventoryAccId = await _unitOfWork.Repository<ChartOfAccount>().Query().Where(x => x.AccountCode == AccountCodes.GoldInventory).Select(x => (Guid?)x.Id).FirstOrDefaultAsync(ct);
        var scrapAccId = await _unitOfWork.Repository<ChartOfAccount>().Query().Where(x => x.AccountCode == AccountCodes.ScrapGoldInventory).Select(x => (Guid?)x.Id).FirstOrDefaultAsync(ct);

        // Maps both the invoice number and its reversal reference back to the invoice, with a flag
        // telling which kind of entry matched.
        var refMap = new Dictionary<string, (string invoiceNumber, bool isReversal)>();
        foreach (var inv in invoices)
        {
            refMap[inv.InvoiceNumber] = (inv.InvoiceNumber, false);
            // ReversalReference cuts the text to 50 characters. Two long invoice numbers can
            // therefore produce the same key, and the later one wins.
            refMap[ReversalReference(inv.InvoiceNumber)] = (inv.InvoiceNumber, true);
        }

        // All references are fetched in one query, not one query per invoice.
        var refs = refMap.Keys.ToList();
        var pjAllLines = await _unitOfWork.Repository<JournalEntryLine>().Query().Where(x =>
            x.JournalEntry.Source == "Purchases" && refs.Contains(x.JournalEntry.ReferenceNumber)
            && (x.AccountId == cashAccId || x.AccountId == inventoryAccId || x.AccountId == scrapAccId)
        ).Select(x => new { x.JournalEntry.ReferenceNumber, x.AccountId, x.DebitIQD, x.CreditIQD, x.DebitUSD, x.CreditUSD, x.DebitGold, x.CreditGold })
        .ToListAsync(ct);

        foreach (var line in pjAllLines)
        {
            // Every returned ReferenceNumber is one of refMap's keys, because the query filters on
            // exactly those keys.
            var (invoiceNumber, isReversal) = refMap[line.ReferenceNumber];
            res.TryGetValue(invoiceNumber, out var cur);
            // Cash lines feed iqd and usd, and inventory and scrap lines feed gold. For example, a
            // purchase crediting cash 500 IQD followed by a reversal debiting cash 500 IQD nets to
            // 0.
            if (line.AccountId == cashAccId)
            {
                cur.iqd += isReversal ? -line.DebitIQD : line.CreditIQD;
                cur.usd += isReversal ? -line.DebitUSD : line.CreditUSD;
            }
            else
            {
                cur.gold += isReversal ? -line.DebitGold : line.CreditGold;
            }
            // The tuple is a value type, so the updated copy must be stored back.
            res[invoiceNumber] = cur;
        }
        return res;
    }

    /// <summary>
    /// Compares the requested weight with the vault total for exactly this karat and purity. Rows
    /// are matched as given, with no purity resolution. The message shows a negative total as 0.
    /// </summary>
    private async Task EnsureScrapVaultBalanceAsync(int karat, decimal purity, decimal weight, CancellationToken ct)
    {
        var balances = await _mediator.Send(new Application.Features.ScrapVault.GetScrapVaultBalancesQuery(), ct);
        var totalAvailable = balances
            .Where(b => b.Karat == karat && b.Purity == purity)
            .Sum(b => b.TotalWeight);

        if (weight > totalAvailable)
            throw new InvalidOperationException(
                $"الذهب الكسر في الخزنة غير كافٍ لعيار {karat}. " +
                $"المطلوب: {weight:N3} غرام، المتوفر: {Math.Max(totalAvailable, 0):N3} غرام.");
    }

    /// <summary>
    /// Draws the requested weight from unconverted purchase items of any supplier. Items of the
    /// requested karat are used first, then items from the oldest invoices. Weights are compared as
    /// 24K equivalents, so items of another karat can cover the request.
    /// </summary>
    private async Task ConsumeUnregisteredAssetGoldAsync(int karat, decimal purity, decimal weight, CancellationToken ct)
    {
        var availableItems = await _unitOfWork.Repository<PurchaseInvoice>().Query()
            .Include(x => x.Items)
            .Where(x => x.SupplierId != Guid.Empty && x.Items.Any(i => !i.IsConverted))
            .ToListAsync(ct);

        var purchaseItems = availableItems
            .SelectMany(inv => inv.Items
                .Where(i => !i.IsConverted && i.RemainingWeight > 0)
                .Select(i => new { Invoice = inv, Item = i }))
            .OrderBy(x => x.Item.Karat == karat ? 0 : 1)
            .ThenBy(x => x.Invoice.InvoiceDate)
            .ToList();

        decimal resolvedPurity = ZalvoFen.Domain.Common.GoldHelper.ResolvePurity(karat, purity);
        decimal weight24k = ZalvoFen.Domain.Common.GoldHelper.To24kEquivalent(weight, resolvedPurity);

        decimal totalAvailable24k = purchaseItems.Sum(x => ZalvoFen.Domain.Common.GoldHelper.To24kEquivalent(x.Item.RemainingWeight, ZalvoFen.Domain.Common.GoldHelper.ResolvePurity(x.Item.Karat, x.Item.Purity)));
        // The whole requirement is checked before anything is consumed, so a shortfall throws
        // without partly draining items.
        if (totalAvailable24k < weight24k)
        {
            // Converts the available 24K total back to the requested purity for the message. For
            // example, 8.75 at purity 875 gives 10 g.
            decimal totalAvailable = resolvedPurity > 0 ? totalAvailable24k * 1000m / resolvedPurity : 0m;
            throw new InvalidOperationException(
                $"لا يوجد ذهب أصول غير مسجل بباركود يكفي لهذه العملية. " +
                $"المطلوب: {weight:N3} غرام عيار {karat}، المتوفر: {totalAvailable:N3} غرام.");
        }

        decimal remaining24k = weight24k;
        foreach (var entry in purchaseItems)
        {
            if (remaining24k <= 0) break;
            var item = entry.Item;
            var inv = entry.Invoice;

            decimal itemPurity = ZalvoFen.Domain.Common.GoldHelper.ResolvePurity(item.Karat, item.Purity);
            // Items whose purity resolves to zero or below are skipped.
            if (itemPurity <= 0) continue;
            decimal weightTo24k = ZalvoFen.Domain.Common.GoldHelper.To24kEquivalent(item.RemainingWeight, itemPurity);
            // Takes the whole item if its 24K equivalent fits. Otherwise it takes remaining24k ×
            // 1000 / purity, rounded to 3 decimals and capped at RemainingWeight. For example, 5
            // at purity 875 gives 5.714285…, which becomes 5.714.
            decimal consumeWeight = weightTo24k <= remaining24k ? item.RemainingWeight :
                Math.Min(item.RemainingWeight, decimal.Round((remaining24k * 1000m) / itemPurity, 3, MidpointRounding.AwayFromZero));
            if (consumeWeight <= 0) continue;

            item.ConsumeWeight(consumeWeight);
            // Subtracts the 24K equivalent of what was actually taken. Any rounding remainder is
            // covered by the next item.
            remaining24k -= ZalvoFen.Domain.Common.GoldHelper.To24kEquivalent(consumeWeight, itemPurity);
            // The owning invoice is marked as updated so the consumed item weight is saved with
            // it.
            _unitOfWork.Repository<PurchaseInvoice>().Update(inv);
        }
    }

    // ---- ConvertSupplierCurrencyCommand ----

    public async Task<bool> Handle(ConvertSupplierCurrencyCommand request, CancellationToken ct)
    {
        // Posts a USD-to-IQD conversion on the supplier's account through the engine. No invoice
        // paid amounts change.
        _auth.RequireRole(UserRole.Admin);
        await Common.DailyClosureGuard.EnsureTodayOpenAsync(_unitOfWork, ct);

        // Unlike payments, a zero amount or rate is rejected here.
        if (request.UsdAmount <= 0 || request.ExchangeRate <= 0)
            throw new InvalidOperationException("يجب أن تكون قيمة التحويل وسعر الصرف أكبر من صفر.");

        await _unitOfWork.BeginNonInventoryTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            // Step 1: Load supplier
            var supplier = await _unitOfWork.Repository<Supplier>().GetByIdAsync(request.SupplierId)!;

            // Step 2: Journal via Engine
            await _accountingEngine.RecordSupplierCurrencyConversionAsync(
                supplier, request.UsdAmount, request.ExchangeRate, request.Notes, ct);

            // Step 3: Persist
            await _unitOfWork.SaveChangesAsync(ct);
            await _unitOfWork.CommitTransactionAsync(ct);
            return true;
        }
        catch
        {
            await _unitOfWork.RollbackTransactionAsync(ct);
            throw;
        }
    }

    // ---- WaiveSupplierAmountCommand ----

    public async Task<bool> Handle(WaiveSupplierAmountCommand request, CancellationToken ct)
    {
        // Waivers are journaled only, and invoice paid amounts are left as they are.
        _auth.RequireRole(UserRole.Admin);
        await Common.DailyClosureGuard.EnsureTodayOpenAsync(_unitOfWork, ct);

        // Each amount may be zero, so a waiver with every amount at zero passes this check.
        if (request.AmountIQD < 0 || request.AmountUSD < 0 || request.AmountGold < 0)
            throw new InvalidOperationException("لا يمكن إعفاء قيم سالبة.");

        await _unitOfWork.BeginNonInventoryTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            // Step 1: Load supplier
            var supplier = await _unitOfWork.Repository<Supplier>().GetByIdAsync(request.SupplierId)!;

            // Step 2: Journal via Engine
            await _accountingEngine.RecordSupplierWaiveAmountAsync(
                supplier, request.AmountIQD, request.AmountUSD, request.AmountGold,
                request.Karat, request.Purity, request.Notes, ct);

            // Step 3: Persist
            await _unitOfWork.SaveChangesAsync(ct);
            await _unitOfWork.CommitTransactionAsync(ct);
            return true;
        }
        catch
        {
            await _unitOfWork.RollbackTransactionAsync(ct);
            throw;
        }
    }

    // ---- SettleSupplierToGoldCommand ----

    public async Task<(decimal weight, decimal iqd)> Handle(SettleSupplierToGoldCommand request, CancellationToken ct)
    {
        // Converts an amount owed into gold weight at the given price per gram.
        _auth.RequireRole(UserRole.Admin);
        await Common.DailyClosureGuard.EnsureTodayOpenAsync(_unitOfWork, ct);

        if (request.Amount <= 0 || request.GoldPricePerGram <= 0)
            throw new InvalidOperationException("يجب أن تكون قيمة المبلغ وسعر الذهب أكبر من صفر.");

        await _unitOfWork.BeginNonInventoryTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            // Step 1: Load supplier
            var supplier = await _unitOfWork.Repository<Supplier>().GetByIdAsync(request.SupplierId)!;

            // Weight in gram = amount / goldPricePerGram
            decimal weight = request.GoldPricePerGram > 0
                ? request.Amount / request.GoldPricePerGram
                : 0;
            // A positive Purity from the request wins. Otherwise the purity is looked up from the
            // karat.
            decimal actualPurity = request.Purity > 0 ? request.Purity : ZalvoFen.Domain.Common.GoldHelper.GetPurity(request.Karat);

            // Step 2: Journal via Engine
            await _accountingEngine.RecordSettleToGoldAsync(
                "Supplier", supplier.Id, supplier.Name,
                request.Currency, request.Amount, request.GoldPricePerGram,
                request.Karat, actualPurity, ct);

            // Step 3: Persist
            await _unitOfWork.SaveChangesAsync(ct);
            await _unitOfWork.CommitTransactionAsync(ct);
            // Returns the weight computed here, unrounded, together with the requested amount. For
            // example, 1,000,000 at 100,000 per gram gives 10 g.
            return (weight, request.Amount);
        }
        catch
        {
            await _unitOfWork.RollbackTransactionAsync(ct);
            throw;
        }
    }


    // ---- GetAllSuppliersQuery ----

    public async Task<List<SupplierDto>> Handle(GetAllSuppliersQuery request, CancellationToken ct)
    {
        // A search text is trimmed and matched as a prefix of either the name or the phone. Empty
        // or whitespace-only text applies no filter.
        var supplierQuery = _unitOfWork.Repository<Supplier>().Query().AsNoTracking();
        if (!string.IsNullOrWhiteSpace(request.SearchText))
        {
            var term = request.SearchText.Trim();
            supplierQuery = supplierQuery.Where(x => x.Name.StartsWith(term) || x.Phone.StartsWith(term));
        }

        var supplierAccount = await _unitOfWork.Repository<ChartOfAccount>().Query()
            .FirstOrDefaultAsync(a => a.AccountCode == AccountCodes.AccountsPayable);

        var balances = new Dictionary<Guid, (decimal IQD, decimal USD, decimal Gold24K, decimal TotalCreditIQD)>();
        if (supplierAccount != null)
        {
            // One grouped query computes balances for every entity on the payable account. Credit
            // minus debit is positive when the supplier is owed. Gold is reduced to 24K by weight
            // × purity / 1000; for example, a credit of 10 g at purity 875 gives 8.75.
            balances = await _unitOfWork.Repository<JournalEntryLine>()
                .Query()
                .Where(x => x.AccountId == supplierAccount.Id && x.EntityId != null)
                .GroupBy(x => x.EntityId)
                .Select(g => new {
                    Id = g.Key.Value,
                    IQD = g.Sum(x => x.CreditIQD - x.DebitIQD),
                    USD = g.Sum(x => x.CreditUSD - x.DebitUSD),
                    Gold24K = g.Sum(x => (x.CreditGold * x.Purity) / 1000m - (x.DebitGold * x.Purity) / 1000m),
                    TotalCreditIQD = g.Sum(x => x.CreditIQD)
                })
                .ToDictionaryAsync(x => x.Id, x =>
                    (x.IQD, x.USD, x.Gold24K, x.TotalCreditIQD), ct);
        }

        // The DTOs are built with zero balances in SQL, then filled in memory from the balance map
        // once the list has loaded.
        return await supplierQuery
            .OrderBy(x => x.Name)
            .Select(x => new SupplierDto(
                x.Id,
                x.Name,
                x.Phone,
                x.Address,
                0,
                0,
                0,
                0
            ))
            .ToListAsync(ct)
            .ContinueWith(t => t.Result.Select(s =>
            {
                // Suppliers with no payable lines get zero in every balance.
                var bal = balances.ContainsKey(s.Id) ? balances[s.Id] : (IQD: 0m, USD: 0m, Gold24K: 0m, TotalCreditIQD: 0m);
                // For example, a 24K balance of 8.75 divided by 0.875 gives 10.
                decimal goldBalance = bal.Gold24K / 0.875m;
                return s with
                {
                    BalanceIQD = bal.IQD,
                    BalanceUSD = bal.USD,
                    BalanceGold = goldBalance,
                    BalanceGold24K = bal.Gold24K
                };
            }).ToList());
    }

    /// <summary>
    /// The balance query runs even when the supplier is missing, but the result is then null.
    /// </summary>
    public async Task<SupplierDto?> Handle(GetSupplierByIdQuery request, CancellationToken ct)
    {
        var supplier = await _unitOfWork.Repository<Supplier>().Query().AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == request.Id, ct);

        var account = await _unitOfWork.Repository<ChartOfAccount>().Query()
            .FirstOrDefaultAsync(a => a.AccountCode == AccountCodes.AccountsPayable);

        decimal iqd = 0, usd = 0, gold = 0, gold24k = 0;
        if (account != null)
        {
            // Grouping on a single EntityId yields at most one row. With no matching lines, agg is
            // null and all balances stay zero.
            var agg = await _unitOfWork.Repository<JournalEntryLine>()
                .Query()
                .Where(x => x.AccountId == account.Id && x.EntityId == request.Id)
                .GroupBy(x => x.EntityId)
                .Select(g => new {
                    IQD = g.Sum(x => x.CreditIQD - x.DebitIQD),
                    USD = g.Sum(x => x.CreditUSD - x.DebitUSD),
                    Gold24K = g.Sum(x => (x.CreditGold * x.Purity) / 1000m - (x.DebitGold * x.Purity) / 1000m),
                    TotalCreditIQD = g.Sum(x => x.CreditIQD)
                })
                .FirstOrDefaultAsync(ct);

            if (agg != null) {
                iqd = agg.IQD; usd = agg.USD;
                // Uses the same 0.875 division as the list query, so both views report the same
                // BalanceGold.
                gold = agg.Gold24K / 0.875m;
                gold24k = agg.Gold24K;
            }
        }

        return supplier == null ? null : new SupplierDto(
            supplier.Id,
            supplier.Name,
            supplier.Phone,
            supplier.Address,
            iqd,
            usd,
            gold,
            gold24k
        );
    }

    /// <summary>
    /// Hands a barcoded stock item back to a supplier. The item row is deleted, the return is
    /// journaled through the engine, and an audit entry is written, all in one serializable
    /// transaction.
    /// </summary>
    public async Task<bool> Handle(DeliverItemToSupplierCommand request, CancellationToken ct)
    {
        _auth.RequireRole(UserRole.Admin);

        // Guard: can't post adjustments on a closed day
        await Common.DailyClosureGuard.EnsureTodayOpenAsync(_unitOfWork, ct);

        await _unitOfWork.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            var supplier = await _unitOfWork.Repository<Supplier>().GetByIdAsync(request.SupplierId);
            if (supplier == null) throw new Exception("المورد/الشريك غير موجود.");

            // The item is looked up by barcode alone, so it can be in any location except Sold.
            var item = await _unitOfWork.Repository<GoldItem>().Query().FirstOrDefaultAsync(x => x.Barcode == request.Barcode, ct);
            if (item == null) throw new Exception("القطعة غير موجودة في المخزن.");
            // Sold items cannot be handed back.
            if (item.LocationStatus == LocationStatus.Sold) throw new Exception("القطعة مباعة مسبقاً.");

            // The delete is only staged at this point. The engine still gets the in-memory item,
            // and nothing reaches the database until the save below.
            _unitOfWork.Repository<GoldItem>().Delete(item);
            await _accountingEngine.RecordDeliverItemToSupplierAsync(item, supplier, ct);

            // The audit row keeps the barcode and product name, because the item itself is
            // deleted.
            var log = new AuditLog
            {
                UserId = "System", TableName = "GoldItem", ActionType = "DeliverToSupplier",
                OldValues = $"Barcode: {item.Barcode}, ProductName: {item.ProductName}",
                NewValues = $"Delivered to Supplier: {supplier.Name}"
            };
            await _unitOfWork.Repository<AuditLog>().AddAsync(log);

            await _unitOfWork.SaveChangesAsync(ct);
            await _unitOfWork.CommitTransactionAsync(ct);
            return true;
        }
        catch
        {
            await _unitOfWork.RollbackTransactionAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Builds the reference text that purchase reversal entries carry. For example, a 40-character
    /// invoice number gives 52 characters after the 12-character prefix, and the last two are
    /// dropped.
    /// </summary>
    internal static string ReversalReference (string invoiceNumber) {
        var desc = $"Reversal of {invoiceNumber}";
        return desc.Length <= 50 ? desc : desc.Substring(0, 50);
    }
}
