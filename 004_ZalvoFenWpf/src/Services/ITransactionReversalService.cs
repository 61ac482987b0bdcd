namespace ZalvoFen.Wpf.Services;

/// <summary>Posts an immutable reversing journal entry without physically deleting the original entry/lines.</summary>
public interface ITransactionReversalService
{
    /// <summary>
    /// The bool reports whether the reversing entry was posted; movementDescription labels it.
    /// </summary>
    Task<bool> ReverseAsync(Guid journalEntryId, string movementDescription);
}
