/*
 * Posts double-entry journal entries for gold settlements of cash debts, workshop payments,
 * stock-count variances, daily cash-count differences and partner capital, withdrawals, deposits
 * and profit shares, plus a helper that adds sold-gold lines to an entry built elsewhere. Each
 * public method posts inside ExecuteInTransactionAsync: it resolves account ids by chart code
 * through GetAccountIdAsync, builds one JournalEntry and adds it through the unit-of-work
 * repository. In every AddLine call the arguments run: account, IQD debit, IQD credit, USD debit,
 * USD credit, two columns left at zero here, gold-weight debit, gold-weight credit, karat, purity,
 * memo and an optional entity id. All but the daily closure offer account 5900 to
 * AutoBalanceWithRoundingAccount before ValidateBalance runs.
 */
using ZalvoFen.Application.Common;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Accounting;
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Accounting;

public partial class AccountingEngine : IAccountingEngine
{
    // ==================== SETTLE_TO_GOLD - تسكير بالذهب ====================
    // When a supplier/customer settles a cash debt with gold: the system
    // converts the cash amount to a gold weight (at the given gold price)
    // and moves that gold between the gold inventory and the gold clearing
    // position, while the cash debt is closed against the same clearing
    // position in its own currency.
    public async Task RecordSettleToGoldAsync(string entityType, Guid entityId, string entityName,
        string currency, decimal amount, decimal goldPricePerGram, int karat, decimal purity,
        CancellationToken ct = default)
    {
        await ExecuteInTransactionAsync(async token =>
        {
            // Returns before any line exists when amount or price is zero or negative, so no entry
            // is added; it also keeps the next line from dividing by zero.
            if (amount <= 0 || goldPricePerGram <= 0) return;
            // Grams equal the cash amount over the per-gram price, so both must be in the same
            // currency: 1,500,000 IQD at 100,000 per gram gives 15 g.
            var weight = amount / goldPricePerGram;
            // The reference is the UTC date plus the first four hex characters of a new Guid,
            // upper-cased.
            var refNo = $"STG-{DateTime.UtcNow:yyyyMMdd}-{Guid.NewGuid().ToString("N")[..4].ToUpper()}";
            var desc = $"تسكير {entityName} إلى ذهب ({amount:N0} {currency} ← {weight:N2}g عيار {karat})";

            var inventoryId = await GetAccountIdAsync("1300", ct);  // مخزون الذهب
            var clearingId = await GetAccountIdAsync("1402", ct);    // موضع الذهب

            var je = new JournalEntry(refNo, desc, "SettleToGold");

            // Any entityType other than "Supplier" takes the else path, where the gold moves the
            // opposite way.
            if (entityType == "Supplier")
            {
                // Gold leaves inventory as a weight credit and the clearing position takes the
                // matching weight debit at the same karat and purity, so the gold columns balance.
                je.AddLine(inventoryId, 0, 0, 0, 0, 0, 0, 0, weight, karat, purity, $"تسليم ذهب تسكير إلى {entityName}");
                je.AddLine(clearingId, 0, 0, 0, 0, 0, 0, weight, 0, karat, purity, $"وسيط تسكير ذهب - {entityName}");

                // الدين النقدي (2100) يُغلق في عملته الأصلية فقط — الثانية صفر.
                var payableId = await GetAccountIdAsync("2100", ct);
                // Only the column named by currency gets the amount; any other currency string
                // leaves both at zero, so the cash lines carry nothing.
                var amtIqd = currency == "IQD" ? amount : 0;
                var amtUsd = currency == "USD" ? amount : 0;
                // Debiting the payable closes the supplier's cash debt and tags the line with
                // entityId; the next line credits clearing by the same figure. The 21 and 875 fill
                // the karat and purity slots of a line with no gold.
                je.AddLine(payableId, amtIqd, 0, amtUsd, 0, 0, 0, 0, 0, 21, 875, $"تسكير ذهب - {entityName}", entityId);
                // the clearing account settles in that same currency only
                je.AddLine(clearingId, 0, amtIqd, 0, amtUsd, 0, 0, 0, 0, 21, 875, $"وسيط تسكير ({currency}) - {entityName}");
            }
            else
            {
                // Received gold is a weight debit on inventory, balanced by a weight credit on the
                // clearing position.
                je.AddLine(inventoryId, 0, 0, 0, 0, 0, 0, weight, 0, karat, purity, $"استلام ذهب تسكير من {entityName}");
                je.AddLine(clearingId, 0, 0, 0, 0, 0, 0, 0, weight, karat, purity, $"وسيط تسكير ذهب - {entityName}");

                // ذمة الطرف (1200) تُغلق في عملتها الأصلية فقط.
                je.AddLine(clearingId, currency == "IQD" ? amount : 0, 0, currency == "USD" ? amount : 0, 0, 0, 0, 0, 0, 21, 875, $"وسيط تسكير ({currency}) - {entityName}");
                // The receivable is credited in the same single currency that the clearing line
                // above debits, so the cash side nets to zero.
                var receivableId = await GetAccountIdAsync("1200", ct);
                var debtIqd = currency == "IQD" ? amount : 0;
                var debtUsd = currency == "USD" ? amount : 0;
                je.AddLine(receivableId, 0, debtIqd, 0, debtUsd, 0, 0, 0, 0, 21, 875, $"تسكير ذهب - {entityName}", entityId);
            }
            // AutoBalanceWithRoundingAccount runs before ValidateBalance, so validation sees the
            // entry after 5900 has been offered as the balancing account.
            je.AutoBalanceWithRoundingAccount(await GetAccountIdAsync("5900", ct));
            je.ValidateBalance();
            await _unitOfWork.Repository<JournalEntry>().AddAsync(je);
        }, ct);
    }

