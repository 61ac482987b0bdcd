/*
 * Builds balanced journal entries for stock movements and supplier dealings. These cover
 * scrap-to-stock conversion and dismantling, weight cuts and additions, shrinkage, manufacturing
 * waste, vault transfers, vouchers, liquidity moves, and supplier deliveries, payments, currency
 * conversions and waivers. Each posting method runs its work inside ExecuteInTransactionAsync and
 * resolves account ids by code through GetAccountIdAsync. It then adds lines whose debits are
 * matched by equal credits, calls ValidateBalance and queues the entry on the unit of work's
 * JournalEntry repository. Several methods call AutoBalanceWithRoundingAccount with account 5900
 * before validating. Scrap-vault postings resolve account 1310 through
 * GetOrCreateScrapGoldAccountIdAsync, which creates and saves that account on first use.
 */
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Accounting;

public partial class AccountingEngine : IAccountingEngine
{
    /// <summary>
    /// Thin alias: forwards every argument unchanged, with laborCostIQD arriving as laborCost, so
    /// both entry points post the identical CNV entry.
    /// </summary>
    public Task RecordScrapToFinishedTransferAsync(string barcode, decimal weight, int karat, decimal purity, decimal laborCostIQD = 0, CancellationToken ct = default)
    {
        return RecordScrapToInventoryConversionAsync(barcode, weight, karat, purity, laborCostIQD, ct);
    }

    public async Task RecordScrapToInventoryConversionAsync(string barcode, decimal weight, int karat, decimal purity, decimal laborCost, CancellationToken ct)
    {
        await ExecuteInTransactionAsync(async (cancellationToken) =>
        {
            // The reference is CNV- plus the barcode, so repeating a conversion for the same
            // barcode reuses the same reference text.
            var journalEntry = new JournalEntry($"CNV-{barcode}", "تحويل ذهب كسر إلى مشغولات", "InventoryConversion");
            
            // الوزن المنقول من رصيد مخزون الكسر إلى المخزون
            if (weight > decimal.Zero)
            {
                // AddLine's amount slots come in debit/credit pairs: the first pair is IQD, the
                // second USD and the fourth gold weight. The currency branches of
                // RecordInternalTransferAsync show this layout. Here 1300 is debited and 1310
                // credited by the same weight at the item's karat and purity.
                journalEntry.AddLine(await GetAccountIdAsync("1300", ct), 0, 0, 0, 0, 0, 0, weight, 0, karat, purity, $"وارد مشغولات من خزنة الكسر ({karat}K) - {barcode}");
                // The scrap account is looked up, and created if missing, only when weight is
                // positive. A labor-only conversion never touches 1310.
                journalEntry.AddLine(await GetOrCreateScrapGoldAccountIdAsync(ct), 0, 0, 0, 0, 0, 0, 0, weight, karat, purity, $"صرف كسر للتحويل إلى مشغولات ({karat}K) - {barcode}");
            }

            // رسملة أجور الصياغة للقطعة
            if (laborCost > decimal.Zero)
            {
                // Labor is capitalised into 1300 in the IQD debit slot and taken from 1100 in the
                // IQD credit slot. The karat and purity are fixed at 21/875 because these lines
                // carry money, not weight.
                journalEntry.AddLine(await GetAccountIdAsync("1300", ct), laborCost, 0, 0, 0, 0, 0, 0, 0, 21, 875, $"رسملة أجور صياغة لقطعة محولة - {barcode}");
                journalEntry.AddLine(await GetAccountIdAsync("1100", ct), 0, laborCost, 0, 0, 0, 0, 0, 0, 21, 875, $"أجور صياغة مدفوعة نقداً للقطعة - {barcode}");
            }

            // If both weight and laborCost are zero or negative, no lines exist and nothing is
            // validated or queued; the call completes silently.
            if (journalEntry.Lines.Any())
            {
                journalEntry.ValidateBalance();
                await _unitOfWork.Repository<JournalEntry>().AddAsync(journalEntry);
            }
        }, ct);
    }

