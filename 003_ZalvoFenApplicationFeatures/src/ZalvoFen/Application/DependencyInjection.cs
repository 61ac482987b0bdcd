using FluentValidation;
using Microsoft.Extensions.DependencyInjection;
using ZalvoFen.Application.Common.Behaviors;
using ZalvoFen.Application.Features.Accounting;

namespace ZalvoFen.Application;

public static class DependencyInjection
{
    /// <summary>
    /// Registers the handlers of this assembly, the validation pipeline with its validators, and
    /// the accounting engine.
    /// </summary>
    public static IServiceCollection AddApplication(this IServiceCollection services)
    {
        var assembly = typeof(DependencyInjection).Assembly;
        services.AddMediatR(cfg =>
        {
            cfg.RegisterServicesFromAssembly(assembly);
            cfg.AddOpenBehavior(typeof(ValidationBehavior<,>));
        });
        services.AddValidatorsFromAssembly(assembly);
        services.AddScoped<IAccountingEngine, AccountingEngine>();
        return services;
    }
}