    // ==================== RECORD_WORKSHOP_PAYMENT - تسديد دفعة للورشة ====================
    public async Task RecordWorkshopPaymentAsync(Workshop workshop, decimal amount, string paymentMethod, CancellationToken ct = default)
    {
        await ExecuteInTransactionAsync(async token =>
        {
            // A zero or negative amount posts nothing.
            if (amount <= 0) return;
            // The reference is stamped to the second, so two payments in the same second share it.
            var je = new JournalEntry($"WKPAY-{DateTime.UtcNow:yyyyMMddHHmmss}", $"تسديد دفعة للورشة: {workshop.Name}", "Workshop");

            var workshopAccId = await GetAccountIdAsync("2100", ct); // دائنو الورش
            var cashAccId = await GetAccountIdAsync("1100", ct);     // الصندوق

            // Debits the workshop creditor account 2100, tagged with the workshop id, and credits
            // cash 1100, both in IQD only.
            je.AddLine(workshopAccId, amount, 0, 0, 0, 0, 0, 0, 0, 21, 875, $"تسديد أجور ورشة: {workshop.Name}", workshop.Id);
            je.AddLine(cashAccId, 0, amount, 0, 0, 0, 0, 0, 0, 21, 875, $"دفع نقدي للورشة: {workshop.Name}");

            je.AutoBalanceWithRoundingAccount(await GetAccountIdAsync("5900", ct));
            je.ValidateBalance();
            await _unitOfWork.Repository<JournalEntry>().AddAsync(je);
        }, ct);
    }

    // ==================== INVENTORY_AUDIT - تسوية فروقات الجرد ====================
    public async Task RecordInventoryAuditVarianceAsync(string sessionNumber, decimal missingGoldWeight, decimal extraGoldWeight, int karat, decimal purity, CancellationToken ct = default, decimal missingAmountIQD = 0m, decimal extraAmountIQD = 0m) 
    {
        // sanity: amounts must be non-negative (rounded to 2 decimals).
        missingAmountIQD = Math.Round(Math.Max(0m, missingAmountIQD), 2);
        extraAmountIQD = Math.Round(Math.Max(0m, extraAmountIQD), 2);

        // The clamping runs before the transaction, so both branches see the adjusted values:
        // -12.345 becomes 0, and 12.345 becomes 12.34 under Math.Round's default
        // round-half-to-even.
        await ExecuteInTransactionAsync(async token =>
        {
            // Returns only when both weights are exactly zero; a weight that is not positive adds
            // no lines in the branches below.
            if (missingGoldWeight == 0 && extraGoldWeight == 0) return;
            // The session number doubles as the entry's reference.
            var je = new JournalEntry(sessionNumber, $"تسوية فروقات جرد المخزون (جلسة: {sessionNumber})", "InventoryAudit");

            var goldInventoryId = await GetAccountIdAsync("1300", ct);

            // A shortage debits loss account 5600 and credits inventory, moving both the weight
            // and the IQD value, which may be zero when no amount was passed.
            if (missingGoldWeight > 0) 
            {
                je.AddLine(await GetAccountIdAsync("5600", ct), missingAmountIQD, 0m, 0m, 0m, 0m, 0m, missingGoldWeight, 0m, karat, purity, "نقص جرد (وزن مفقود)");
                je.AddLine(goldInventoryId, 0m, missingAmountIQD, 0m, 0m, 0m, 0m, 0m, missingGoldWeight, karat, purity, "تسوية نقص مخزون الذهب");
            }

            // A surplus debits inventory and credits gain account 4400; with both a shortage and a
            // surplus, one entry carries all four lines.
            if (extraGoldWeight > 0) 
            {
                je.AddLine(goldInventoryId, extraAmountIQD, 0m, 0m, 0m, 0m, 0m, extraGoldWeight, 0m, karat, purity, "تسوية زيادة مخزون الذهب");
                je.AddLine(await GetAccountIdAsync("4400", ct), 0m, extraAmountIQD, 0m, 0m, 0m, 0m, 0m, extraGoldWeight, karat, purity, "زيادة جرد (وزن إضافي غير مسجل)");
            }
            je.AutoBalanceWithRoundingAccount(await GetAccountIdAsync("5900", ct));
            je.ValidateBalance();
            await _unitOfWork.Repository<JournalEntry>().AddAsync(je);
        }, ct);
    }

