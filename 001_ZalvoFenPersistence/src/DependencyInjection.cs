using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.InventoryAudit.Commands;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Persistence.Data;
using ZalvoFen.Persistence.Interceptors;
using ZalvoFen.Persistence.Repositories;
using ZalvoFen.Persistence.Services;

namespace ZalvoFen.Persistence;

public static class DependencyInjection
{
    /// <summary>
    /// Registers the context factory on SQL Server (no retrying execution strategy: the code runs its
    /// own transactions), the unit of work and the SQL Server services. clientVersion is stamped on
    /// every connection and written into upgrade history; single-shop mode lets the local operator
    /// approve stock counts without a second SQL login.
    /// </summary>
    public static IServiceCollection AddPersistence(
        this IServiceCollection services,
        string connectionString,
        string clientVersion,
        bool isSingleShopMode = false)
    {
        services.AddDbContextFactory<ZalvoFenDbContext>(options => options
            .UseSqlServer(connectionString)
            .AddInterceptors(new ClientVersionInterceptor(clientVersion)));

        services.AddScoped<IUnitOfWork, UnitOfWork>();
        services.AddSingleton<IInventoryAuditApprovalService>(sp => new InventoryAuditApprovalSqlService(
            sp.GetRequiredService<IDbContextFactory<ZalvoFenDbContext>>(),
            sp.GetService<IInventoryAuditApprovalCredentialStore>(),
            isSingleShopMode));
        services.AddSingleton<IInventoryAuditCommitVerifier, InventoryAuditCommitVerifier>();
        services.AddSingleton<IInventoryAuditChangeTrackingBaseline>(_ => new SqlInventoryAuditChangeTrackingBaseline(isSingleShopMode));
        services.AddSingleton<IInventoryAuditStockSyncService, InventoryAuditStockSyncService>();
        services.AddSingleton<IDatabaseBackupService, DatabaseBackupService>();
        services.AddTransient<ISafeDatabaseUpgradeRunner>(sp => new SafeDatabaseUpgradeRunner(
            sp.GetRequiredService<IDbContextFactory<ZalvoFenDbContext>>(),
            sp.GetRequiredService<IDatabaseBackupService>(),
            sp.GetRequiredService<IConfiguration>(),
            sp.GetRequiredService<ILogger<SafeDatabaseUpgradeRunner>>(),
            clientVersion));
        return services;
    }
}
