using ZalvoFen.Domain.Common;

namespace ZalvoFen.Domain.Entities;

/// <summary>
/// القيد المحاسبي الأصلي للفاتورة المدمج في صفّها.
/// تخصيص دفعة النقدية أصل ثانٍ وغير قابل للتحرير: DebitIQD + JournalLine.
/// </summary>
public class InvoicePaymentAllocation : BaseEntity
{
    public Guid InvoiceId { get; private set; }
    public Guid JournalEntryId { get; private set; }
    public Guid CustomerId { get; private set; }
    public decimal Amount { get; private set; }

    /// <summary>
    /// Empty for the invoice's primary currency effect; an explicit reference
    /// for a payment (changing it would break payment edit identity).
    /// </summary>
    public string PaymentReference { get; private set; } = string.Empty;

    private InvoicePaymentAllocation() { } // For EF Core

    public InvoicePaymentAllocation(
        Guid invoiceId,
        Guid journalEntryId,
        Guid customerId,
        string paymentReference,
        decimal amount)
    {
        // Zero is refused on creation; only ReduceAmount can bring the amount down to zero.
        if (amount <= 0)
            throw new ArgumentException("Allocation amount must be positive.", nameof(amount));
        InvoiceId = invoiceId;
        JournalEntryId = journalEntryId;
        CustomerId = customerId;
        // A null reference becomes empty, which marks the invoice's primary currency effect.
        PaymentReference = paymentReference ?? string.Empty;
        Amount = amount;
    }

    /// <summary>
    /// Lowers the net effect as the customer pays it back to remove a line.
    /// Never changes identity; the row itself remains as a history.
    /// </summary>
    public void ReduceAmount(decimal amountToReduce)
    {
        if (amountToReduce < 0)
            throw new ArgumentException("Amount to reduce must be non-negative.", nameof(amountToReduce));
        // Reducing by more than the remaining amount clamps at zero. Example: 100 reduced by 150
        // gives 0, not -50.
        Amount = Math.Max(0m, Amount - amountToReduce);
        UpdatedAt = DateTime.UtcNow;
    }
}