    // ==================== RECORD_DAILY_CLOSURE - فروقات جرد الصندوق ====================
    /// <summary>
    /// DAILY CLOSURE ACCOUNTING.
    /// The difference between the cash the cashier counted and the expected cash
    /// is recorded on the closure and posted to the ledger:
    ///   Shortage : Dr عجز صندوق (5700 / 1210)  /  Cr الصندوق (1100)
    ///   Surplus  : Dr الصندوق (1100)    /  Cr فائض صندوق (4500)
    /// Each currency's difference is journaled in its own column (IQD / USD).
    /// </summary>
    /// <param name="chargeShortageToCashier">When true, a shortage is charged to the cashier (1210); otherwise it is expensed (5700).</param>
    public async Task RecordDailyClosureAsync(DailyClosure closure, decimal expectedCashIQD, decimal expectedCashUSD, bool chargeShortageToCashier, CancellationToken ct = default)
    {
        // Variance is counted minus expected: 995,000 counted against 1,000,000 expected gives
        // -5,000, a shortage.
        var varianceIQD = closure.ActualCashInRegister - expectedCashIQD;
        var varianceUSD = closure.ActualCashInRegisterUSD - expectedCashUSD;
        // The differences are stored on the closure before the zero check, so a balanced closure
        // still records its zero differences; the third difference is always passed as zero here.
        closure.UpdateDifferences(varianceIQD, varianceUSD, 0m);
        if (varianceIQD == 0 && varianceUSD == 0) return;   // balanced — nothing to post

        await ExecuteInTransactionAsync(async token =>
        {
            // Reference and description use BusinessClock.Today rather than the UTC date used by
            // the other methods.
            var today = BusinessClock.Today;
            var je = new JournalEntry($"Z-{today:yyyyMMdd}-{Guid.NewGuid().ToString("N")[..4]}",
                                      $"تسوية فروقات جرد الصندوق - {today:yyyy-MM-dd} - الكاشير: {closure.ClosedBy}", "Z-Report");
            var cashId = await GetAccountIdAsync("1100", ct);
            var surplusId = await GetAccountIdAsync("4500", ct);
            // The shortage side goes to account 1210 under the cashier when
            // chargeShortageToCashier is true, or else to expense 5700; the memo follows the same
            // choice.
            var shortId = await GetAccountIdAsync(chargeShortageToCashier ? "1210" : "5700", ct);
            var shortMemo = chargeShortageToCashier ? $"عجز صندوق على ذمة الكاشير {closure.ClosedBy}" : "مصروف عجز صندوق";

            // Each sign adds exactly one debit and one matching credit of the same absolute value:
            // the -5,000 example debits the shortage account 5,000 and credits cash 5,000. A zero
            // variance adds nothing.
            if (varianceIQD > 0) je.AddLine(cashId, varianceIQD, 0, 0, 0, 0, 0, 0, 0, 21, 875, "فائض جرد الصندوق (دينار)");
            else if (varianceIQD < 0) je.AddLine(shortId, Math.Abs(varianceIQD), 0, 0, 0, 0, 0, 0, 0, 21, 875, $"{shortMemo} (دينار)");
            if (varianceIQD > 0) je.AddLine(surplusId, 0, varianceIQD, 0, 0, 0, 0, 0, 0, 21, 875, "إيراد فائض صندوق (دينار)");
            else if (varianceIQD < 0) je.AddLine(cashId, 0, Math.Abs(varianceIQD), 0, 0, 0, 0, 0, 0, 21, 875, $"عجز جرد الصندوق (دينار)");

            // The same pairing in the USD columns, so the entry balances without a rounding
            // account and is validated directly.
            if (varianceUSD > 0) je.AddLine(cashId, 0, 0, varianceUSD, 0, 0, 0, 0, 0, 21, 875, "فائض جرد الصندوق (دولار)");
            else if (varianceUSD < 0) je.AddLine(shortId, 0, 0, Math.Abs(varianceUSD), 0, 0, 0, 0, 0, 21, 875, $"{shortMemo} (دولار)");
            if (varianceUSD > 0) je.AddLine(surplusId, 0, 0, 0, varianceUSD, 0, 0, 0, 0, 21, 875, $"إيراد فائض صندوق (دولار)");
            else if (varianceUSD < 0) je.AddLine(cashId, 0, 0, 0, Math.Abs(varianceUSD), 0, 0, 0, 0, 21, 875, $"عجز جرد الصندوق (دولار)");
            je.ValidateBalance();
            await _unitOfWork.Repository<JournalEntry>().AddAsync(je);
        }, ct);
    }

