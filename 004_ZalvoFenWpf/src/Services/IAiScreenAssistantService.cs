/*
 * Answers a user message, optionally given the current screen's key.
 */
namespace ZalvoFen.Wpf.Services;

public interface IAiScreenAssistantService
{
    string Answer(string userMessage, string? currentScreenKey = null);
}
