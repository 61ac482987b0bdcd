/*
 * Read-only view of the current user's id, name and admin flag.
 */
namespace ZalvoFen.Application.Common.Interfaces;

public interface ICurrentUserService
{
    string? UserId { get; }
    string? UserName { get; }
    bool IsAdmin { get; }
}