    // ==================== PARTNER_CAPITAL - رأس مال الشريك ====================
    public async Task RecordPartnerCapitalAsync(Partner partner, decimal amount, CancellationToken ct = default)
    {
        await ExecuteInTransactionAsync(async token =>
        {
            // The reference is only the first eight characters of the partner id, so every capital
            // entry for a partner shares it.
            var je = new JournalEntry($"CAP-{partner.Id.ToString()[..8]}", $"تسجيل رأس مال الشريك: {partner.FullName}", "PartnerCapital");

            var cashAccId = await GetAccountIdAsync("1100", ct); // الصندوق

            // Credits capital account 3101, tagged with the partner, and debits cash; amount goes
            // to AddLine as given, with no check in this method.
            je.AddLine(await GetAccountIdAsync("3101", ct), 0, amount, 0, 0, 0, 0, 0, 0, 21, 875, $"رأس مال الشريك {partner.FullName}", partner.Id);
            je.AddLine(cashAccId, amount, 0, 0, 0, 0, 0, 0, 0, 21, 875, $"إيداع رأس مال من الشريك {partner.FullName}");

            je.AutoBalanceWithRoundingAccount(await GetAccountIdAsync("5900", ct));
            je.ValidateBalance();
            await _unitOfWork.Repository<JournalEntry>().AddAsync(je);
        }, ct);
    }

    // ==================== PARTNER_WITHDRAWAL - سحب شخصي للشريك ====================
    public async Task RecordPartnerWithdrawalAsync(Partner partner, decimal amountIQD, string notes, CancellationToken ct = default)
    {
        await ExecuteInTransactionAsync(async token =>
        {
            // The reference adds a month-to-second UTC stamp to the partner prefix.
            var je = new JournalEntry($"WD-{partner.Id.ToString()[..8]}-{DateTime.UtcNow:MMddHHmmss}", $"سحب شخصي للشريك: {partner.FullName} - {notes}", "PartnerWithdrawal");

            var cashAccId = await GetAccountIdAsync("1100", ct); // الصندوق

            // A withdrawal debits the partner current account 3110 and credits cash in IQD.
            je.AddLine(await GetAccountIdAsync("3110", ct), amountIQD, 0, 0, 0, 0, 0, 0, 0, 21, 875, $"سحب شخصي: {partner.FullName}", partner.Id);
            je.AddLine(cashAccId, 0, amountIQD, 0, 0, 0, 0, 0, 0, 21, 875, $"مسحوبات نقدية للشريك {partner.FullName}");

            je.AutoBalanceWithRoundingAccount(await GetAccountIdAsync("5900", ct));
            je.ValidateBalance();
            await _unitOfWork.Repository<JournalEntry>().AddAsync(je);
        }, ct);
    }

    // ==================== PARTNER_DEPOSIT - إيداع للشريك ====================
    public async Task RecordPartnerDepositAsync(Partner partner, decimal amountIQD, string notes, CancellationToken ct = default)
    {
        await ExecuteInTransactionAsync(async token =>
        {
            var je = new JournalEntry($"DEP-{partner.Id.ToString()[..8]}-{DateTime.UtcNow:MMddHHmmss}", $"إيداع للشريك: {partner.FullName} - {notes}", "PartnerDeposit");

            var cashAccId = await GetAccountIdAsync("1100", ct);    // الصندوق
            var partnerAccId = await GetAccountIdAsync("3110", ct); // جاري الشريك

            // The mirror of a withdrawal: cash is debited and the partner current account 3110
            // credited.
            je.AddLine(cashAccId, amountIQD, 0, 0, 0, 0, 0, 0, 0, 21, 875, $"إيداع نقدي من الشريك {partner.FullName}");
            je.AddLine(partnerAccId, 0, amountIQD, 0, 0, 0, 0, 0, 0, 21, 875, $"إيداع للشريك: {partner.FullName}", partner.Id);

            je.AutoBalanceWithRoundingAccount(await GetAccountIdAsync("5900", ct));
            je.ValidateBalance();
            await _unitOfWork.Repository<JournalEntry>().AddAsync(je);
        }, ct);
    }

