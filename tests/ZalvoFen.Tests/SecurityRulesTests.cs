/*
 * Checks role rules as the user session changes: with no session every check throws, a cashier
 * fails the Admin check, an admin passes other roles, and ending the session removes every role.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Enums;
using Xunit;

namespace ZalvoFen.Tests;

public class SecurityRulesTests
{
    [Fact]
    public void Role_checks_follow_the_session_where_admin_passes_every_role_and_no_session_passes_none()
    {
        using var app = new ProgramFixture();
        var auth = app.Services.GetRequiredService<IAuthorizationService>();
        var session = app.Services.GetRequiredService<IUserSession>();

        Assert.Throws<UnauthorizedAccessException>(() => auth.RequireAuthenticated());
        Assert.Throws<UnauthorizedAccessException>(() => auth.RequireRole(UserRole.Cashier));

        session.StartSession(Guid.NewGuid(), "cashier", UserRole.Cashier);
        auth.RequireRole(UserRole.Cashier);
        Assert.Throws<UnauthorizedAccessException>(() => auth.RequireRole(UserRole.Admin));

        // A new session replaces the cashier; as admin, the VaultManager and Accountant checks
        // pass without throwing.
        session.StartSession(Guid.NewGuid(), "admin", UserRole.Admin);
        auth.RequireRole(UserRole.VaultManager);
        auth.RequireRole(UserRole.Accountant);

        // After EndSession even the Admin check reports false.
        session.EndSession();
        Assert.False(auth.HasRole(UserRole.Admin));
    }
}
