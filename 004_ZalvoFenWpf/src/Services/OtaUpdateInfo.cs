using System.Text.Json.Serialization;

namespace ZalvoFen.Wpf.Services;

/// <summary>
/// Response shape of the OTA <c>check_updates.php</c> endpoint, e.g.
/// <pre>{ "success": true, "product_id": "dravovex", "current_version": "1.7.5",
///   "release_notes": "...", "download_url": "download.php?product=dravovex", "has_file": true }</pre>
/// </summary>
public sealed class OtaUpdateInfo
{
    /// <summary>
    /// A false value means the remaining fields are not to be relied on.
    /// </summary>
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("product_id")]
    public string? ProductId { get; set; }

    [JsonPropertyName("product_title")]
    public string? ProductTitle { get; set; }

    [JsonPropertyName("current_version")]
    public string? CurrentVersion { get; set; }

    [JsonPropertyName("release_notes")]
    public string? ReleaseNotes { get; set; }

    /// <summary>Absolute or relative download URL pointing at the product installer/package.</summary>
    [JsonPropertyName("download_url")]
    public string? DownloadUrl { get; set; }

    /// <summary>
    /// This defaults to 0 when the reply omits it.
    /// </summary>
    [JsonPropertyName("file_size_bytes")]
    public long FileSizeBytes { get; set; }

    [JsonPropertyName("file_size_formatted")]
    public string? FileSizeFormatted { get; set; }

    /// <summary>
    /// Set to false when no downloadable package exists, even if a version is reported.
    /// </summary>
    [JsonPropertyName("has_file")]
    public bool HasFile { get; set; }
}
