namespace ZalvoFen.Wpf.Services;

public interface ILicenseService
{
    /// <summary>
    /// Read hardware-locked CPU serial from local device
    /// </summary>
    string GetCpuId();

    /// <summary>
    /// Check if application is already properly activated & registered
    /// </summary>
    bool IsActivated();

    /// <summary>
    /// Check if local clock has been back-dated by checking last_seen timestamp
    /// </summary>
    bool IsClockTampered();

    /// <summary>
    /// Check if trial version is active
    /// </summary>
    bool IsTrialActive();

    /// <summary>
    /// Get remaining days of trial period
    /// </summary>
    int GetRemainingTrialDays();

    /// <summary>
    /// Perform online activation with the given serial key
    /// </summary>
    Task<(bool Success, string Message)> ActivateAsync(string serialKey);

    /// <summary>
    /// Re-verify the license online to detect revoked licenses
    /// </summary>
    Task<(bool IsValid, string Message)> CheckLicenseOnlineAsync();

    /// <summary>
    /// Read compiled status string in Arabic
    /// </summary>
    string GetLicenseStatusText();

    /// <summary>
    /// Get the currently registered license key
    /// </summary>
    string? GetCurrentLicenseKey();
}
