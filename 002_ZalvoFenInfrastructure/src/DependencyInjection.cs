/*
 * Registers the infrastructure layer's implementations of the application interfaces and returns
 * the same collection so calls can be chained. Most services are singletons and the gold price
 * service is a typed HTTP client. Two background workers are added as hosted services, which the
 * host starts and stops.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Infrastructure.Messaging;
using ZalvoFen.Infrastructure.Services;

namespace ZalvoFen.Infrastructure;

public static class DependencyInjection
{
    /// <summary>
    /// Registers what this layer implements. The session is one per program; the bot is one
    /// instance serving both as ITelegramBotService and as a hosted service.
    /// </summary>
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, IConfiguration configuration)
    {
        // TryAdd leaves an IConfiguration that is already registered in place.
        services.TryAddSingleton(configuration);
        services.AddSingleton<IUserSession, UserSession>();
        services.AddSingleton<IAuthorizationService, AuthorizationService>();
        services.AddSingleton<IPasswordHasher, SecurityService>();
        services.AddSingleton<IEncryptionService, EncryptionService>();
        // A typed-client registration: LiveGoldPriceService is created transiently with an
        // HttpClient from the factory.
        services.AddHttpClient<IGoldPriceService, LiveGoldPriceService>();
        services.AddSingleton<IScaleService, SerialPortScaleService>();
        services.AddSingleton<IDateTimeProvider, MachineDateTimeProvider>();
        services.AddSingleton<IEventBus, EventBus>();

        services.AddSingleton<TelegramBotService>();
        services.AddSingleton<ITelegramBotService>(sp => sp.GetRequiredService<TelegramBotService>());
        services.AddHostedService(sp => sp.GetRequiredService<TelegramBotService>());
        services.AddHostedService<DailyReportHostedService>();

        return services;
    }
}
