/*
 * Runs first-time setup on an empty database, then signs in: setup is required until the first
 * administrator exists, the stored password differs from the typed one, and only the right
 * username with the right password succeeds.
 */
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Features.Auth;
using ZalvoFen.Application.Features.Security;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using Xunit;

namespace ZalvoFen.Tests;

public class SetupAndSignInTests
{
    [Fact]
    public async Task Empty_database_gets_its_first_administrator_who_signs_in_with_the_right_password_only()
    {
        using var app = new ProgramFixture();

        Assert.True(await app.SendAsync(new IsSetupRequiredQuery()));
        Assert.True(await app.SendAsync(new InitialSetupCommand("مدير النظام", "admin", "Admin@123")));
        Assert.False(await app.SendAsync(new IsSetupRequiredQuery()));
        // PasswordHash holds something other than the typed password.
        await using (var db = app.NewContext())
            Assert.NotEqual("Admin@123", (await db.Set<SystemUser>().SingleAsync()).PasswordHash);

        var signedIn = await app.SendAsync(new AuthenticateUserCommand("admin", "Admin@123"));
        Assert.True(signedIn.IsSuccess);
        Assert.Equal(UserRole.Admin, signedIn.Role);

        Assert.False((await app.SendAsync(new AuthenticateUserCommand("admin", "wrong"))).IsSuccess);
        Assert.False((await app.SendAsync(new AuthenticateUserCommand("nobody", "Admin@123"))).IsSuccess);
        // Once an administrator exists, setup throws UnauthorizedAccessException rather than
        // adding another.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            app.SendAsync(new InitialSetupCommand("ثان", "second", "Other@123")));
    }
}
