/*
 * Builds one multi-currency accounting entry and checks that it balances. AddLine rejects negative
 * amounts and gives a default purity to gold lines that lack one. The balance methods then total
 * IQD, USD, EUR and gold for each side, comparing gold on a 24k-equivalent basis rounded to three
 * decimals. AutoBalanceWithRoundingAccount absorbs only rounding-sized leftovers by appending one
 * line, so it runs before ValidateBalance, which throws on any imbalance that remains; IsBalanced
 * gives the same test as a boolean.
 */
using ZalvoFen.Domain.Common;
using ZalvoFen.Domain.Enums;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZalvoFen.Domain.Entities;

/// <summary>
/// قيد اليومية - يمثل معاملة محاسبية مكونة من عدة خطوط مدينة ودائنة
/// Journal Entry - Represents an accounting transaction with multiple debit and credit lines
/// </summary>
public class JournalEntry : BaseEntity
{
    private JournalEntry() { } // For EF Core

    /// <summary>
    /// رقم القيد / Entry number
    /// </summary>
    public string EntryNumber { get; private set; } = null!;

    /// <summary>
    /// تاريخ القيد / Entry date
    /// </summary>
    public DateTime EntryDate { get; private set; }

    /// <summary>
    /// الرقم المرجعي (رقم الفاتورة أو الحركة) / Reference number (invoice number or transaction)
    /// </summary>
    public string? ReferenceNumber { get; private set; }

    /// <summary>
    /// الوصف / Description
    /// </summary>
    public string? Description { get; private set; }

    /// <summary>
    /// المصدر: "SALE", "RECEIPT", "PAYMENT", "MANUAL"
    /// Source: "SALE", "RECEIPT", "PAYMENT", "MANUAL"
    /// </summary>
    public string Source { get; private set; } = null!;

    /// <summary>
    /// خطوط القيد / Entry lines
    /// </summary>
    public List<JournalEntryLine> Lines { get; private set; } = new();

    // Totals for validation
    [NotMapped] public decimal TotalDebitIQD => Lines.Sum(l => l.DebitIQD);
    [NotMapped] public decimal TotalCreditIQD => Lines.Sum(l => l.CreditIQD);
    [NotMapped] public decimal TotalDebitUSD => Lines.Sum(l => l.DebitUSD);
    [NotMapped] public decimal TotalCreditUSD => Lines.Sum(l => l.CreditUSD);
    [NotMapped] public decimal TotalDebitEUR => Lines.Sum(l => l.DebitEUR);
    [NotMapped] public decimal TotalCreditEUR => Lines.Sum(l => l.CreditEUR);
    /// <summary>
    /// These raw gold totals add grams across lines of differing purity, so they are not the
    /// figures the balance checks compare; those use the 24k totals below.
    /// </summary>
    [NotMapped] public decimal TotalDebitGold => Lines.Sum(l => l.DebitGold);
    [NotMapped] public decimal TotalCreditGold => Lines.Sum(l => l.CreditGold);

    /// <summary>
    /// Each line's gold is converted to its 24k equivalent before summing, reading zero or negative
    /// purity as 875, and the sum is rounded to three decimals exactly as the balance methods do.
    /// </summary>
    [NotMapped] public decimal TotalDebitGold24k => decimal.Round(Lines.Sum(l => GoldHelper.To24kEquivalent(l.DebitGold, l.Purity > 0 ? l.Purity : 875m)), 3);
    [NotMapped] public decimal TotalCreditGold24k => decimal.Round(Lines.Sum(l => GoldHelper.To24kEquivalent(l.CreditGold, l.Purity > 0 ? l.Purity : 875m)), 3);

    public JournalEntry(string referenceNumber, string description, string source)
    {
        // The entry number is "JE-", the current UTC date as yyyyMMdd, and the first six hex
        // characters of a new Guid in upper case; EntryDate is also UTC now until SetEntryDate
        // replaces it.
        var datePart = DateTime.UtcNow.ToString("yyyyMMdd");
        var uniqueSuffix = Guid.NewGuid().ToString("N").Substring(0, 6).ToUpper();
        EntryNumber = $"JE-{datePart}-{uniqueSuffix}";
        EntryDate = DateTime.UtcNow;
        ReferenceNumber = referenceNumber;
        Description = description;
        Source = source;
    }

    /// <summary>
    /// Replaces the entry date as given, with no check on kind or range; the entry number keeps the
    /// creation date.
    /// </summary>
    public void SetEntryDate(DateTime date) => EntryDate = date;

