/*
 * Update contract. Checks yield optional update info, and the download reports byte progress and
 * returns a string. LaunchInstallerAndExit takes such a string as its installer path.
 */
namespace ZalvoFen.Wpf.Services;

public interface IOtaUpdateService
{
    string CurrentVersion { get; }
    void StartBackgroundChecks();
    Task<OtaUpdateInfo?> CheckForUpdateAsync(CancellationToken cancellationToken = default);
    Task CheckAndPromptAsync(bool silent, CancellationToken cancellationToken = default);
    Task<string> DownloadUpdateAsync(OtaUpdateInfo info, IProgress<(long BytesReceived, long TotalBytes)>? progress, CancellationToken cancellationToken = default);
    void LaunchInstallerAndExit(string installerPath);
}
