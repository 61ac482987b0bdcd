using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Application.Common.Interfaces;

public interface IAuthorizationService
{
    /// <summary>
    /// Verifies before any sensitive action. Throws UnauthorizedAccessException if not authenticated.
    /// </summary>
    void RequireAuthenticated();

    /// <summary>
    /// Verifies before any sensitive action. Throws UnauthorizedAccessException if role does not meet minimum.
    /// For Manager-level, ALSO requires Admin (Admin inherits all Manager permissions, but the inverse is not true).
    /// </summary>
    void RequireRole(UserRole requiredRole);

    /// <summary>
    /// Returns true if the current user's role meets or exceeds the required role level.
    /// For Manager-level, ALSO requires Admin (Admin inherits all Manager permissions).
    /// </summary>
    bool HasRole(UserRole requiredRole);
}