    public async Task RecordInventoryToScrapConversionAsync(string barcode, decimal weight, int karat, decimal purity, decimal lostLaborCost, decimal lostStoneCost, CancellationToken ct)
    {
        await ExecuteInTransactionAsync(async (cancellationToken) =>
        {
            // Labor and stone losses are merged into one IQD amount. For example, 10000 labor plus
            // 5000 stone posts a single 15000 debit to 5600 and a 15000 credit to 1300.
            decimal totalLoss = lostLaborCost + lostStoneCost;
            // An entry is built only when at least one part is positive; a negative weight or
            // negative total loss is skipped part by part.
            if (totalLoss > decimal.Zero || weight > decimal.Zero)
            {
                var journalEntry = new JournalEntry($"DSMTL-{barcode}", $"تفكيك مشغولات إلى كسر - {barcode}", "Dismantling");

                // إضافة وزن الذهب المسترد إلى خزنة الكسر
                if (weight > decimal.Zero)
                {
                    // The recovered weight is debited to the scrap vault and credited out of 1300
                    // at the item's karat and purity, mirroring the CNV entry in the opposite
                    // direction.
                    journalEntry.AddLine(await GetOrCreateScrapGoldAccountIdAsync(ct), 0, 0, 0, 0, 0, 0, weight, 0, karat, purity, $"وارد كسر من تفكيك ({karat}K) - {barcode}");
                    journalEntry.AddLine(await GetAccountIdAsync("1300", ct), 0, 0, 0, 0, 0, 0, 0, weight, karat, purity, $"إخراج قطعة مفككة من المخزون ({karat}K) - {barcode}");
                }

                // خسارة تفكيك الأجور والأحجار
                if (totalLoss > decimal.Zero)
                {
                    // 5600 absorbs the loss while 1300's money value is credited by the same
                    // total, so each part of the entry balances on its own.
                    journalEntry.AddLine(await GetAccountIdAsync("5600", ct), totalLoss, 0, 0, 0, 0, 0, 0, 0, 21, 875, $"خسائر تفكيك (أجور وأحجار) للقطعة - {barcode}");
                    journalEntry.AddLine(await GetAccountIdAsync("1300", ct), 0, totalLoss, 0, 0, 0, 0, 0, 0, 21, 875, $"تخفيض قيمة المخزون (أجور وأحجار) بسبب التفكيك - {barcode}");
                }

                journalEntry.ValidateBalance();
                await _unitOfWork.Repository<JournalEntry>().AddAsync(journalEntry);
            }
        }, ct);
    }

    /// <summary>
    /// Posts only two cases: a cut (negative delta) moves weight from 1300 to the scrap vault, and
    /// an addition (positive delta) moves it from the scrap vault to 1300. An addition is posted
    /// only when counterpartIsScrapVault is true; otherwise the call returns without posting.
    /// </summary>
    public async Task RecordInventoryWeightAdjustmentAsync(GoldItem item, decimal weightDelta, int karat, decimal purity, bool counterpartIsScrapVault, string? reason, CancellationToken ct = default)
    {
        // A zero delta returns before any transaction is opened.
        if (weightDelta == decimal.Zero)
            return;

        // The direction is taken from the sign of the delta; the magnitude is posted. A delta of
        // -0.5 gives isCut true and a weight of 0.5 debited to the scrap vault and credited to
        // 1300.
        var isCut = weightDelta < decimal.Zero;
        if (!isCut && !counterpartIsScrapVault)
            return;

        await ExecuteInTransactionAsync(async _ =>
        {
            var weight = Math.Abs(weightDelta);
            var inventoryId = await GetAccountIdAsync("1300", ct);
            // Both account ids are resolved before the entry exists. If the scrap account has to
            // be created here, its save does not include this entry.
            var scrapId = await GetOrCreateScrapGoldAccountIdAsync(ct);
            var reasonSuffix = string.IsNullOrWhiteSpace(reason) ? string.Empty : $" | {reason}";
            // The reference combines the first 16 hex characters of the item id, a UTC timestamp
            // to the millisecond and C or A. Cuts and additions on the same item at the same
            // instant therefore still differ.
            var journalEntry = new JournalEntry(
                $"ADJ-{item.Id.ToString("N")[..16]}-{DateTime.UtcNow:yyyyMMddHHmmssfff}-{(isCut ? "C" : "A")}",
                (isCut ? "قص وزن قطعة وتحويله لخزنة الكسر - " : "إضافة وزن لقطعة من خزنة الكسر - ") + item.Barcode + reasonSuffix,
                "InventoryAdjustment");

            // Only the account order differs between branches; weight, karat and purity are the
            // same on both lines, so the gold pair always balances.
            if (isCut)
            {
                journalEntry.AddLine(scrapId, 0, 0, 0, 0, 0, 0, weight, 0, karat, purity, $"ذهب مقصوص وارد لخزنة الكسر ({karat}K) - {item.Barcode}");
                journalEntry.AddLine(inventoryId, 0, 0, 0, 0, 0, 0, 0, weight, karat, purity, $"تخفيض المخزون بتكلفة الوزن المقصوص - {item.Barcode}");
            }
            else
            {
                journalEntry.AddLine(inventoryId, 0, 0, 0, 0, 0, 0, weight, 0, karat, purity, $"زيادة وزن القطعة من الكسر - {item.Barcode}");
                journalEntry.AddLine(scrapId, 0, 0, 0, 0, 0, 0, 0, weight, karat, purity, $"صرف كسر لزيادة وزن قطعة ({karat}K) - {item.Barcode}");
            }

            journalEntry.ValidateBalance();
            await _unitOfWork.Repository<JournalEntry>().AddAsync(journalEntry);
        }, ct);
    }

