namespace ZalvoFen.Wpf.Services;

// Tracks which screen the user is currently looking at, so the assistant can
// answer in screen-aware mode. The key is a stable identifier supplied by the
// screen itself, e.g. "Invoice", "Vault", "Settings", "Repair".
public interface ICurrentScreenService
{
    /// <summary>
    /// Identifies the active screen; keys are supplied by screens themselves.
    /// </summary>
    string CurrentScreenKey { get; }
    void SetCurrentScreen(string key);
}
