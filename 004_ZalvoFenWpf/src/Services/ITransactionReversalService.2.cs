namespace ZalvoFen.Wpf.Services;

/// <summary>
/// Reversal adds compensating entries and leaves the original journal entry in place.
/// </summary>
public interface ITransactionReversalService
{
    /// <summary>
    /// Reverses the accounting effects of a journal entry by creating compensating entries.
    /// </summary>
    /// <param name="journalEntryId">The ID of the JournalEntry to reverse.</param>
    /// <param name="movementDescription">The original movement type string (e.g., "CustomerSale:{uuid}").</param>
    /// <returns>True if the reversal was successful; otherwise false.</returns>
    Task<bool> ReverseAsync(Guid journalEntryId, string movementDescription);
}
