using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using ZalvoFen.Wpf.Helpers;

namespace ZalvoFen.Wpf.Services;

/// <summary>
/// The trial runs on this machine: its first-run date and the last time seen are kept in the
/// user's roaming AppData (DPAPI-protected), and a clock set back before the last time seen counts as
/// tampering. Activating a key, or re-checking an activated one, asks the licence server whose
/// address is the setting LicenseSettings:ServerUrl; only the server's yes activates.
/// </summary>
public class LicenseService : ILicenseService
{
    /// <summary>Length of the trial, counted from the first run on this Windows account.</summary>
    public const int TrialDays = 14;

    /// <summary>An activated copy that cannot reach the server stays activated this long after its last confirmation.</summary>
    public const int OfflineGraceDays = 7;

    /// <summary>A clock this far behind the last time seen is taken as set back, not as drift.</summary>
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(10);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly string? _serverUrl;
    private readonly string _statePath;
    private readonly object _gate = new();
    private LicenseState? _state;

    public LicenseService(IConfiguration configuration)
    {
        _serverUrl = configuration["LicenseSettings:ServerUrl"];
        // Not under the data root, which the ROYALERP_DATA_ROOT variable can move (a fresh trial).
        _statePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RoyalERP", "license.dat");
    }

    public string GetCpuId()
    {
        // The processor's identity plus this Windows installation's id, hashed into a short code.
        using var cpu = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
        using var crypto = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var source = $"{cpu?.GetValue("Identifier")}|{cpu?.GetValue("ProcessorNameString")}|{crypto?.GetValue("MachineGuid")}";
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
        return string.Join("-", Enumerable.Range(0, 4).Select(i => hash.Substring(i * 4, 4)));
    }

    public bool IsActivated()
    {
        var state = LoadState();
        return !string.IsNullOrEmpty(state.LicenseKey) && state.ActivatedHardwareId == GetCpuId() && !IsClockTampered();
    }

    public bool IsClockTampered()
    {
        var state = LoadState();
        var now = DateTime.UtcNow;
        if (now + ClockTolerance < state.LastSeenUtc) return true;
        if (now > state.LastSeenUtc)
        {
            state.LastSeenUtc = now;
            SaveState(state);
        }
        return false;
    }

    public bool IsTrialActive() => !IsClockTampered() && GetRemainingTrialDays() > 0;

    public int GetRemainingTrialDays()
    {
        var left = TrialDays - (DateTime.UtcNow - LoadState().FirstRunUtc).TotalDays;
        return left <= 0 ? 0 : (int)Math.Ceiling(left);
    }

    public async Task<(bool Success, string Message)> ActivateAsync(string serialKey)
    {
        if (string.IsNullOrWhiteSpace(_serverUrl))
            return (false, "لم يتم إعداد عنوان خادم الترخيص (LicenseSettings:ServerUrl).");

        var (accepted, message) = await AskServerAsync("api/licenses/activate", serialKey);
        if (!accepted)
            return (false, message ?? "رفض خادم الترخيص مفتاح التفعيل.");

        var state = LoadState();
        state.LicenseKey = serialKey;
        state.ActivatedHardwareId = GetCpuId();
        state.LastVerifiedUtc = DateTime.UtcNow;
        SaveState(state);
        return (true, message ?? "تم تفعيل البرنامج بنجاح.");
    }