    /// <summary>
    /// مخزون ذهب الكسر (خزنة الكسر) — حساب أصول مستقل عن 1300.
    /// يُنشأ عند أول استخدام إذا لم يكن موجوداً.
    /// </summary>
    private async ValueTask<Guid> GetOrCreateScrapGoldAccountIdAsync(CancellationToken ct)
    {
        // Codes are matched by exact string equality on AccountCode.
        const string code = "1310";
        // The existence check runs untracked, so it reads what is stored rather than entities
        // added but not yet saved.
        var exists = await _unitOfWork.Repository<ChartOfAccount>().Query()
            .AsNoTracking()
            .AnyAsync(a => a.AccountCode == code, ct);

        if (!exists)
        {
            var scrapVaultAccount = new ChartOfAccount(code, "مخزون ذهب الكسر (خزنة الكسر)", AccountType.Asset);
            await _unitOfWork.Repository<ChartOfAccount>().AddAsync(scrapVaultAccount);
            // The new account is saved at once, so the GetAccountIdAsync lookup that follows can
            // find it. Later calls skip creation because the existence check then succeeds.
            await _unitOfWork.SaveChangesAsync(ct);
        }

        return await GetAccountIdAsync(code, ct);
    }

    /// <summary>
    /// Writes nothing when shrinkageWeight is zero or negative. Otherwise it moves that weight from
    /// 1300 to 5600 using the item's own karat and purity.
    /// </summary>
    public async Task RecordInventoryShrinkageAsync(GoldItem item, decimal shrinkageWeight, CancellationToken ct = default, string? sourceDocument = null)
    {
        await ExecuteInTransactionAsync(async (cancellationToken) =>
        {
            if (shrinkageWeight > decimal.Zero)
            {
                // The reference uses a month-to-second UTC stamp without the year. The source
                // document tag from ShrinkageSourceTag is appended only when sourceDocument is not
                // blank.
                var journalEntry = new JournalEntry($"SHR-{DateTime.UtcNow:MMddHHmmss}", $"عجز مخزون (Shrinkage) للصنف - {item.Barcode}{(string.IsNullOrWhiteSpace(sourceDocument) ? string.Empty : ShrinkageSourceTag(sourceDocument))}", "InventoryAdjustment");
                
                // Expense 5600 takes the gold debit and 1300 the matching gold credit.
                journalEntry.AddLine(await GetAccountIdAsync("5600", ct), 0, 0, 0, 0, 0, 0, shrinkageWeight, 0, item.Karat, item.Purity, $"إثبات عجز (فقدان) ذهب أثناء بيع الصنف - {item.Barcode}");
                journalEntry.AddLine(await GetAccountIdAsync("1300", ct), 0, 0, 0, 0, 0, 0, 0, shrinkageWeight, item.Karat, item.Purity, $"تخفيض المخزون بقيمة العجز - {item.Barcode}");

                journalEntry.ValidateBalance();
                await _unitOfWork.Repository<JournalEntry>().AddAsync(journalEntry);
            }
        }, ct);
    }

    /// <summary>
    /// تعديل الوزن في مخزون ذهب المصنع أو تعديل الوزن في الخامات المصنوعة غير المكتملة
    /// </summary>
    public async Task RecordManufacturingWasteAsync(string bulkItemBarcode, decimal originalWeight, decimal newWeight, decimal wasteWeight, int karat, decimal purity, string notes, CancellationToken ct = default)
    {
        await ExecuteInTransactionAsync(async cancellationToken =>
        {
            // The zero check sits inside the transaction delegate, so a zero waste still opens the
            // transaction but posts nothing.
            if (wasteWeight == decimal.Zero) return;
            
            var expenseAccId = await GetAccountIdAsync("5300", ct); // حساب مصروف هدر التلف والتصنيع
            var wipId = await GetAccountIdAsync("1320", ct); // حساب بضاعة قيد التشغيل (WIP)
            // The 24K-equivalent weight, rounded to 3 decimals, only feeds the description text;
            // the lines post the raw wasteWeight at the given karat.
            var pureWeight = GoldHelper.RoundGoldValue(GoldHelper.To24kEquivalent(Math.Abs(wasteWeight), purity), 3);

            // The barcode itself is the reference, with no prefix.
            var je = new JournalEntry(bulkItemBarcode, $"تسجيل هدر تصنيع لصنف {bulkItemBarcode}. الوزن المفقود: {wasteWeight}g عيار {karat} ({pureWeight}g ذهب خالص). ملاحظات: {notes}", "Manufacturing");
            
            // A positive waste is a loss: 5300 is debited and 1320 credited.
            if (wasteWeight > decimal.Zero)
            {
                je.AddLine(expenseAccId, 0, 0, 0, 0, 0, 0, wasteWeight, 0, karat, purity, "خسارة هدر تصنيع (نقص وزن)");
                je.AddLine(wipId, 0, 0, 0, 0, 0, 0, 0, wasteWeight, karat, purity, "تخفيض بضاعة قيد التشغيل لدى الورشة بسبب الهدر");
            }
            else // زيادة وزن
            {
                // A negative waste means weight came back heavier. Its negation is posted so that
                // the amounts stay positive: a waste of -0.2 debits 1320 by 0.2 and credits 5300
                // by 0.2.
                je.AddLine(wipId, 0, 0, 0, 0, 0, 0, -wasteWeight, 0, karat, purity, "تسوية زيادة وزن مستلم من الورشة");
                je.AddLine(expenseAccId, 0, 0, 0, 0, 0, 0, 0, -wasteWeight, karat, purity, "تخفيض هدر التصنيع (زيادة وزن)");
            }

            // Any residue left on the entry is pushed to 5900 before ValidateBalance checks it.
            je.AutoBalanceWithRoundingAccount(await GetAccountIdAsync("5900", ct));
            je.ValidateBalance();
            await _unitOfWork.Repository<JournalEntry>().AddAsync(je);

        }, ct);
    }

