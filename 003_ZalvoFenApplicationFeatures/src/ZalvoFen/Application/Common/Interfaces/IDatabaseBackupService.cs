/*
 * Backs up the named database over the given connection into an optional directory, cancellably,
 * and returns a string.
 */
using System.Data.Common;

namespace ZalvoFen.Application.Common.Interfaces;

public interface IDatabaseBackupService
{
    Task<string> CreateVerifiedBackupAsync(
        DbConnection connection,
        string dbName,
        string? backupDirectory = null,
        CancellationToken cancellationToken = default);
}
