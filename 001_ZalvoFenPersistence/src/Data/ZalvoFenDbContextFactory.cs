using ZalvoFen.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Configuration;

namespace ZalvoFen.Persistence.Data;

/// <summary>
/// EF Core Migrations Add-Migration komutları için design-time DbContext factory.
/// Bu dosya yalnızca `dotnet ef migrations add` / `dotnet ef database update` gibi design-time araçları içindir.
/// 
/// Connection string kaynağı: src/ZalvoFen.Wpf/appsettings.json (DefaultConnection).
/// </summary>
public class ZalvoFenDbContextFactory : IDesignTimeDbContextFactory<ZalvoFenDbContext>
{
    /// <summary>
    /// Called by the dotnet ef tooling, never by the running app; args come from the tooling and
    /// are not read here.
    /// </summary>
    public ZalvoFenDbContext CreateDbContext(string[] args)
    {
        // Connection string kaynağı: appsettings.json (cwd-relative — `dotnet ef` çağrılarında
        // repo kökünden çalıştırılması beklenir, örn. `dotnet ef migrations add ...` repo kökünde).
        var configuration = new ConfigurationBuilder()
            .SetBasePath(Directory.GetCurrentDirectory())
            .AddJsonFile("src/ZalvoFen.Wpf/appsettings.json", optional: true)
            .AddJsonFile("appsettings.json", optional: true)
            .Build();

        // Both JSON files are optional, so a missing file yields a null connection string; the
        // later root appsettings.json overrides the Wpf one when both define DefaultConnection.
        var optionsBuilder = new DbContextOptionsBuilder<ZalvoFenDbContext>();
        var connectionString = configuration.GetConnectionString("DefaultConnection");
        optionsBuilder.UseSqlServer(connectionString);

        return new ZalvoFenDbContext(
            optionsBuilder.Options,
            new DesignTimeCurrentUserService());
    }

    /// <summary>
    /// Design-time çağrılarda aktif kullanıcı yok — basit stub.
    /// </summary>
    private sealed class DesignTimeCurrentUserService : ICurrentUserService
    {
        /// <summary>
        /// Fixed values stand in for a signed-in user; IsAdmin is true so the context is built with
        /// an administrator identity.
        /// </summary>
        public string UserId => "Design-Time-User";
        public string UserName => "System";
        public bool IsAdmin => true;
    }
}
