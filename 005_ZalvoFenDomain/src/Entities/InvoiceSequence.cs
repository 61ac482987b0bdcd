using ZalvoFen.Domain.Common;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZalvoFen.Domain.Entities;

/// <summary>
/// تسلسل الفاتورة اليومي - يضمن عدم وجود أرقام مكررة
/// Daily invoice sequence - ensures no duplicate invoice numbers
/// </summary>
public class InvoiceSequence : BaseEntity
{
    /// <summary>
    /// The lock is static, so every sequence instance in the process shares it and number
    /// generation is serialised across all prefixes and days.
    /// </summary>
    [NotMapped]
    private static readonly object _globalLock = new object();

    private InvoiceSequence() { } // For EF Core

    public string Prefix { get; private set; } = null!;
    public string DateKey { get; private set; } = null!;
    public int LastNumber { get; private set; }

    public InvoiceSequence(string prefix, string dateKey)
    {
        Prefix = prefix;
        DateKey = dateKey;
        LastNumber = 0;
    }

    /// <summary>
    /// Get next invoice number (thread-safe)
    /// </summary>
    public string GetNextNumber()
    {
        // The lock only guards this process in memory; the stored LastNumber is not protected by
        // it.
        lock (_globalLock)
        {
            LastNumber++;
            UpdatedAt = DateTime.UtcNow;
            // Numbers are zero-padded to four digits, e.g. prefix "INV" and key "20240101" give
            // "INV-20240101-0007"; past 9999 the number just gets wider.
            return $"{Prefix}-{DateKey}-{LastNumber:D4}";
        }
    }
}
