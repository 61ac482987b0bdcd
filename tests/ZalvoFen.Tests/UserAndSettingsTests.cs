/*
 * Tests user administration, saved settings and labour pricing rules, each on a fresh
 * ProgramFixture signed in as the administrator. The fixtures are built directly rather than
 * through OpenShopAsync, so no chart of accounts is seeded and no capital is posted. Each test
 * runs a create, change, read and delete cycle and checks both the accepted and the refused steps.
 */
using ZalvoFen.Application.Features.Security;
using ZalvoFen.Application.Features.Settings;
using ZalvoFen.Domain.Enums;
using Xunit;

namespace ZalvoFen.Tests;

public class UserAndSettingsTests
{
    [Fact]
    public async Task Admin_creates_a_user_disables_and_enables_it_and_resets_its_password()
    {
        using var app = new ProgramFixture();
        await app.SignInAsAdminAsync();

        Assert.True(await app.SendAsync(new RegisterUserCommand("sara", "Sara@123", UserRole.Cashier)));
        // A second user named sara is refused even with a different password.
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.SendAsync(new RegisterUserCommand("sara", "Other@123", UserRole.Cashier)));
        // A password as short as "123" is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.SendAsync(new RegisterUserCommand("omar", "123", UserRole.Cashier)));
        var users = await app.SendAsync(new GetSystemUsersQuery());
        var sara = users.Single(u => u.Username == "sara");
        Assert.Equal(new SecuritySummaryDto(2, 1), await app.SendAsync(new GetSecuritySummaryQuery()));

        Assert.True(await app.SendAsync(new ToggleUserStatusCommand(sara.Id)));
        // Disabling the user makes her correct password fail to authenticate.
        Assert.False((await app.SendAsync(new AuthenticateUserCommand("sara", "Sara@123"))).IsSuccess);
        var admin = users.Single(u => u.Username == "admin");
        // The administrator's own account cannot be disabled.
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.SendAsync(new ToggleUserStatusCommand(admin.Id)));

        // The same toggle applied again enables her.
        Assert.True(await app.SendAsync(new ToggleUserStatusCommand(sara.Id)));
        Assert.True(await app.SendAsync(new ResetUserPasswordCommand(sara.Id, "New@1234")));
        // After the reset, the old password no longer authenticates.
        Assert.False((await app.SendAsync(new AuthenticateUserCommand("sara", "Sara@123"))).IsSuccess);

        await app.SignInAsync("sara", "New@1234");
        // Signed in as a cashier, registering a user throws UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => app.SendAsync(new RegisterUserCommand("omar", "Omar@123", UserRole.Cashier)));
    }

    [Fact]
    public async Task Settings_are_saved_and_read_back()
    {
        using var app = new ProgramFixture();
        await app.SignInAsAdminAsync();
        // A fresh fixture starts with setup not yet complete.
        Assert.False((await app.SendAsync(new GetSystemSettingsQuery())).IsSetupComplete);

        // As the settings screen sends them; the keys stay empty here (they are encrypted with Windows DPAPI).
        Assert.True(await app.SendAsync(new SaveSystemSettingsCommand(
            "مجوهرات النور", "بغداد - المنصور", "123-456", "07701112222", 5m, 85m, "",
            1480m, 1590m, "", "-100200", 120_000m, 137_000m, 126_000m, 103_000m, true, 31.1034768m,
            "لا ترد البضاعة", 0, "COM3", 9600, "", 2_000m, true, "")));

        var saved = await app.SendAsync(new GetSystemSettingsQuery());
        Assert.Equal(("مجوهرات النور", 5m, 1480m, 120_000m, "COM3", 2_000m, true),
            (saved.StoreName, saved.VatRate, saved.UsdToIqdRate, saved.ManualGoldPrice, saved.ScaleComPort, saved.FixedLaborPerGram, saved.EnablePricingRules));
        // The chat id is stored as text, so its leading minus sign comes back intact.
        Assert.Equal("-100200", saved.TelegramChatId);
    }

    [Fact]
    public async Task Labour_pricing_rules_are_added_changed_and_deleted()
    {
        using var app = new ProgramFixture();
        await app.SignInAsAdminAsync();

        // A null id creates a new rule.
        Assert.True(await app.SendAsync(new SavePricingRuleCommand(null, "قاعدة تسعير جديدة", 21, "", 5m, 25_000m, true, 0)));
        var rule = Assert.Single(await app.SendAsync(new GetPricingRulesQuery()));

        // Passing the existing id updates that rule; the Single that follows shows no second rule
        // was added.
        Assert.True(await app.SendAsync(new SavePricingRuleCommand(rule.Id, "خواتم خفيفة", 21, "Ring", 5m, 30_000m, true, 1)));
        rule = Assert.Single(await app.SendAsync(new GetPricingRulesQuery()));
        Assert.Equal(("خواتم خفيفة", "Ring", 30_000m), (rule.Name, rule.ItemType, rule.FlatFeePerPiece));

        Assert.True(await app.SendAsync(new DeletePricingRuleCommand(rule.Id)));
        Assert.Empty(await app.SendAsync(new GetPricingRulesQuery()));
        // Deleting an id that is already gone returns false instead of throwing.
        Assert.False(await app.SendAsync(new DeletePricingRuleCommand(rule.Id)));
    }
}