    public void AddLine(
        Guid accountId,
        decimal debitIQD,
        decimal creditIQD,
        decimal debitUSD,
        decimal creditUSD,
        decimal debitEUR,
        decimal creditEUR,
        decimal debitGold,
        decimal creditGold,
        int karat = 21,
        decimal purity = 875,
        string? description = "",
        Guid? entityId = null)
    {
        // Debits and credits in IQD, USD and gold are refused when negative, so direction is
        // carried by which side holds the amount.
        if (debitIQD < 0 || creditIQD < 0 || debitUSD < 0 || creditUSD < 0 || debitGold < 0 || creditGold < 0)
        {
            throw new InvalidOperationException("Debits and credits cannot be negative.");
        }

        // A gold line with no purity is stored at 875 so its 24k conversion has a base; a line
        // without gold keeps whatever purity it was given.
        if (purity <= 0)
        {
            if (debitGold > 0 || creditGold > 0)
            {
                purity = 875m; // الافتراضي للمخزون المفكوك
            }
        }

        // The new line is stamped with this entry's Id as its JournalEntryId.
        Lines.Add(new JournalEntryLine(
            Id, accountId, debitIQD, creditIQD,
            debitUSD, creditUSD, debitEUR, creditEUR,
            debitGold, creditGold, karat, purity, description, entityId));
    }

    public void ValidateBalance()
    {
        // An entry with no lines would trivially balance, so it is refused here; IsBalanced has no
        // such check.
        if (!Lines.Any())
            throw new InvalidOperationException("لا يمكن حفظ قيد بدون خطوط (Orphaned Record).");

        decimal debitIQD = 0, creditIQD = 0;
        decimal debitUSD = 0, creditUSD = 0;
        decimal debitEUR = 0, creditEUR = 0;
        decimal debitGold24k = 0, creditGold24k = 0;

        foreach (var line in Lines)
        {
            debitIQD += line.DebitIQD;
            creditIQD += line.CreditIQD;
            debitUSD += line.DebitUSD;
            creditUSD += line.CreditUSD;
            debitEUR += line.DebitEUR;
            creditEUR += line.CreditEUR;

            // Same 875 fallback as AddLine, covering stored lines whose purity is zero or
            // negative.
            var linePurity = line.Purity > 0 ? line.Purity : 875m;
            debitGold24k += GoldHelper.To24kEquivalent(line.DebitGold, linePurity);
            creditGold24k += GoldHelper.To24kEquivalent(line.CreditGold, linePurity);
        }

        // Rounding to three decimals before comparing lets gold differences below that step pass.
        debitGold24k = decimal.Round(debitGold24k, 3);
        creditGold24k = decimal.Round(creditGold24k, 3);

        if (debitIQD != creditIQD) throw new InvalidOperationException($"Journal entry IQD is not balanced. Debit: {debitIQD}, Credit: {creditIQD}");
        if (debitUSD != creditUSD) throw new InvalidOperationException($"Journal entry USD is not balanced. Debit: {debitUSD}, Credit: {creditUSD}");
        if (debitEUR != creditEUR) throw new InvalidOperationException($"Journal entry EUR is not balanced. Debit: {debitEUR}, Credit: {creditEUR}");
        if (debitGold24k != creditGold24k) throw new InvalidOperationException($"Journal entry Gold is not balanced on 24k basis. Debit 24k: {debitGold24k}, Credit 24k: {creditGold24k}");
    }

