/*
 * Update contract: background or one-off checks (the update info may be null), prompting, a
 * download that reports (downloaded, total) progress and returns a string, and launching an
 * installer path before exiting.
 */
using System.Threading;

namespace ZalvoFen.Wpf.Services;

public interface IOtaUpdateService
{
    string CurrentVersion { get; }

    void StartBackgroundChecks();

    Task<OtaUpdateInfo?> CheckForUpdateAsync(CancellationToken cancellationToken = default);

    Task CheckAndPromptAsync(bool silent, CancellationToken cancellationToken = default);

    Task<string> DownloadUpdateAsync(
        OtaUpdateInfo info,
        IProgress<(long downloaded, long total)> progress,
        CancellationToken cancellationToken = default);

    void LaunchInstallerAndExit(string installerPath);
}
