/*
 * Backup contract with a silent run and an immediate backup that takes a reason and returns a
 * string.
 */
namespace ZalvoFen.Application.Common.Interfaces;

public interface IAutoBackupService
{
    Task ExecuteSilentBackupAsync();
    Task<string> BackupNowAsync(string reason);
}
