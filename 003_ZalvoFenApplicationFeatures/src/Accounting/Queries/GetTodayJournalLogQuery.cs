/*
 * Declares a MediatR request carrying a list of source names and a gold-only flag, answered by a
 * list of log items. Each item holds one entry's amounts and reversal state, and derives its
 * interface labels from them.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Accounting.Queries;

public record GetTodayJournalLogQuery(
    IReadOnlyList<string> Sources,
    bool GoldOnly = false
) : IRequest<List<JournalLogItemDto>>;

public class JournalLogItemDto
{
    public Guid JournalEntryId { get; set; }
    public string EntryNumber { get; set; } = string.Empty;
    public DateTime EntryDate { get; set; }
    public string ReferenceNumber { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;

    public decimal AmountIQD { get; set; }
    public decimal AmountUSD { get; set; }
    public decimal AmountGold { get; set; }
    public int Karat { get; set; }

    // حالة القيد
    public bool IsReversal { get; set; }   // هذا القيد يعكس قيداً آخر
    public bool IsReversed { get; set; }   // هذا القيد تم عكسه
    /// <summary>
    /// Only an entry that neither reverses another nor has been reversed itself may be reversed.
    /// </summary>
    public bool CanReverse => !IsReversal && !IsReversed;

    // عرض مختصر للواجهة
    public string TypeDisplay
    {
        get
        {
            // The reversal label takes precedence over the source mapping, and an unmapped source
            // is shown as its raw text.
            if (IsReversal) return "قيد عكسي";
            return Source switch
            {
                "Deposit" => "إيداع",
                "Withdrawal" => "سحب",
                "OpeningBalance" => "إدخال ذهب",
                _ => Source,
            };
        }
    }

    public string AmountDisplay
    {
        get
        {
            var parts = new List<string>();
            // Only nonzero amounts are shown, in the order IQD, USD, gold, joined by " | ". IQD
            // has no decimals, and the karat suffix appears only when Karat is positive. For
            // example, IQD 1500000 and gold 2.5 at karat 21 give "1,500,000 د.ع | 2.50 غ (عيار
            // 21)" under comma grouping. All zero amounts give an empty string.
            if (AmountIQD != 0) parts.Add($"{AmountIQD:N0} د.ع");
            if (AmountUSD != 0) parts.Add($"{AmountUSD:N2} $");
            if (AmountGold != 0) parts.Add($"{AmountGold:N2} غ{(Karat > 0 ? $" (عيار {Karat})" : "")}");
            return string.Join(" | ", parts);
        }
    }

    /// <summary>
    /// A reversal entry shows as reversal even if it is also flagged reversed.
    /// </summary>
    public string StatusDisplay =>
        IsReversal ? "عكس" :
        IsReversed ? "ملغاة" :
        "فعالة";
}