    /// <summary>
    /// Debits the destination and credits the source by the same amount in the column chosen by
    /// currency, compared case-insensitively. For Gold, amount is grams at the passed karat and
    /// purity, which default to 21 and 875. Any other currency string adds no lines before
    /// validation.
    /// </summary>
    public async Task RecordInternalTransferAsync(string sourceAccountCode, string destAccountCode, decimal amount, string currency, string notes, int karat = 21, decimal purity = 875m, CancellationToken ct = default)
    {
        await ExecuteInTransactionAsync(async cancellationToken =>
        {
            var sourceAccId = await GetAccountIdAsync(sourceAccountCode, ct);
            var destAccId = await GetAccountIdAsync(destAccountCode, ct);

            // The reference carries a UTC timestamp to the second.
            var journalEntry = new JournalEntry($"TRFINT-{DateTime.UtcNow:yyyyMMddHHmmss}", notes, "VaultTransfer");

            if (currency.Equals("IQD", StringComparison.OrdinalIgnoreCase))
            {
                journalEntry.AddLine(destAccId, amount, 0, 0, 0, 0, 0, 0, 0);
                journalEntry.AddLine(sourceAccId, 0, amount, 0, 0, 0, 0, 0, 0);
            }
            else if (currency.Equals("USD", StringComparison.OrdinalIgnoreCase))
            {
                journalEntry.AddLine(destAccId, 0, 0, amount, 0, 0, 0, 0, 0);
                journalEntry.AddLine(sourceAccId, 0, 0, 0, amount, 0, 0, 0, 0);
            }
            else if (currency.Equals("Gold", StringComparison.OrdinalIgnoreCase))
            {
                // المبلغ سيكون بالغرام في حالة حقل الذهب المباشر
                journalEntry.AddLine(destAccId, 0, 0, 0, 0, 0, 0, amount, 0, karat, purity);
                journalEntry.AddLine(sourceAccId, 0, 0, 0, 0, 0, 0, 0, amount, karat, purity);
            }

            journalEntry.ValidateBalance();
            await _unitOfWork.Repository<JournalEntry>().AddAsync(journalEntry);
        }, ct);
    }

