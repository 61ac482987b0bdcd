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

        session.StartSession(Guid.NewGuid(), "admin", UserRole.Admin);
        auth.RequireRole(UserRole.VaultManager);
        auth.RequireRole(UserRole.Accountant);

        session.EndSession();
        Assert.False(auth.HasRole(UserRole.Admin));
    }

    [Fact]
    public void Passwords_are_stored_hashed_and_verify_only_when_exact()
    {
        using var app = new ProgramFixture();
        var hasher = app.Services.GetRequiredService<IPasswordHasher>();

        var hash = hasher.HashPassword("Secret#1");
        Assert.NotEqual("Secret#1", hash);
        Assert.True(hasher.VerifyPassword("Secret#1", hash));
        Assert.False(hasher.VerifyPassword("secret#1", hash));
    }
}
