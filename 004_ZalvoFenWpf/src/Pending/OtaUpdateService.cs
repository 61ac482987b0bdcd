// PENDING (issue 10): placeholder until the real implementation lands.
namespace ZalvoFen.Wpf.Services;

public class OtaUpdateService : IOtaUpdateService
{
    public string CurrentVersion => throw new NotImplementedException("issue 10");

    public void StartBackgroundChecks() => throw new NotImplementedException("issue 10");

    public Task<OtaUpdateInfo?> CheckForUpdateAsync(CancellationToken cancellationToken = default)
        => throw new NotImplementedException("issue 10");

    public Task CheckAndPromptAsync(bool silent, CancellationToken cancellationToken = default)
        => throw new NotImplementedException("issue 10");

    public Task<string> DownloadUpdateAsync(OtaUpdateInfo info, IProgress<(long downloaded, long total)> progress, CancellationToken cancellationToken = default)
        => throw new NotImplementedException("issue 10");

    public void LaunchInstallerAndExit(string installerPath) => throw new NotImplementedException("issue 10");
}