    // ==================== PROFIT_DISTRIBUTION - توزيع الأرباح ====================
    public async Task RecordProfitDistributionAsync(Partner partner, decimal profitShare, DateTime periodStart, DateTime periodEnd, CancellationToken ct = default)
    {
        await ExecuteInTransactionAsync(async token =>
        {
            // periodStart and periodEnd only appear in the description and memo; they do not
            // change any amount.
            var je = new JournalEntry($"PRF-{partner.Id.ToString()[..8]}-{DateTime.UtcNow:MMddHHmmss}",
                                      $"توزيع أرباح للشريك: {partner.FullName} عن فترة {periodStart:yyyy-MM-dd} إلى {periodEnd:yyyy-MM-dd}", "ProfitDistribution");

            var profitDistAccId = await GetAccountIdAsync("3210", ct);
            var partnerAccId = await GetAccountIdAsync("3110", ct);

            // The share is debited to 3210 and credited to the partner current account 3110, so it
            // raises the partner's balance without moving cash.
            je.AddLine(profitDistAccId, profitShare, 0, 0, 0, 0, 0, 0, 0, 21, 875, $"توزيع أرباح {periodStart:yyyy-MM-dd} - {periodEnd:yyyy-MM-dd}");
            je.AddLine(partnerAccId, 0, profitShare, 0, 0, 0, 0, 0, 0, 21, 875, $"حصة الشريك {partner.FullName} من الأرباح", partner.Id);

            je.AutoBalanceWithRoundingAccount(await GetAccountIdAsync("5900", ct));
            je.ValidateBalance();
            await _unitOfWork.Repository<JournalEntry>().AddAsync(je);
        }, ct);
    }

    // ==================== SOLD GOLD LINES - إخراج الذهب المباع ====================
    private async Task AddSoldGoldLinesAsync(JournalEntry je, IEnumerable<(decimal Weight, int Karat, decimal Purity)> soldItems, string suffix, CancellationToken ct)
    {
        // Adds lines to the caller's entry only; it neither balances, validates nor saves, so the
        // caller must do that afterwards.
        var inventoryId = await GetAccountIdAsync("1300", ct); // مخزون الذهب
        var positionId = await GetAccountIdAsync("1402", ct);  // موضع الذهب
        var cogsId = await GetAccountIdAsync("5100", ct);      // كلفة المبيعات

        // Items with zero or negative weight are dropped, and the list is built once because it is
        // read both by the loop and by the sum.
        var items = soldItems.Where(x => x.Weight > 0).ToList();
        foreach (var item in items)
        {
            // One pair per item: the gold position takes a weight debit and inventory a weight
            // credit at that item's karat and purity.
            je.AddLine(positionId, 0, 0, 0, 0, 0, 0, item.Weight, 0, item.Karat, item.Purity, $"وزن الذهب المباع (عيار {item.Karat}){suffix}");
            je.AddLine(inventoryId, 0, 0, 0, 0, 0, 0, 0, item.Weight, item.Karat, item.Purity, $"مخزون الذهب (عيار {item.Karat}){suffix}");
        }

        // Weights are converted to a 24k equivalent before summing, using 875 as the purity
        // whenever an item's purity is zero or negative.
        var soldPure24k = items.Sum(x => GoldHelper.To24kEquivalent(x.Weight, x.Purity > 0 ? x.Purity : 875m));
        // The labor cost for that 24k weight is looked up against the inventory account and
        // returned in IQD and USD.
        var (laborIqd, laborUsd) = await GetAverageInventoryLaborCostAsync(inventoryId, soldPure24k, ct);
        // Cost-of-sales 5100 is debited and inventory credited only when a labor cost is positive,
        // carrying the suffix into both memos.
        if (laborIqd > 0 || laborUsd > 0)
        {
            je.AddLine(cogsId, laborIqd, 0, laborUsd, 0, 0, 0, 0, 0, 21, 875, $"كلفة أجور الذهب المباع (متوسط مرجح){suffix}");
            je.AddLine(inventoryId, 0, laborIqd, 0, laborUsd, 0, 0, 0, 0, 21, 875, $"إخراج كلفة أجور الذهب المباع{suffix}");
        }
    }
}
