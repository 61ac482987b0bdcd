using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Application.Common.Interfaces;

/// <summary>
/// Provides access to the currently authenticated user's session identity and role.
/// This is the single source of truth for authorization decisions across all handlers.
/// </summary>
public interface IUserSession
{
    Guid? UserId { get; }
    string? Username { get; }
    UserRole? Role { get; }
    bool IsAuthenticated { get; }

    /// <summary>
    /// Initializes the session after a successful login. Called by the login handler only.
    /// </summary>
    void StartSession(Guid userId, string username, UserRole role);

    /// <summary>
    /// Clears the session on logout or user switch.
    /// </summary>
    void EndSession();
}