    public async Task<(bool IsActive, string Message)> CheckLicenseOnlineAsync()
    {
        var state = LoadState();
        if (string.IsNullOrEmpty(state.LicenseKey))
            return (false, "لا يوجد مفتاح تفعيل مسجل.");
        if (string.IsNullOrWhiteSpace(_serverUrl))
            return (false, "لم يتم إعداد عنوان خادم الترخيص (LicenseSettings:ServerUrl).");

        try
        {
            var (valid, message) = await AskServerAsync("api/licenses/verify", state.LicenseKey);
            if (valid)
            {
                state.LastVerifiedUtc = DateTime.UtcNow;
                SaveState(state);
                return (true, message ?? "الترخيص فعال.");
            }

            // The server no longer knows this key for this machine: the activation is withdrawn.
            state.LicenseKey = null;
            state.ActivatedHardwareId = null;
            SaveState(state);
            return (false, message ?? "رفض خادم الترخيص المفتاح المسجل.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            if (DateTime.UtcNow - state.LastVerifiedUtc < TimeSpan.FromDays(OfflineGraceDays))
                return (true, "تعذر الاتصال بخادم الترخيص؛ يبقى التفعيل قائماً مؤقتاً.");
            return (false, $"تعذر الاتصال بخادم الترخيص منذ أكثر من {OfflineGraceDays} أيام.");
        }
    }

    public string GetLicenseStatusText()
    {
        if (IsClockTampered()) return "تنبيه: تم التلاعب بساعة النظام";
        if (IsActivated()) return "نسخة مفعلة";
        var days = GetRemainingTrialDays();
        return days > 0 ? $"نسخة تجريبية - متبقي {days} يوم" : "انتهت الفترة التجريبية - النسخة غير مفعلة";
    }

    public string? GetCurrentLicenseKey() => LoadState().LicenseKey;

    /// <summary>
    /// Posts the key and this machine's id; true only when the server answers with success or valid set.
    /// Activation maps connection failures to a refusal; the re-check lets them through to its caller.
    /// </summary>
    private async Task<(bool Accepted, string? Message)> AskServerAsync(string path, string licenseKey)
    {
        var url = new Uri(new Uri(_serverUrl!.TrimEnd('/') + "/"), path);
        try
        {
            using var response = await Http.PostAsJsonAsync(url, new { licenseKey, hardwareId = GetCpuId() });
            var answer = await ReadAnswerAsync(response);
            var accepted = response.IsSuccessStatusCode && answer is { } a &&
                           ((a.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True) ||
                            (a.TryGetProperty("valid", out var v) && v.ValueKind == JsonValueKind.True));
            string? message = answer is { } m && m.TryGetProperty("message", out var text) && text.ValueKind == JsonValueKind.String ? text.GetString() : null;
            return (accepted, message);
        }
        catch (Exception ex) when (path.EndsWith("activate") && ex is HttpRequestException or TaskCanceledException)
        {
            return (false, "حدث خطأ أثناء الاتصال بخادم التفعيل.");
        }
    }

    private static async Task<JsonElement?> ReadAnswerAsync(HttpResponseMessage response)
    {
        try
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private LicenseState LoadState()
    {
        lock (_gate)
        {
            if (_state != null) return _state;
            if (!File.Exists(_statePath))
            {
                // First run on this account: the trial starts now.
                var now = DateTime.UtcNow;
                _state = new LicenseState { FirstRunUtc = now, LastSeenUtc = now };
                SaveState(_state);
                return _state;
            }

            try
            {
                var text = File.ReadAllText(_statePath);
                var json = text.StartsWith("DPAPI:") ? ConfigurationProtector.Decrypt(text) : string.Empty;
                _state = JsonSerializer.Deserialize<LicenseState>(json) ?? throw new JsonException();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // A file that cannot be read back as written gives no trial and no activation.
                _state = new LicenseState { FirstRunUtc = DateTime.MinValue, LastSeenUtc = DateTime.UtcNow };
            }
            return _state;
        }
    }

    private void SaveState(LicenseState state)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
            File.WriteAllText(_statePath, ConfigurationProtector.Encrypt(JsonSerializer.Serialize(state)));
        }
    }

    private sealed class LicenseState
    {
        public DateTime FirstRunUtc { get; set; }
        public DateTime LastSeenUtc { get; set; }
        public string? LicenseKey { get; set; }
        public string? ActivatedHardwareId { get; set; }
        public DateTime LastVerifiedUtc { get; set; }
    }
}
