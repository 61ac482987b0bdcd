/*
 * Posts supplier journal entries that can mix dinar, dollar and gold amounts, and spreads each
 * gold amount across the supplier's existing balances by karat. CreateScrapPurchaseEntryAsync
 * builds one JournalEntry. A receipt debits cash and gold stock and credits the supplier's
 * payable. A payment first checks the cash balance, then debits the payable and credits cash and
 * gold stock, and it may turn cash paid beyond the money owed into gold settlement through a
 * clearing account. Every gold leg on the payable goes through SettleGoldBucketsAsync, which reads
 * the supplier's posted per-karat balances and adds lines to the same entry before it is balanced,
 * validated and added to the repository.
 */
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Accounting;

public partial class AccountingEngine : IAccountingEngine
{
    public async Task CreateScrapPurchaseEntryAsync(decimal amountGold, int goldKarat, decimal goldPurity, Supplier supplier, decimal amountIQD, decimal amountUSD, bool isScrapGold, decimal goldPricePerGram, bool isReceiving, string? notes, CancellationToken ct)
    {
        // 👑 البيئة المحاسبية التوزيعية المركزية لشراء ودفع ذمم موردي الخرقة وتسجيل القبض أو الدفع المشترك للذهب
        var accountPayableId = await GetAccountIdAsync("2100", ct);
        var accountCashId = await GetAccountIdAsync("1100", ct);
            
        Guid accountGoldStockId;
        // The scrap gold account is used only for scrap with a positive weight; every other case
        // posts gold against the regular stock account.
        if (isScrapGold && amountGold > 0)
        {
            accountGoldStockId = await GetOrCreateScrapGoldAccountIdAsync(ct);
        }
        else
        {
            accountGoldStockId = await GetAccountIdAsync("1300", ct);
        }

        // 👑 حماية الصندوق النقدي عند سداد دفعات موردين الذمم النقدية الدائنة
        if (!isReceiving && (amountIQD > 0 || amountUSD > 0))
        {
            // The cash balance is the sum of debit minus credit over every line ever posted to the
            // cash account, one total per currency. With no lines the query returns null and both
            // balances count as zero. Receipts skip this check.
            var cashAccountLines = await _unitOfWork.Repository<JournalEntryLine>().Query()
                .Where(l => l.AccountId == accountCashId)
                .GroupBy(l => 1)
                .Select(g => new 
                {
                    IQD = g.Sum(l => l.DebitIQD - l.CreditIQD),
                    USD = g.Sum(l => l.DebitUSD - l.CreditUSD)
                })
                .FirstOrDefaultAsync(ct);

            decimal currentCashIQD = cashAccountLines?.IQD ?? 0m;
            decimal currentCashUSD = cashAccountLines?.USD ?? 0m;

            // Each currency is checked on its own. For example, paying 500,000 IQD when the box
            // holds 300,000 IQD throws even if enough dollars are on hand.
            if (amountIQD > 0 && amountIQD > currentCashIQD)
            {
                throw new InvalidOperationException($"رصيد الصندوق (1100) بالدينار غير كافٍ لتسديد المورد. المطلوب: {amountIQD:N0} د.ع، المتوفر: {currentCashIQD:N0} د.ع.");
            }
            if (amountUSD > 0 && amountUSD > currentCashUSD)
            {
                throw new InvalidOperationException($"رصيد الصندوق (1100) بالدولار غير كافٍ لتسديد المورد. المطلوب: {amountUSD:N2} $، المتوفر: {currentCashUSD:N2} $.");
            }
        }

        // The reference is "PAY-", the UTC date, and the first four hex characters of a new Guid
        // in upper case.
        var entry = new JournalEntry(
            $"PAY-{DateTime.UtcNow:yyyyMMdd}-{Guid.NewGuid().ToString("N")[..4].ToUpper()}",
            notes,
            "Supplier");

        if (isReceiving)
        {
            // إثبات استلامنا لنقود نقية من المورد الدائن (تصفير ذمته موردي الخرقة المالية):
            // مدين الصندوق النقدي بمبلغ الدينار المستلم بالعيار 875
            entry.AddLine(accountCashId, amountIQD, 0, amountUSD, 0, 0, 0, 0, 0, 21, 875, notes, null);
            // دائن موردي الخرقة بمبلغ الدينار
            entry.AddLine(accountPayableId, 0, amountIQD, 0, amountUSD, 0, 0, 0, 0, goldKarat, goldPurity, notes, supplier.Id);

            if (amountGold > 0)
            {
                // The supplier's negative gold buckets (gold they owe us) are credited first, so
                // the gold stock debit below is matched on the payable side.
                await SettleGoldBucketsAsync(accountPayableId, supplier.Id, amountGold, goldPurity, goldKarat, true, entry, notes, ct);
                // إضافة وتسجيل وزن الخرقة الذهبية المستلم حصرياً في السجل الذهبي الموزع مع تفعيل ضمان التوازن الذهبي لبنود خرقة الذهب:
                entry.AddLine(accountGoldStockId, 0, 0, 0, 0, 0, 0, amountGold, 0, goldKarat, goldPurity, notes, null);
            }
        }
        else
        {
            // حساب الخرقات المورد المدين ذمم موردي الخرقة مباشرة في سجلاتنا (حسم الخرقات الذهبية والمالية مباشرة):
            decimal convertedGold = 0m;
            decimal convertedIQD = 0m;
            decimal convertedUSD = 0m;

            // Cash can be converted to gold only when a gram price is given and some cash is being
            // paid.
            if (goldPricePerGram > 0 && (amountIQD > 0 || amountUSD > 0))
            {
                var supplierBalance = await _unitOfWork.Repository<JournalEntryLine>().Query()
                    .Where(l => l.AccountId == accountPayableId && l.EntityId == supplier.Id)
                    .GroupBy(l => 1)
                    .Select(g => new 
                    {
                        IQD = g.Sum(l => l.CreditIQD - l.DebitIQD),
                        USD = g.Sum(l => l.CreditUSD - l.DebitUSD),
                        Pure = g.Sum(l => (l.CreditGold - l.DebitGold) * l.Purity / 1000m)
                    })
                    .FirstOrDefaultAsync(ct);

                // Money owed is clipped at zero, so a supplier who owes us money has no
                // outstanding cash. Pure gold owed is not clipped here; the Math.Max on the
                // remaining pure gold handles a negative total.
                decimal outstandingIQD = Math.Max(0, (supplierBalance?.IQD ?? 0m));
                decimal outstandingUSD = Math.Max(0, (supplierBalance?.USD ?? 0m));
                decimal outstandingPure = supplierBalance?.Pure ?? 0m;

                decimal excessIQD = amountIQD - Math.Min(amountIQD, outstandingIQD);
                decimal excessUSD = amountUSD - Math.Min(amountUSD, outstandingUSD);
                // The gold paid in this same call is taken off first, in pure grams (weight ×
                // purity / 1000).
                decimal remainingPureOwed = Math.Max(0m, outstandingPure - (amountGold * goldPurity / 1000m));

                if (remainingPureOwed > 0 && goldPurity > 0 && (excessIQD > 0 || excessUSD > 0))
                {
                    var appConfig = await _unitOfWork.Repository<AppConfiguration>().Query().FirstOrDefaultAsync(ct);
                    // If no configuration row exists or its rate is not positive, 1500 is used as
                    // the dollar to dinar rate.
                    decimal currentUsdToIqdRate = appConfig != null && appConfig.UsdToIqdRate > 0 ? appConfig.UsdToIqdRate : 1500m;

                    decimal equivalentGoldQty = (excessIQD + excessUSD * currentUsdToIqdRate) / goldPricePerGram;

                    // The conversion is capped at the gold still owed, turned back into grams at
                    // the payment purity and rounded to 3 places. For example, 400,000 IQD of
                    // excess at 100,000 per gram gives 4 g. If 1.75 pure grams are still owed at
                    // purity 875, the cap is 2 g, the ratio is 0.5, and 200,000 IQD is converted.
                    convertedGold = Math.Round(Math.Min(equivalentGoldQty, (remainingPureOwed * 1000m) / goldPurity), 3);
                    decimal goldProcessRatio = equivalentGoldQty > 0 ? (convertedGold / equivalentGoldQty) : 0m;

                    convertedIQD = Math.Round(excessIQD * goldProcessRatio, 2);
                    convertedUSD = Math.Round(excessUSD * goldProcessRatio, 2);
                }
            }

            // تسوية العهدة مالية الثنائية: تخفيض العهدة المدين (من الدائن) عبر المتبقي + مبالغ نقانا المسددة (مدين)
            decimal remainingIQD = amountIQD - convertedIQD;
            decimal remainingUSD = amountUSD - convertedUSD;

            // When all of the cash goes to gold conversion, the zero money line on the payable is
            // left out. If nothing was converted, the line is always written, even with zero
            // amounts.
            if (remainingIQD > 0 || remainingUSD > 0 || convertedGold <= 0)
            {
                entry.AddLine(accountPayableId, remainingIQD, 0, remainingUSD, 0, 0, 0, 0, 0, goldKarat, goldPurity, notes, supplier.Id);
            }

            if (amountGold > 0)
            {
                await SettleGoldBucketsAsync(accountPayableId, supplier.Id, amountGold, goldPurity, goldKarat, false, entry, notes, ct);
            }

            if (convertedGold > 0)
            {
                string settlementNote = $"تسكير نقد إلى ذهب: {convertedGold:N3}غ عيار {goldKarat} بسعر {goldPricePerGram:N0} د.ع/غ";
                if (!string.IsNullOrWhiteSpace(notes))
                {
                    settlementNote += $" - {notes}";
                }
                // The converted gold is settled as a second, separate payment against the
                // supplier's positive buckets, under its own note.
                await SettleGoldBucketsAsync(accountPayableId, supplier.Id, convertedGold, goldPurity, goldKarat, false, entry, settlementNote, ct);

                var clearingAccountId = await GetAccountIdAsync("1402", ct);
                // The clearing account takes the converted cash as a debit and the converted gold
                // as a credit. This offsets the extra payable debits, so cash and gold both stay
                // balanced.
                entry.AddLine(clearingAccountId, convertedIQD, 0, convertedUSD, 0, 0, 0, 0, 0, 21, 875, settlementNote, null);
                entry.AddLine(clearingAccountId, 0, 0, 0, 0, 0, 0, 0, convertedGold, goldKarat, goldPurity, settlementNote, null);
            }

            // Cash is credited with the full amount paid, including any part converted to gold.
            entry.AddLine(accountCashId, 0, amountIQD, 0, amountUSD, 0, 0, 0, 0, 21, 875, notes, null);
            if (amountGold > 0)
            {
                entry.AddLine(accountGoldStockId, 0, 0, 0, 0, 0, 0, 0, amountGold, goldKarat, goldPurity, notes, null);
            }
        }

        var rounding = await GetAccountIdAsync("5900", ct);
        // The rounding account is passed to AutoBalanceWithRoundingAccount before ValidateBalance
        // is called. The entry reaches the repository only if both calls return without throwing.
        entry.AutoBalanceWithRoundingAccount(rounding);
        entry.ValidateBalance();

        await _unitOfWork.Repository<JournalEntry>().AddAsync(entry);
    }