    /// <summary>
    /// A receipt debits the vault and credits the offset account; a payment reverses the two.
    /// Currency selects the columns: IQD uses the first pair, USD the second, and Gold the weight
    /// pair at 21/875. BaseValue posts in the first pair but tags both lines with 21/875.
    /// </summary>
    public async Task RecordVoucherAsync(string vaultAccountCode, string offsetAccountCode, decimal amount, string currency, bool isReceipt, string notes, CancellationToken ct = default)
    {
        await ExecuteInTransactionAsync(async cancellationToken =>
        {
            var vaultId = await GetAccountIdAsync(vaultAccountCode, ct);
            var offsetId = await GetAccountIdAsync(offsetAccountCode, ct);

            var journalEntry = new JournalEntry(
                $"{(isReceipt ? "REV" : "VOU")}-{DateTime.UtcNow:yyyyMMddHHmmss}",
                notes,
                "Transfer");

            var amt = amount;
            // A null currency is treated as IQD. Any other unmatched string falls through every
            // branch and adds no lines.
            var cur = currency ?? "IQD";

            if (cur.Equals("IQD", StringComparison.OrdinalIgnoreCase))
            {
                if (isReceipt)
                {
                    journalEntry.AddLine(vaultId, amt, 0, 0, 0, 0, 0, 0, 0);
                    journalEntry.AddLine(offsetId, 0, amt, 0, 0, 0, 0, 0, 0);
                }
                else
                {
                    journalEntry.AddLine(offsetId, amt, 0, 0, 0, 0, 0, 0, 0);
                    journalEntry.AddLine(vaultId, 0, amt, 0, 0, 0, 0, 0, 0);
                }
            }
            else if (cur.Equals("USD", StringComparison.OrdinalIgnoreCase))
            {
                if (isReceipt)
                {
                    journalEntry.AddLine(vaultId, 0, 0, amt, 0, 0, 0, 0, 0);
                    journalEntry.AddLine(offsetId, 0, 0, 0, amt, 0, 0, 0, 0);
                }
                else
                {
                    journalEntry.AddLine(offsetId, 0, 0, amt, 0, 0, 0, 0, 0);
                    journalEntry.AddLine(vaultId, 0, 0, 0, amt, 0, 0, 0, 0);
                }
            }
            else if (cur.Equals("Gold", StringComparison.OrdinalIgnoreCase))
            {
                if (isReceipt)
                {
                    journalEntry.AddLine(vaultId, 0, 0, 0, 0, 0, 0, amt, 0, 21, 875);
                    journalEntry.AddLine(offsetId, 0, 0, 0, 0, 0, 0, 0, amt, 21, 875);
                }
                else
                {
                    journalEntry.AddLine(offsetId, 0, 0, 0, 0, 0, 0, amt, 0, 21, 875);
                    journalEntry.AddLine(vaultId, 0, 0, 0, 0, 0, 0, 0, amt, 21, 875);
                }
            }
            else if (cur.Equals("BaseValue", StringComparison.OrdinalIgnoreCase))
            {
                if (isReceipt)
                {
                    journalEntry.AddLine(vaultId, amt, 0, 0, 0, 0, 0, 0, 0, 21, 875);
                    journalEntry.AddLine(offsetId, 0, amt, 0, 0, 0, 0, 0, 0, 21, 875);
                }
                else
                {
                    journalEntry.AddLine(offsetId, amt, 0, 0, 0, 0, 0, 0, 0, 21, 875);
                    journalEntry.AddLine(vaultId, 0, amt, 0, 0, 0, 0, 0, 0, 21, 875);
                }
            }

            journalEntry.ValidateBalance();
            await _unitOfWork.Repository<JournalEntry>().AddAsync(journalEntry);
        }, ct);
    }

    /// <summary>
    /// A deposit debits the vault and a withdrawal credits it; the other side goes to the account
    /// the category routes to (GetLiquidityOffsetAccountCode) and carries entityId. Gold amounts
    /// are grams at 21K / 875, USD posts in the dollar columns, and every other currency value,
    /// including null, is treated as local cash.
    /// </summary>
    public async Task RecordLiquidityTransactionAsync(string vaultAccountCode, decimal amount, string currency, bool isDeposit, string category, string notes, Guid? entityId = null, CancellationToken ct = default)
    {
        await ExecuteInTransactionAsync(async cancellationToken =>
        {
            // The vault account is resolved from the code passed in. The offset account is
            // resolved from GetLiquidityOffsetAccountCode, using the direction and category,
            // before the branches, so both branches post against the same pair.
            var vaultId = await GetAccountIdAsync(vaultAccountCode, ct);
            
            // ترحيل السجل كإيداع/سحب مخصص
            var journalEntry = new JournalEntry(
                $"LIQ-{DateTime.UtcNow:yyyyMMddHHmmss}",
                notes, 
                isDeposit ? "Deposit" : "Withdrawal");

            var isGold = currency != null && currency.Equals("Gold", StringComparison.OrdinalIgnoreCase);
            var offsetId = await GetAccountIdAsync(GetLiquidityOffsetAccountCode(isDeposit, category), ct);

            if (isGold)
            {
                // سيولة ذهبية: المبلغ هو الوزن بالغرام
                if (isDeposit)
                {
                    journalEntry.AddLine(vaultId, 0, 0, 0, 0, 0, 0, amount, 0, 21, 875);
                    // Only the offset line carries notes and entityId; the vault line is posted
                    // without them.
                    journalEntry.AddLine(offsetId, 0, 0, 0, 0, 0, 0, 0, amount, 21, 875, notes, entityId);
                }
                else
                {
                    journalEntry.AddLine(vaultId, 0, 0, 0, 0, 0, 0, 0, amount, 21, 875);
                    journalEntry.AddLine(offsetId, 0, 0, 0, 0, 0, 0, amount, 0, 21, 875, notes, entityId);
                }
            }
            else
            {
                // سيولة نقدية
                var isUsd = currency != null && currency.Equals("USD", StringComparison.OrdinalIgnoreCase);
                // Exactly one of iqd and usd is non-zero, so one pair of AddLine calls serves both
                // currencies. A 50 USD deposit posts 50 in the USD debit slot of the vault and the
                // USD credit slot of the offset, with the IQD slots at 0.
                var iqd = isUsd ? 0 : amount;
                var usd = isUsd ? amount : 0;
                if (isDeposit)
                {
                    journalEntry.AddLine(vaultId, iqd, 0, usd, 0, 0, 0, 0, 0);
                    // Karat and purity 21/875 are passed here only because notes and entityId
                    // follow them positionally; the vault line omits all three.
                    journalEntry.AddLine(offsetId, 0, iqd, 0, usd, 0, 0, 0, 0, 21, 875, notes, entityId);
                }
                else
                {
                    journalEntry.AddLine(vaultId, 0, iqd, 0, usd, 0, 0, 0, 0);
                    journalEntry.AddLine(offsetId, iqd, 0, usd, 0, 0, 0, 0, 0, 21, 875, notes, entityId);
                }
            }
            
            journalEntry.ValidateBalance();
            await _unitOfWork.Repository<JournalEntry>().AddAsync(journalEntry);
        }, ct);
    }

