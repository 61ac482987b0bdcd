/*
 * Guards operations using the current IUserSession. RequireAuthenticated and RequireRole throw
 * UnauthorizedAccessException on failure, and RequireRole relies on HasRole's yes/no answer.
 */
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Enums;

namespace ZalvoFen.Infrastructure.Services;

public class AuthorizationService : IAuthorizationService
{
    private readonly IUserSession _userSession;

    public AuthorizationService(IUserSession userSession)
    {
        _userSession = userSession;
    }

    public void RequireRole(UserRole requiredRole)
    {
        if (!HasRole(requiredRole))
        {
            throw new UnauthorizedAccessException($"الصلاحية مطلوبة: {requiredRole}. صلاحيتك الحالية: {_userSession.Role?.ToString() ?? "غير مسجل"}");
        }
    }

    public void RequireAuthenticated()
    {
        // A session counts as signed in only if the flag is set and the user id is present and not
        // Guid.Empty.
        if (!_userSession.IsAuthenticated || _userSession.UserId == null || _userSession.UserId == Guid.Empty)
        {
            throw new UnauthorizedAccessException("سجّل الدخول إلى Royal ERP لمتابعة العملية.");
        }
    }

    public bool HasRole(UserRole requiredRole)
    {
        if (!_userSession.IsAuthenticated || _userSession.Role == null)
        {
            return false;
        }

        // ADMIN has access to everything
        if (_userSession.Role == UserRole.Admin)
        {
            return true;
        }

        // Specific role check
        return _userSession.Role == requiredRole;
    }
}