    public async Task SettleGoldBucketsAsync(Guid accountId, Guid? entityId, decimal amountGold, decimal paymentPurity, int paymentKarat, bool isCredit, JournalEntry je, string notes, CancellationToken ct = default)
    {
        if (amountGold <= 0) return;

        // Each bucket is the credit minus debit gold of the supplier's lines on this account,
        // grouped by karat and purity. A null entityId matches only lines with no entity.
        var aggregated = await _unitOfWork.Repository<JournalEntryLine>()
            .Query()
            .Where(x => x.AccountId == accountId && x.EntityId == entityId && (x.DebitGold > 0 || x.CreditGold > 0))
            .GroupBy(x => new { x.Karat, x.Purity })
            .Select(g => new { g.Key.Karat, g.Key.Purity, Balance = g.Sum(x => x.CreditGold - x.DebitGold) })
            .ToListAsync(ct);

        // All matching is done in pure grams, so payments of different karats can settle each
        // other's buckets.
        decimal remainingTo24k = amountGold * paymentPurity / 1000;
        // Credits consume negative buckets and debits consume positive ones, highest karat first.
        var sortedBuckets = isCredit
            ? aggregated.Where(b => b.Balance < 0).OrderByDescending(b => b.Karat).ToList()
            : aggregated.Where(b => b.Balance > 0).OrderByDescending(b => b.Karat).ToList();

        foreach (var bucket in sortedBuckets)
        {
            if (remainingTo24k <= 0) break;

            decimal availableTo24k = Math.Abs(bucket.Balance) * bucket.Purity / 1000;
            decimal usedTo24k = Math.Min(remainingTo24k, availableTo24k);
            // The pure grams used are turned back into the bucket's own weight. Example: paying 10
            // g at purity 875 gives 8.75 pure grams. A bucket of 4 g at purity 875 takes 3.5 of
            // them and is posted as 4 g. A bucket of 2 g at purity 750 takes 1.5 and is posted as
            // 2 g.
            decimal usedGold = usedTo24k * 1000 / bucket.Purity;

            if (isCredit)
            {
                je.AddLine(accountId, 0, 0, 0, 0, 0, 0, 0, usedGold, bucket.Karat, bucket.Purity, notes + $" (تحويل ذهب عيار {bucket.Karat})", entityId);
            }
            else
            {
                je.AddLine(accountId, 0, 0, 0, 0, 0, 0, usedGold, 0, bucket.Karat, bucket.Purity, notes + $" (تحويل ذهب عيار {bucket.Karat})", entityId);
            }
            remainingTo24k -= usedTo24k;
        }

        if (remainingTo24k > 0)
        {
            // Whatever is not covered by buckets is posted at the payment's own karat and purity.
            // In the example above, the remaining 3.75 pure grams become 3.75 × 1000 / 875 ≈
            // 4.2857 g.
            decimal eqGold = remainingTo24k * 1000 / paymentPurity;
            if (isCredit)
            {
                je.AddLine(accountId, 0, 0, 0, 0, 0, 0, 0, eqGold, paymentKarat, paymentPurity, notes, entityId);
            }
            else
            {
                je.AddLine(accountId, 0, 0, 0, 0, 0, 0, eqGold, 0, paymentKarat, paymentPurity, notes, entityId);
            }
        }
    }
}