    /// <summary>
    /// Returns the item's weight to the supplier. The payable is debited and 1300 credited by
    /// NetWeight at the item's karat and purity. When labor cost is found, it is moved out of 1300
    /// into 5100.
    /// </summary>
    public async Task RecordDeliverItemToSupplierAsync(GoldItem item, Supplier supplier, CancellationToken ct = default)
    {
        await ExecuteInTransactionAsync(async cancellationToken =>
        {
            var accountPayableId = await GetAccountIdAsync("2100", ct); // ذمة الموردين الرئيسية
            var accountInventoryId = await GetAccountIdAsync("1300", ct);
            var accountCogsId = await GetAccountIdAsync("5100", ct);

            // The reference is DEL-, the UTC date and four uppercase hex characters from a new
            // Guid, so entries on the same day usually differ.
            var je = new JournalEntry($"DEL-{DateTime.UtcNow:yyyyMMdd}-{Guid.NewGuid().ToString("N")[..4].ToUpper()}", "تسليم قطعة/بضاعة", "SupplierDelivery");

            // Average labor cost, local and foreign, is fetched for the item's 24K-equivalent
            // weight. When the item's purity is zero or less, 875 is used for that conversion
            // only; the posted lines keep item.Purity.
            var (laborVal, laborForeign) = await GetAverageInventoryLaborCostAsync(accountInventoryId, GoldHelper.To24kEquivalent(item.NetWeight, item.Purity > 0 ? item.Purity : 875m), ct);

            // الطرف المدين: تخفيض ذمة المورد بالوزن
            je.AddLine(accountPayableId, 0, 0, 0, 0, 0, 0, item.NetWeight, 0, item.Karat, item.Purity, $"تسليم قطعة: {item.ProductName}", supplier.Id);

            // تسجيل كلفة أجور القطعة المسلّمة
            if (laborVal > decimal.Zero || laborForeign > decimal.Zero)
                je.AddLine(accountCogsId, laborVal, 0, laborForeign, 0, 0, 0, 0, 0, 21, 875m, $"كلفة أجور قطعة مسلّمة للمورد: {item.ProductName}");

            // الطرف الدائن: تقليل المخزون
            je.AddLine(accountInventoryId, 0, laborVal, 0, laborForeign, 0, 0, 0, item.NetWeight, item.Karat, item.Purity, $"تسليم قطعة إلى {supplier.Name}");

            je.ValidateBalance();
            await _unitOfWork.Repository<JournalEntry>().AddAsync(je);
        }, ct);
    }

