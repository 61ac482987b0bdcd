/*
 * Runs a polling loop every minute that fires the daily comprehensive report through
 * ITelegramBotService once per local day, during the 23:00 hour. _lastRunDate starts at MinValue
 * so the first day can fire. It is held only in memory, so a restart within that hour after a
 * successful run triggers the report again.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using ZalvoFen.Application.Common.Interfaces;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvoFen.Infrastructure.Services;

public class DailyReportHostedService : BackgroundService
{
    private readonly ILogger<DailyReportHostedService> _logger;
    private readonly IServiceScopeFactory _scopeFactory;
    private DateTime _lastRunDate;

    public DailyReportHostedService(
        ILogger<DailyReportHostedService> logger,
        IServiceScopeFactory scopeFactory)
    {
        _logger = logger;
        _scopeFactory = scopeFactory;
        _lastRunDate = DateTime.MinValue;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Daily Report Hosted Service is starting.");

        // Both the loop condition and the one-minute delay observe stoppingToken. A delay
        // cancelled by shutdown throws and ends ExecuteAsync.
        while (!stoppingToken.IsCancellationRequested)
        {
            var now = DateTime.Now;

            // Check if time is 23:00 or later and hasn't been triggered today
            if (now.Hour == 23 && _lastRunDate.Date != now.Date)
            {
                _logger.LogInformation("Time is 23:00. Triggering daily comprehensive report.");
                try
                {
                    // A new DI scope per run resolves the bot service and its scoped dependencies,
                    // and disposes them when the run ends.
                    using var scope = _scopeFactory.CreateScope();
                    var botService = scope.ServiceProvider.GetRequiredService<ITelegramBotService>();
                    await botService.TriggerDailyComprehensiveReportAsync(stoppingToken);
                    // The date is stored only after success, so a failure inside 23:00 retries on
                    // the next tick of that same hour.
                    _lastRunDate = now.Date;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error occurred while triggering daily comprehensive report.");
                }
            }

            // Wait for a minute before checking again
            await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
        }
    }
}
