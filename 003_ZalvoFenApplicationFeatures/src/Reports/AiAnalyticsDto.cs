namespace ZalvoFen.Application.Features.Reports;

/// <summary>
/// Alert card for the manager dashboard. The colours are derived from Type.
/// </summary>
public class AiAlertDto
{
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    
    // Types: "Info", "Warning", "Success", "Error"
    public string Type { get; set; } = "Info"; 
    
    public string Icon { get; set; } = "📌";
    /// <summary>
    /// Any Type other than Warning, Success or Error, including a misspelt one, falls back to the
    /// Info colours.
    /// </summary>
    public string BackgroundColor 
    {
        get 
        {
            return Type switch
            {
                "Warning" => "#FEF3C7",  // Light Amber
                "Success" => "#D1FAE5",  // Light Emerald
                "Error"   => "#FEE2E2",  // Light Red
                _         => "#E0F2FE"   // Default: Light Blue
            };
        }
    }

    public string TextColor
    {
        get 
        {
            return Type switch
            {
                "Warning" => "#D97706",  // Dark Amber
                "Success" => "#059669",  // Dark Emerald
                "Error"   => "#DC2626",  // Dark Red
                _         => "#0284C7"   // Default: Dark Blue
            };
        }
    }
}

public class AiAnalyticsDto
{
    public List<AiAlertDto> Alerts { get; set; } = new();
}