    /// <summary>
    /// The isReceiving flag selects the direction. Receiving credits the payable and debits the
    /// cash, 1320 or scrap side; paying debits the payable and credits those accounts. Each of
    /// IQD, USD and gold is posted only when greater than zero.
    /// </summary>
    public async Task RecordSupplierPaymentAsync(Supplier supplier, decimal amountIQD, decimal amountUSD, decimal amountGold, int goldKarat, decimal goldPurity, string notes, bool isReceiving, CancellationToken ct = default, bool isScrapGold = false,
        decimal goldPricePerGram = 0m)
    {
        await ExecuteInTransactionAsync(async cancellationToken =>
        {
            // Of the accounts resolved here, only 2100, 1100, 1320 and the scrap vault receive
            // lines below.
            var accountPayableId = await GetAccountIdAsync("2100", ct); 
            var accountCashId = await GetAccountIdAsync("1100", ct); 
            var accountIntermediaryForeignId = await GetAccountIdAsync("1401", ct); 
            var accountIntermediaryBaseId = await GetAccountIdAsync("1402", ct); 
            var accountHandmadeGoldId = await GetAccountIdAsync("1320", ct);

            var je = new JournalEntry($"PMT-{DateTime.UtcNow:yyyyMMdd}-{Guid.NewGuid().ToString("N")[..4].ToUpper()}", "تسجيل سند مورد: " + notes, "Supplier");

            if (isReceiving)
            {
                // ─── استلام دفعة أو ذهب ───

                // طرف دائن: زيادة ذمة المورد
                if (amountGold > 0)
                {
                    // The supplier id is set on every payable line, so each posted currency is
                    // traced to that supplier.
                    je.AddLine(accountPayableId, 0, 0, 0, 0, 0, 0, 0, amountGold, goldKarat, goldPurity, "زيادة ذهب للمورد", supplier.Id);
                }
                
                if (amountIQD > 0)
                {
                    je.AddLine(accountPayableId, 0, amountIQD, 0, 0, 0, 0, 0, 0, 21, 875, "زيادة دينار للمورد", supplier.Id);
                }

                if (amountUSD > 0)
                {
                    je.AddLine(accountPayableId, 0, 0, 0, amountUSD, 0, 0, 0, 0, 21, 875, "زيادة دولار للمورد", supplier.Id);
                }

                // طرف مدين: خزنة أو ذهب مصنع أو كسر
                if (amountGold > 0)
                {
                    // isScrapGold routes the gold side to the scrap vault instead of 1320; the
                    // payable side is the same either way.
                    if (isScrapGold)
                    {
                        // The scrap vault is the 1310 account used by the conversion methods; the
                        // karat travels on the line.
                        var scrapVaultId = await GetOrCreateScrapGoldAccountIdAsync(ct);
                        je.AddLine(scrapVaultId, 0, 0, 0, 0, 0, 0, amountGold, 0, goldKarat, goldPurity, $"ذهب كسر من المورد: {supplier.Name}");
                    }
                    else
                    {
                        je.AddLine(accountHandmadeGoldId, 0, 0, 0, 0, 0, 0, amountGold, 0, goldKarat, goldPurity);
                    }
                }
                
                if (amountIQD > 0)
                {
                    // Both IQD and USD use the same 1100 account, separated only by column.
                    je.AddLine(accountCashId, amountIQD, 0, 0, 0, 0, 0, 0, 0);
                }

                if (amountUSD > 0)
                {
                    je.AddLine(accountCashId, 0, 0, amountUSD, 0, 0, 0, 0, 0);
                }
            }
            else
            {
                // ─── دفع دفعة أو ذهب ───

                // طرف مدين: تقليل ذمة المورد
                // الحقل 'ذهب' يستقبل الوزن فقط (وليس الأجور أبداً). يتم تجاهل amountGold إذا كان صفراً.
                if (amountGold > 0)
                {
                    je.AddLine(accountPayableId, 0, 0, 0, 0, 0, 0, amountGold, 0, goldKarat, goldPurity, "تخفيض ذهب للمورد", supplier.Id);
                }
                
                if (amountIQD > 0)
                {
                    je.AddLine(accountPayableId, amountIQD, 0, 0, 0, 0, 0, 0, 0, 21, 875, "تخفيض دينار للمورد", supplier.Id);
                }

                if (amountUSD > 0)
                {
                    je.AddLine(accountPayableId, 0, 0, amountUSD, 0, 0, 0, 0, 0, 21, 875, "تخفيض دولار للمورد", supplier.Id);
                }

                // طرف دائن: خزنة أو دفع ذهب
                if (amountGold > 0)
                {
                    if (isScrapGold)
                    {
                        var scrapVaultId = await GetOrCreateScrapGoldAccountIdAsync(ct);
                        je.AddLine(scrapVaultId, 0, 0, 0, 0, 0, 0, 0, amountGold, goldKarat, goldPurity, $"دفع ذهب كسر للمورد: {supplier.Name}");
                    }
                    else
                    {
                        je.AddLine(accountHandmadeGoldId, 0, 0, 0, 0, 0, 0, 0, amountGold, goldKarat, goldPurity);
                    }
                }
                
                if (amountIQD > 0)
                {
                    je.AddLine(accountCashId, 0, amountIQD, 0, 0, 0, 0, 0, 0);
                }

                if (amountUSD > 0)
                {
                    je.AddLine(accountCashId, 0, 0, 0, amountUSD, 0, 0, 0, 0);
                }
            }

            // Both sides carry the same amounts, so 5900 only absorbs rounding residue before
            // validation.
            je.AutoBalanceWithRoundingAccount(await GetAccountIdAsync("5900", ct));
            je.ValidateBalance();
            await _unitOfWork.Repository<JournalEntry>().AddAsync(je);
        }, ct);
    }

