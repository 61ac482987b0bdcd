/*
 * Licensing contract: CPU id, activation and trial state, online checks, clock-tamper checks and
 * the current key; the async calls return a flag plus a message.
 */
namespace ZalvoFen.Wpf.Services;

public interface ILicenseService
{
    string GetCpuId();
    bool IsActivated();
    bool IsTrialActive();
    int GetRemainingTrialDays();
    Task<(bool Success, string Message)> ActivateAsync(string serialKey);
    Task<(bool IsActive, string Message)> CheckLicenseOnlineAsync();
    string GetLicenseStatusText();
    bool IsClockTampered();
    string? GetCurrentLicenseKey();
}
