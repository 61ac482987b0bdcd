namespace ZalvoFen.Wpf.Services;

// Screen-aware assistant. It answers Arabic support questions about the screen
// the cashier is currently looking at.
public interface IAiScreenAssistantService
{
    // Return an Arabic assistant answer for the supplied message, optionally
    // tailored to the given screen.
    string Answer(string userMessage, string? currentScreenKey = null);
}
