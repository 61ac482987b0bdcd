using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using Microsoft.Extensions.Configuration;
using ZalvoFen.Wpf.Helpers;
using ZalvoFen.Wpf.Views.Windows;

namespace ZalvoFen.Wpf.Services;

/// <summary>
/// Asks the update server whose address is the setting UpdateSettings:ServerUrl
/// (<c>check_updates.php?product=dravovex</c>, answered with an <see cref="OtaUpdateInfo"/>) whether
/// a newer version than this program's has a package; if so the update window offers it, downloads
/// it to the temporary folder and starts it. No address set: no check.
/// </summary>
public class OtaUpdateService : IOtaUpdateService
{
    private const string ProductId = "dravovex";

    /// <summary>The first background check waits this long after start-up, then repeats at the interval.</summary>
    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly string? _serverUrl;
    private int _backgroundStarted;
    private int _prompting;
    // The version a background check already offered; later background checks do not offer it again.
    private string? _offeredVersion;

    public OtaUpdateService(IConfiguration configuration)
    {
        _serverUrl = configuration["UpdateSettings:ServerUrl"];
    }

    public string CurrentVersion => typeof(OtaUpdateService).Assembly.GetName().Version!.ToString(3);

    public void StartBackgroundChecks()
    {
        // The exchange makes the loop start at most once, even with concurrent calls. With no
        // server address it never starts, because the address cannot change afterwards.
        if (string.IsNullOrWhiteSpace(_serverUrl) || Interlocked.Exchange(ref _backgroundStarted, 1) == 1)
            return;

        // The loop runs off the UI thread. Anything CheckAndPromptAsync shows goes through the
        // dispatcher.
        _ = Task.Run(async () =>
        {
            await Task.Delay(FirstCheckDelay);
            using var timer = new PeriodicTimer(CheckInterval);
            do
            {
                // True keeps failures and "already up to date" quiet, and skips a version that was
                // already offered.
                await CheckAndPromptAsync(true);
            }
            while (await timer.WaitForNextTickAsync());
        });
    }

    public async Task<OtaUpdateInfo?> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_serverUrl))
            return null;

        // This throws on network failure, on the 30-second timeout, on an error status and on
        // malformed JSON. CheckAndPromptAsync catches all of these.
        return await Http.GetFromJsonAsync<OtaUpdateInfo>(ResolveUrl($"check_updates.php?product={ProductId}"), cancellationToken);
    }

    public async Task CheckAndPromptAsync(bool silent, CancellationToken cancellationToken = default)
    {
        OtaUpdateInfo? info;
        try
        {
            info = await CheckForUpdateAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            UserErrorMessages.Log(ex, "OtaUpdate.Check");
            if (!silent)
                ShowMessage("تعذر الاتصال بخادم التحديثات. حاول لاحقاً.", MessageBoxImage.Warning);
            return;
        }

        // Null here also covers a body that is the JSON literal null.
        if (info == null || !info.Success)
        {
            if (!silent)
                ShowMessage(string.IsNullOrWhiteSpace(_serverUrl)
                    ? "لم يتم إعداد عنوان خادم التحديثات (UpdateSettings:ServerUrl)."
                    : "لم يُرجع خادم التحديثات معلومات عن الإصدار.", MessageBoxImage.Warning);
            return;
        }

        // A version that does not parse, on either side, counts as not newer. Versions compare by
        // number, so 1.4.10 is newer than 1.4.9.
        if (!IsNewer(info.CurrentVersion) || !info.HasFile || string.IsNullOrWhiteSpace(info.DownloadUrl))
        {
            if (!silent)
                ShowMessage($"أنت تستخدم أحدث إصدار ({CurrentVersion}).", MessageBoxImage.Information);
            return;
        }

        // A manual check still offers a version that a background check already offered.
        if (silent && info.CurrentVersion == _offeredVersion)
            return;

        // One update window at a time, whether opened by the background check or the settings button.
        if (Interlocked.Exchange(ref _prompting, 1) == 1)
            return;
        try
        {
            // This is recorded even if the user declines, so later background checks stay quiet
            // about that version.
            _offeredVersion = info.CurrentVersion;
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var window = new UpdateWindow(this, info);
                var owner = System.Windows.Application.Current.MainWindow;
                // A main window that is not visible is not set as the owner.
                if (owner != null && owner.IsVisible)
                    window.Owner = owner;
                // The await completes only when the dialog closes, so _prompting stays set while
                // the window is open.
                window.ShowDialog();
            });
        }
        finally
        {
            Interlocked.Exchange(ref _prompting, 0);
        }
    }

    public async Task<string> DownloadUpdateAsync(OtaUpdateInfo info, IProgress<(long downloaded, long total)> progress, CancellationToken cancellationToken = default)
    {
        var url = ResolveUrl(info.DownloadUrl!);
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        // The total is 0 when there is neither a Content-Length nor an announced size.
        var total = response.Content.Headers.ContentLength ?? info.FileSizeBytes;
        var fileName = response.Content.Headers.ContentDisposition?.FileNameStar
                       ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"');
        // A script name, or a name with no extension, is not taken as the package name. The
        // fallbacks are the URL's file name, then a name built from the version. For example,
        // download.php?id=3 without Content-Disposition becomes DravoVex-Setup-1.5.0.exe.
        if (string.IsNullOrWhiteSpace(fileName) || Path.GetExtension(fileName) is "" or ".php")
            fileName = Path.GetFileName(url.LocalPath);
        if (Path.GetExtension(fileName) is "" or ".php")
            fileName = $"DravoVex-Setup-{info.CurrentVersion}.exe";

        var folder = Path.Combine(Path.GetTempPath(), "DravoVex-Update");
        Directory.CreateDirectory(folder);
        // Path.GetFileName drops any directory part in the header's name, so the file lands in the
        // update folder.
        var path = Path.Combine(folder, Path.GetFileName(fileName));

        long received = 0;
        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var target = File.Create(path))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                received += read;
                progress?.Report((received, total));
            }
        }

        // A package of another size than the server announced is not started.
        if (info.FileSizeBytes > 0 && received != info.FileSizeBytes)
        {
            File.Delete(path);
            throw new InvalidOperationException($"حجم الملف الذي تم تحميله ({received} بايت) لا يطابق الحجم المعلن ({info.FileSizeBytes} بايت).");
        }

        return path;
    }

    public void LaunchInstallerAndExit(string installerPath)
    {
        // The shell starts the package through its file association.
        Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
        // The program shuts down without waiting for the installer.
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>An absolute address as given; a relative one is taken under the server's address.</summary>
    private Uri ResolveUrl(string url) => new(new Uri(_serverUrl!.TrimEnd('/') + "/"), url);

    private bool IsNewer(string? serverVersion) =>
        Version.TryParse(serverVersion, out var offered) && Version.TryParse(CurrentVersion, out var current) && offered > current;

    private static void ShowMessage(string message, MessageBoxImage image) =>
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
            MessageBox.Show(message, "التحديثات", MessageBoxButton.OK, image));
}
