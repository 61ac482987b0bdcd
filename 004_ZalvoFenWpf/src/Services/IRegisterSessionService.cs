/*
 * Tracks the register session id and whether the day is closed.
 */
namespace ZalvoFen.Wpf.Services;

public interface IRegisterSessionService
{
    bool IsDayClosed { get; }
    Guid SessionId { get; }
    Task RefreshAsync();
    void MarkDayClosed();
    bool BlockIfClosed();
}
