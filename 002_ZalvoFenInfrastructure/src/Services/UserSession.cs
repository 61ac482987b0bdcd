using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Infrastructure.Services;

public class UserSession : IUserSession
{
    public Guid? UserId { get; private set; }
    public string? Username { get; private set; }
    public UserRole? Role { get; private set; }

    /// <summary>
    /// Authentication depends only on UserId; Username and Role are set and cleared alongside it,
    /// so all three are either present or null together.
    /// </summary>
    public bool IsAuthenticated => UserId.HasValue;

    // These methods allow us to set the state when someone logs in, 
    // or clear it when they log out.
    public void StartSession(Guid userId, string username, UserRole role)
    {
        UserId = userId;
        Username = username;
        Role = role;
    }

    public void EndSession()
    {
        // Clearing the id is what flips IsAuthenticated to false; calling this with no session
        // open just leaves everything null.
        UserId = null;
        Username = null;
        Role = null;
    }
}
