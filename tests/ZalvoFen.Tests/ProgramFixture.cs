using MediatR;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ZalvoFen.Application;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Security;
using ZalvoFen.Infrastructure;
using ZalvoFen.Persistence;
using ZalvoFen.Persistence.Data;

namespace ZalvoFen.Tests;

/// <summary>
/// The program's own service collection (AddApplication, AddPersistence, AddInfrastructure) over
/// SQLite in memory, the tests' stand-in for SQL Server: only the DbContext options are swapped, and
/// the schema is created from the model. One fresh database per instance.
/// </summary>
public sealed class ProgramFixture : IDisposable
{
    private readonly SqliteConnection _connection = new("DataSource=:memory:");

    public ServiceProvider Services { get; }

    public ProgramFixture(IDictionary<string, string?>? settings = null)
    {
        _connection.Open();
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings ?? new Dictionary<string, string?>()).Build();

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddApplication();
        services.AddPersistence("Server=(local);Database=ZalvoFen;Trusted_Connection=True", "test");
        services.AddInfrastructure(configuration);
        // In the program the WPF layer registers this one; it holds the signed-in user.
        services.AddSingleton<ICurrentUserService, TestCurrentUser>();

        services.RemoveAll<IDbContextFactory<ZalvoFenDbContext>>();
        services.RemoveAll<DbContextOptions<ZalvoFenDbContext>>();
        services.RemoveAll<IDbContextOptionsConfiguration<ZalvoFenDbContext>>();
        services.AddDbContextFactory<ZalvoFenDbContext>(options => options.UseSqlite(_connection));

        Services = services.BuildServiceProvider();

        using var context = Services.GetRequiredService<IDbContextFactory<ZalvoFenDbContext>>().CreateDbContext();
        var script = context.Database.GenerateCreateScript()
            .Replace("\"RowVersion\" BLOB NOT NULL", "\"RowVersion\" BLOB NOT NULL DEFAULT (randomblob(8))");
        context.Database.ExecuteSqlRaw(script);
    }

    public async Task<T> SendAsync<T>(IRequest<T> request)
    {
        using var scope = Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IMediator>().Send(request);
    }

    public ZalvoFenDbContext NewContext() =>
        Services.GetRequiredService<IDbContextFactory<ZalvoFenDbContext>>().CreateDbContext();

    /// <summary>Seeds the chart of accounts as the program's database set-up does.</summary>
    public async Task SeedChartOfAccountsAsync()
    {
        await using var context = NewContext();
        await AccountingSeeder.SeedChartOfAccountsAsync(context);
        // The engine caches account ids per process; this database's chart has new ids.
        ZalvoFen.Application.Features.Accounting.AccountingEngine.ClearAccountCache();
    }

    /// <summary>
    /// The program's first start: the first administrator, then the sign-in that the login screen
    /// performs (authenticate, then open the session).
    /// </summary>
    public async Task SignInAsAdminAsync()
    {
        await SendAsync(new ZalvoFen.Application.Features.Auth.InitialSetupCommand("مدير النظام", "admin", "Admin@123"));
        await SignInAsync("admin", "Admin@123");
    }

    public async Task SignInAsync(string username, string password)
    {
        var result = await SendAsync(new AuthenticateUserCommand(username, password));
        if (!result.IsSuccess) throw new InvalidOperationException(result.ErrorMessage);
        Services.GetRequiredService<IUserSession>().StartSession(result.UserId, result.Username, result.Role);
        var user = (TestCurrentUser)Services.GetRequiredService<ICurrentUserService>();
        user.UserId = result.UserId.ToString();
        user.UserName = result.Username;
        user.IsAdmin = result.Role == ZalvoFen.Domain.Enums.UserRole.Admin;
    }

    public void Dispose()
    {
        Services.Dispose();
        _connection.Dispose();
    }

    /// <summary>For requests with no result (IRequest), in a fresh DI scope like SendAsync.</summary>
    public async Task SendAsync(IRequest request)
    {
        using var scope = Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IMediator>().Send(request);
    }

    private sealed class TestCurrentUser : ICurrentUserService
    {
        public string? UserId { get; set; }
        public string? UserName { get; set; }
        public bool IsAdmin { get; set; }
    }
}
