using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Application.Features.Accounting;

public partial class AccountingEngine : IAccountingEngine
{
    // ====================================================================
    //  Static Cache for System Accounts
    //  Cache survives across all instances; TTL-free (accounts rarely change)
    // ====================================================================
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Guid> _accountCache = new();
    /// <summary>
    /// Initial and maximum count of one lets a single holder at a time use the cache; being static,
    /// it serialises callers across every engine instance.
    /// </summary>
    private static readonly SemaphoreSlim _accountCacheLock = new(1, 1);
}