    /// <summary>
    /// Meant to run after all business lines are added. It recomputes the same totals as
    /// ValidateBalance and appends one line on roundingAccountId that closes every currency's
    /// difference at once.
    /// </summary>
    public void AutoBalanceWithRoundingAccount(Guid roundingAccountId)
    {
        // With no lines nothing is added; ValidateBalance still refuses such an entry.
        if (!Lines.Any()) return;

        decimal debitIQD = 0, creditIQD = 0;
        decimal debitUSD = 0, creditUSD = 0;
        decimal debitEUR = 0, creditEUR = 0;
        decimal debitGold24k = 0, creditGold24k = 0;

        foreach (var line in Lines)
        {
            debitIQD += line.DebitIQD;
            creditIQD += line.CreditIQD;
            debitUSD += line.DebitUSD;
            creditUSD += line.CreditUSD;
            debitEUR += line.DebitEUR;
            creditEUR += line.CreditEUR;

            var linePurity = line.Purity > 0 ? line.Purity : 875m;
            debitGold24k += GoldHelper.To24kEquivalent(line.DebitGold, linePurity);
            creditGold24k += GoldHelper.To24kEquivalent(line.CreditGold, linePurity);
        }

        debitGold24k = decimal.Round(debitGold24k, 3);
        creditGold24k = decimal.Round(creditGold24k, 3);

        var diffIQD = debitIQD - creditIQD;
        var diffUSD = debitUSD - creditUSD;
        var diffEUR = debitEUR - creditEUR;
        var diffGold24k = debitGold24k - creditGold24k;

        if (diffIQD == 0 && diffUSD == 0 && diffEUR == 0 && diffGold24k == 0)
            return;

        // تحقق: الفرق يجب أن يكون ضئيلاً جدًا (تقريب فقط)
        // IQD: max 0.1 (rounding tolerance)
        // USD/EUR: max 0.001 (three-decimal precision)
        // Gold 24k: max 0.001g (the 3-decimal precision the 24k totals are rounded to)
        if (Math.Abs(diffIQD) > 0.1m || Math.Abs(diffUSD) > 0.001m || Math.Abs(diffEUR) > 0.001m || Math.Abs(diffGold24k) > 0.001m)
        {
            // Example: debits of 1000.25 IQD against credits of 1000 IQD give diffIQD 0.25, above
            // 0.1, so the whole entry is refused and no line is added.
            throw new InvalidOperationException(
                $"خلل في القيد المحاسبي: الفرق {diffIQD:N2} IQD, {diffUSD:N4} USD, {diffGold24k:N4}g Gold. " +
                $"الفروق الكبيرة غير مسموح بها ويجب التحقيق فيها.");
        }

        // A positive difference means debits exceed credits, so the rounding line credits it, and
        // a negative one is debited. Example: debits of 500.04 IQD against credits of 500 IQD give
        // diffIQD 0.04, so rCreditIQD is 0.04 and both sides reach 500.04.
        var rDebitIQD = diffIQD < 0 ? Math.Abs(diffIQD) : 0m;
        var rCreditIQD = diffIQD > 0 ? diffIQD : 0m;

        var rDebitUSD = diffUSD < 0 ? Math.Abs(diffUSD) : 0m;
        var rCreditUSD = diffUSD > 0 ? diffUSD : 0m;

        var rDebitEUR = diffEUR < 0 ? Math.Abs(diffEUR) : 0m;
        var rCreditEUR = diffEUR > 0 ? diffEUR : 0m;

        // The gold difference is already on the 24k basis, so the rounding line is posted at karat
        // 24 and purity 1000, not at any original line's purity.
        var rDebitGold24k = diffGold24k < 0 ? Math.Abs(diffGold24k) : 0m;
        var rCreditGold24k = diffGold24k > 0 ? diffGold24k : 0m;

        // Add rounding line (24k)
        AddLine(
            roundingAccountId,
            rDebitIQD, rCreditIQD,
            rDebitUSD, rCreditUSD,
            rDebitEUR, rCreditEUR,
            rDebitGold24k, rCreditGold24k,
            24, 1000m,
            description: "System Auto-Balance (Rounding/Fraction Adjustments)");
    }

    /// <summary>
    /// Boolean form of ValidateBalance for callers that must not throw; an entry with no lines
    /// counts as balanced here.
    /// </summary>
    public bool IsBalanced()
    {
        decimal debitIQD = 0, creditIQD = 0, debitUSD = 0, creditUSD = 0, debitEUR = 0, creditEUR = 0;
        decimal debitGold24k = 0, creditGold24k = 0;

        foreach (var line in Lines)
        {
            debitIQD += line.DebitIQD;
            creditIQD += line.CreditIQD;
            debitUSD += line.DebitUSD;
            creditUSD += line.CreditUSD;
            debitEUR += line.DebitEUR;
            creditEUR += line.CreditEUR;

            var linePurity = line.Purity > 0 ? line.Purity : 875m;
            debitGold24k += GoldHelper.To24kEquivalent(line.DebitGold, linePurity);
            creditGold24k += GoldHelper.To24kEquivalent(line.CreditGold, linePurity);
        }

        debitGold24k = decimal.Round(debitGold24k, 3);
        creditGold24k = decimal.Round(creditGold24k, 3);

        return debitIQD == creditIQD && debitUSD == creditUSD && debitEUR == creditEUR && debitGold24k == creditGold24k;
    }
}
