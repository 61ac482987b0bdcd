/*
 * Holds one chat entry's sender and text, plus flags for AI-authored and pending messages.
 */
namespace ZalvoFen.Wpf.ViewModels;

public class ChatMessage
{
    public string Sender { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public bool IsAi { get; set; }
    public bool IsThinking { get; set; }
}