    public async Task RecordSupplierCurrencyConversionAsync(Supplier supplier, decimal usdAmount, decimal exchangeRate, string notes, CancellationToken ct = default)
    {
        await ExecuteInTransactionAsync(async cancellationToken =>
        {
            // The guard runs inside the transaction, so a zero or negative amount or rate opens
            // the transaction but posts nothing.
            if (usdAmount <= decimal.Zero || exchangeRate <= decimal.Zero) return;
            
            // The local amount is the USD amount times the rate, rounded to 3 decimals. For
            // example, 100 USD at a rate of 1500 gives 150000.
            decimal iqdAmount = decimal.Round(usdAmount * exchangeRate, 3);

            // 1402 acts as the intermediary for both currency legs. The supplier's payable is
            // debited in USD and credited in IQD through it.
            var accountPayableId = await GetAccountIdAsync("2100", ct);
            var accountIntermediaryBaseId = await GetAccountIdAsync("1402", ct);

            var je = new JournalEntry($"CC-{DateTime.UtcNow:yyyyMMdd}-{Guid.NewGuid().ToString("N")[..4].ToUpper()}", $"تسكير عملة (دولار→دينار): {notes}", "CurrencyConversion");

            // 1. تخفيض رصيد الدولار عبر حساب الوسيط
            je.AddLine(accountPayableId, 0, 0, usdAmount, 0, 0, 0, 0, 0, 21, 875, $"تخفيض رصيد الدولار للمورد {supplier.Name}", supplier.Id);
            // The USD pair balances by itself: the payable is debited and 1402 credited by
            // usdAmount.
            je.AddLine(accountIntermediaryBaseId, 0, 0, 0, usdAmount, 0, 0, 0, 0, 21, 875, $"وسيط تسكير عملة (دولار)");

            // 2. زيادة رصيد الدينار عبر حساب الوسيط
            je.AddLine(accountIntermediaryBaseId, iqdAmount, 0, 0, 0, 0, 0, 0, 0, 21, 875, $"وسيط تسكير عملة (دينار)");
            // The IQD pair balances by itself: 1402 is debited and the payable credited by
            // iqdAmount. 5900 therefore receives only what AutoBalanceWithRoundingAccount finds
            // left over.
            je.AddLine(accountPayableId, 0, iqdAmount, 0, 0, 0, 0, 0, 0, 21, 875, $"زيادة رصيد الدينار للمورد {supplier.Name} (تسكير عملة)", supplier.Id);

            je.AutoBalanceWithRoundingAccount(await GetAccountIdAsync("5900", ct));
            je.ValidateBalance();
            await _unitOfWork.Repository<JournalEntry>().AddAsync(je);

        }, ct);
    }

    /// <summary>
    /// Writes off part of what the supplier is owed. A single payable debit line carries all three
    /// amounts, matched by a single 4300 credit line with the same amounts at the same karat and
    /// purity.
    /// </summary>
    public async Task RecordSupplierWaiveAmountAsync(Supplier supplier, decimal amountIQD, decimal amountUSD, decimal amountGold, int karat, decimal purity, string notes, CancellationToken ct = default)
    {
        await ExecuteInTransactionAsync(async cancellationToken =>
        {
            // Nothing is posted when every amount is zero or negative. If any one amount is
            // positive, all three are posted as given.
            if (amountIQD <= decimal.Zero && amountUSD <= decimal.Zero && amountGold <= decimal.Zero) return;

            var accountPayableId = await GetAccountIdAsync("2100", ct);
            var accountWaiverRevenueId = await GetAccountIdAsync("4300", ct); // إيرادات أخرى / سماحات

            // The reference is WAI-, the UTC date and four uppercase hex characters from a new
            // Guid.
            var je = new JournalEntry($"WAI-{DateTime.UtcNow:yyyyMMdd}-{Guid.NewGuid().ToString("N")[..4].ToUpper()}", $"سماح (إسقاط): {notes}", "SupplierWaive");

            // ذمة المورد (مدين)
            je.AddLine(accountPayableId, amountIQD, 0, amountUSD, 0, 0, 0, amountGold, 0, karat, purity, $"سماح للمورد {supplier.Name}", supplier.Id);

            // إيرادات السماح (دائن)
            je.AddLine(accountWaiverRevenueId, 0, amountIQD, 0, amountUSD, 0, 0, 0, amountGold, karat, purity, $"إسقاط/سماح للمورد {supplier.Name}");

            // Both lines carry identical amounts, so 5900 only takes a residue if
            // AutoBalanceWithRoundingAccount finds one.
            je.AutoBalanceWithRoundingAccount(await GetAccountIdAsync("5900", ct));
            je.ValidateBalance();
            await _unitOfWork.Repository<JournalEntry>().AddAsync(je);

        }, ct);
    }
}
