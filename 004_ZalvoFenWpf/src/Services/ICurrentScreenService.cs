/*
 * Holds the current screen's key, which SetCurrentScreen replaces.
 */
namespace ZalvoFen.Wpf.Services;

public interface ICurrentScreenService
{
    string CurrentScreenKey { get; }
    void SetCurrentScreen(string key);
}
