/*
 * Telegram bot contract to start and stop the bot, send documents with an optional caption, plain
 * messages and alerts, and trigger the daily comprehensive report; every method accepts an
 * optional cancellation token.
 */
namespace ZalvoFen.Application.Common.Interfaces;

public interface ITelegramBotService
{
    Task StartBotAsync(CancellationToken cancellationToken = default);
    Task StopBotAsync(CancellationToken cancellationToken = default);
    Task SendDocumentAsync(string filePath, string caption = "", CancellationToken cancellationToken = default);
    Task SendMessageAsync(string text, CancellationToken cancellationToken = default);
    Task SendAlertAsync(string alertMessage, CancellationToken cancellationToken = default);
    Task TriggerDailyComprehensiveReportAsync(CancellationToken cancellationToken = default);
}
