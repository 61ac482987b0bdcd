/*
 * Register day state: a session id, a closed flag, refresh, mark-closed and a block check.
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
