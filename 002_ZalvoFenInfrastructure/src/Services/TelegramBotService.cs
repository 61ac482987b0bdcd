/*
 * Runs a Telegram bot inside the host that lets one configured chat move through reply-keyboard
 * menus and ask for sales, purchase, expense, inventory, scrap, cash and accounting summaries,
 * plus a database backup file. Starting reads the encrypted bot token from the first
 * AppConfiguration row, builds the client and begins polling. Every incoming text goes to
 * HandleUpdateAsync, which checks the sender's chat id against the stored one and then picks a
 * branch by the exact text. Report builders either query repositories through a unit of work or
 * send MediatR queries, and return HTML fragments that callers join into one message. The public
 * send and trigger methods reuse the same client and do nothing until a start has created it and a
 * chat id is stored.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Polling;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Application.Features.Accounting.Commands;
using ZalvoFen.Application.Features.Accounting.Queries;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Infrastructure.Services
{
    /// <summary>
    /// Serves both as the host's IHostedService, so the host starts and stops it, and as
    /// ITelegramBotService for starting, stopping and outbound messages on demand; both routes call
    /// the same two internal methods.
    /// </summary>
    public class TelegramBotService : IHostedService, ITelegramBotService
    {
        private readonly ILogger<TelegramBotService> _logger;
        /// <summary>
        /// Each start, update, send and trigger creates its own scope from this factory and
        /// disposes it when that call ends, so scoped services such as the unit of work are
        /// resolved fresh every time.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;

        /// <summary>
        /// Null until a start finds a usable token, and set back to null by stop; the public send
        /// and trigger methods test it to skip all work while the bot is not running.
        /// </summary>
        private ITelegramBotClient? _botClient;
        /// <summary>
        /// Its token drives the polling loop, and stop cancels it. A new source is created on each
        /// start that gets past the token check.
        /// </summary>
        private CancellationTokenSource? _cts;

        public TelegramBotService(
            ILogger<TelegramBotService> logger,
            IServiceScopeFactory scopeFactory)
        {
            _logger = logger;
            _scopeFactory = scopeFactory;
        }

        /// <summary>
        /// Empty or whitespace-only values count as missing. It is applied after decryption, so it
        /// tests the plain token, not the stored cipher text.
        /// </summary>
        public static bool HasConfiguredToken(string token)
        {
            return !string.IsNullOrWhiteSpace(token);
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            await StartBotInternalAsync(cancellationToken);
        }

        /// <summary>
        /// Called by the host on shutdown; it shares the stop path with StopBotAsync.
        /// </summary>
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            await StopBotInternalAsync(cancellationToken);
        }

        /// <summary>
        /// Same path as the host's StartAsync, exposed through ITelegramBotService so the bot can
        /// be started while the host is already running.
        /// </summary>
        public async Task StartBotAsync(CancellationToken cancellationToken = default)
        {
            await StartBotInternalAsync(cancellationToken);
        }

        public async Task StopBotAsync(CancellationToken cancellationToken = default)
        {
            await StopBotInternalAsync(cancellationToken);
        }

        private async Task StartBotInternalAsync(CancellationToken cancellationToken)
        {
            try
            {
                // The scope lives only for this method; the client built below keeps the token and
                // base URL strings, not any scoped service.
                using var scope = _scopeFactory.CreateScope();
                var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
                var encryption = scope.ServiceProvider.GetRequiredService<IEncryptionService>();

                // Only the first configuration row is read. With no row, Decrypt receives the
                // fallback value and its result still has to pass the token check below.
                var config = await uow.Repository<AppConfiguration>().Query().FirstOrDefaultAsync(cancellationToken);
                string decryptedToken = encryption.Decrypt(config?.TelegramBotToken ?? string.Empty);

                // Returning here leaves _botClient null, so later sends and the daily trigger
                // quietly do nothing until a start succeeds.
                if (!HasConfiguredToken(decryptedToken))
                {
                    _logger.LogWarning("Telegram integration was not started because no token is configured.");
                    return;
                }

                // Telegram:ApiBaseUrl points the client at another Bot API server; unset, it is Telegram's own.
                _botClient = new TelegramBotClient(new TelegramBotClientOptions(decryptedToken, scope.ServiceProvider.GetRequiredService<IConfiguration>()["Telegram:ApiBaseUrl"]));
                // A separate source rather than the start token, so polling keeps running after
                // this method returns and ends only when stop cancels it.
                _cts = new CancellationTokenSource();

                // An empty list asks the Bot API for its default set of update types;
                // HandleUpdateAsync ignores everything except text messages anyway.
                var receiverOptions = new ReceiverOptions
                {
                    AllowedUpdates = Array.Empty<UpdateType>()
                };

                // Polling runs in the background and calls HandleUpdateAsync for each update and
                // HandlePollingErrorAsync for receive errors; this call returns at once.
                _botClient.StartReceiving(
                    HandleUpdateAsync,
                    HandlePollingErrorAsync,
                    receiverOptions,
                    _cts.Token
                );

                // GetMe also exercises the token: a token the Bot API rejects makes this call
                // throw, which lands in the catch below.
                var me = await _botClient.GetMe(cancellationToken);
                _logger.LogInformation($"Telegram Bot started successfully. Listening as @{me.Username}");
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed, so a failed start never propagates to the
                // host or to callers of StartBotAsync.
                _logger.LogError(ex, "Failed to start Telegram Bot.");
            }
        }

        /// <summary>
        /// Synchronous work returned as a completed task; the passed token is not used. Calling it
        /// when the bot never started only writes the log line.
        /// </summary>
        private Task StopBotInternalAsync(CancellationToken cancellationToken)
        {
            // Cancelling ends the polling loop that StartReceiving began with this source's token.
            _cts?.Cancel();
            (_botClient as IDisposable)?.Dispose();
            _botClient = null;
            _logger.LogInformation("Telegram Bot service stopped.");
            return Task.CompletedTask;
        }

        #region Keyboards
        
        /// <summary>
        /// Reply keyboards make Telegram send the pressed button's label back as an ordinary text
        /// message, so every label here must equal, emoji included, a string compared in
        /// HandleUpdateAsync; editing a label on only one side leaves a button that gets no reply.
        /// </summary>
        private ReplyKeyboardMarkup GetMainMenuKeyboard() => new ReplyKeyboardMarkup(new[]
        {
            new[] { new KeyboardButton("📊 المبيعات والمشتريات"), new KeyboardButton("📦 المخزون والذهب") },
            new[] { new KeyboardButton("💰 الحسابات والمالية"), new KeyboardButton("📋 التقارير الشاملة") },
            new[] { new KeyboardButton("📊 التقارير والإحصائيات"), new KeyboardButton("💼 الحسابات الختامية محاسبة") },
            new[] { new KeyboardButton("🛠️ النظام والصيانة") }
        })
        { ResizeKeyboard = true };

        /// <summary>
        /// Shown together with the dashboard summary; its three buttons share handlers with the
        /// trial balance, income statement and financial position buttons of the accounting
        /// keyboard.
        /// </summary>
        private ReplyKeyboardMarkup GetFinancialReportsKeyboard() => new ReplyKeyboardMarkup(new[]
        {
            new[] { new KeyboardButton("📄 ميزان المراجعة (إحصائيات)"), new KeyboardButton("📄 قائمة الدخل (إحصائيات)") },
            new[] { new KeyboardButton("📄 الميزانية العمومية (إحصائيات)") },
            new[] { new KeyboardButton("🔙 القائمة الرئيسية") }
        })
        { ResizeKeyboard = true };

        /// <summary>
        /// Trial balance, income statement and financial position lead to all-time summaries, while
        /// journal entries and cash flow are limited to today's window.
        /// </summary>
        private ReplyKeyboardMarkup GetAccountingReportsKeyboard() => new ReplyKeyboardMarkup(new[]
        {
            new[] { new KeyboardButton("📈 قائمة الدخل"), new KeyboardButton("🏛️ المركز المالي") },
            new[] { new KeyboardButton("⚖️ ميزان المراجعة") },
            new[] { new KeyboardButton("📝 قيود اليومية"), new KeyboardButton("💸 التدفقات النقدية") },
            new[] { new KeyboardButton("🔙 القائمة الرئيسية") }
        })
        { ResizeKeyboard = true };

        /// <summary>
        /// Both buttons produce reports over today's window only; the back button returns to the
        /// main menu through the /start branch.
        /// </summary>
        private ReplyKeyboardMarkup GetSalesPurchasesKeyboard() => new ReplyKeyboardMarkup(new[]
        {
            new[] { new KeyboardButton("📈 المبيعات اليومية"), new KeyboardButton("📉 المشتريات اليومية") },
            new[] { new KeyboardButton("🔙 القائمة الرئيسية") }
        })
        { ResizeKeyboard = true };

        /// <summary>
        /// Neither button takes a date window: both report current stock and scrap balance.
        /// </summary>
        private ReplyKeyboardMarkup GetInventoryKeyboard() => new ReplyKeyboardMarkup(new[]
        {
            new[] { new KeyboardButton("📦 جرد المخزون الجاهز"), new KeyboardButton("🧱 جرد الذهب الكسر") },
            new[] { new KeyboardButton("🔙 القائمة الرئيسية") }
        })
        { ResizeKeyboard = true };

        /// <summary>
        /// The treasury button shows today's cash movement plus the ending balance; the expenses
        /// button sums today's expenses.
        /// </summary>
        private ReplyKeyboardMarkup GetFinancialsKeyboard() => new ReplyKeyboardMarkup(new[]
        {
            new[] { new KeyboardButton("💵 المركز المالي (الخزينة)"), new KeyboardButton("📝 إجمالي المصروفات") },
            new[] { new KeyboardButton("🔙 القائمة الرئيسية") }
        })
        { ResizeKeyboard = true };

        /// <summary>
        /// The back button shares the second row here instead of a row of its own.
        /// </summary>
        private ReplyKeyboardMarkup GetReportsKeyboard() => new ReplyKeyboardMarkup(new[]
        {
            new[] { new KeyboardButton("📋 التقرير اليومي الشامل"), new KeyboardButton("📅 التقرير الأسبوعي الشامل") },
            new[] { new KeyboardButton("🗓️ التقرير الشهري الشامل"), new KeyboardButton("🔙 القائمة الرئيسية") }
        })
        { ResizeKeyboard = true };

        /// <summary>
        /// The single action button triggers a full database backup that is sent back to the chat
        /// as a file.
        /// </summary>
        private ReplyKeyboardMarkup GetSystemKeyboard() => new ReplyKeyboardMarkup(new[]
        {
            new[] { new KeyboardButton("💾 النسخ الاحتياطي") },
            new[] { new KeyboardButton("🔙 القائمة الرئيسية") }
        })
        { ResizeKeyboard = true };

        #endregion

        #region Message Handling

        /// <summary>
        /// Entry point from the polling loop for each update. It drops non-text updates, authorizes
        /// the chat, then picks a branch by exact text: menu labels answer with a submenu keyboard,
        /// report labels send a progress notice followed by the HTML report. Text that matches no
        /// branch gets no reply at all.
        /// </summary>
        private async Task HandleUpdateAsync(ITelegramBotClient botClient, Update update, CancellationToken cancellationToken)
        {
            // The pattern also binds message and messageText; updates with no message, or messages
            // without text such as photos or stickers, end here.
            if (update.Message is not { Text: { } messageText } message)
                return;

            var chatId = message.Chat.Id;

            // One scope per update, shared by every report builder in this call, so a
            // comprehensive report runs all its sections on a single unit of work.
            using var scope = _scopeFactory.CreateScope();
            var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();

            // The configuration is reloaded on each update, so a chat id changed in settings
            // applies to the next message without restarting the bot.
            var config = await uow.Repository<AppConfiguration>().Query().FirstOrDefaultAsync(cancellationToken);

            // An exact string comparison with the chat id's default text form, e.g. chat -100123
            // matches only a stored "-100123"; surrounding spaces in the stored value fail the
            // match, and a missing configuration row rejects every chat.
            if (config == null || config.TelegramChatId != chatId.ToString())
            {
                // The reply tells the sender their own numeric chat id so it can be entered in
                // settings; nothing else runs for that chat.
                await botClient.SendMessage(
                    chatId,
                    $"عفواً، حسابك غير مصرح له. الـ ID الرقمي الخاص بك هو: {chatId}\nالرجاء نسخه وإضافته في إعدادات البرنامج أولاً، ثم إرسال /start مجدداً.",
                    cancellationToken: cancellationToken);
                _logger.LogWarning($"Unauthorized access attempt from Chat ID: {chatId}. Config ID was: {config?.TelegramChatId}");
                return;
            }

            // Both /start and every submenu's back button land here and show the main keyboard
            // again.
            if (messageText == "/start" || messageText == "🔙 القائمة الرئيسية")
            {
                // Falls back to a fixed store name when StoreName is null, empty or whitespace.
                var storeName = !string.IsNullOrWhiteSpace(config.StoreName) ? config.StoreName : "المجوهرات";
                await botClient.SendMessage(
                    chatId,
                    $"<b>مرحباً بك في نظام إدارة {storeName}</b> 💎\n\nالقائمة الرئيسية:",
                    parseMode: ParseMode.Html,
                    replyMarkup: GetMainMenuKeyboard(),
                    cancellationToken: cancellationToken);
                return;
            }

            var window = BotReportCalculator.ComputeReportWindow(0); // 0 = today for single-day reports

            // These menu branches only swap the keyboard and never touch the database, even though
            // today's window was already computed above.
            if (messageText == "📊 المبيعات والمشتريات")
            {
                await botClient.SendMessage(chatId, "قسم المبيعات والمشتريات:", replyMarkup: GetSalesPurchasesKeyboard(), cancellationToken: cancellationToken);
            }
            else if (messageText == "📦 المخزون والذهب")
            {
                await botClient.SendMessage(chatId, "قسم المخزون والذهب:", replyMarkup: GetInventoryKeyboard(), cancellationToken: cancellationToken);
            }
            else if (messageText == "💰 الحسابات والمالية")
            {
                await botClient.SendMessage(chatId, "قسم الحسابات والمالية:", replyMarkup: GetFinancialsKeyboard(), cancellationToken: cancellationToken);
            }
            else if (messageText == "📋 التقارير الشاملة")
            {
                await botClient.SendMessage(chatId, "قسم التقارير الشاملة:", replyMarkup: GetReportsKeyboard(), cancellationToken: cancellationToken);
            }
            else if (messageText == "🛠️ النظام والصيانة")
            {
                await botClient.SendMessage(chatId, "قسم النظام والصيانة:", replyMarkup: GetSystemKeyboard(), cancellationToken: cancellationToken);
            }

            else if (messageText == "📊 التقارير والإحصائيات")
            {
                // The notice is sent before the queries run, and the summary follows as a separate
                // message that also replaces the keyboard with the statistics submenu.
                await botClient.SendMessage(
                    chatId,
                    "<i>جاري جلب إحصائيات الأرباح والميزانية...</i>",
                    parseMode: ParseMode.Html,
                    cancellationToken: cancellationToken);
                
                var financialDashboardReport = await GenerateFinancialDashboardSummaryAsync(mediator, cancellationToken);
                await botClient.SendMessage(
                    chatId,
                    financialDashboardReport,
                    parseMode: ParseMode.Html,
                    replyMarkup: GetFinancialReportsKeyboard(),
                    cancellationToken: cancellationToken);
            }
            else if (messageText == "💼 الحسابات الختامية محاسبة")
            {
                await botClient.SendMessage(chatId, "قسم الحسابات الختامية المعمقة:", replyMarkup: GetAccountingReportsKeyboard(), cancellationToken: cancellationToken);
            }
            else if (messageText == "📈 المبيعات اليومية" || messageText == "📊 تقرير المبيعات")
            {
                // The second label accepted by this branch appears on none of the keyboards above;
                // it still works when typed by hand. The same holds for the second labels of the
                // inventory, treasury and comprehensive report branches below.
                await botClient.SendMessage(chatId, "<i>جاري تجميع بيانات المبيعات...</i>", parseMode: ParseMode.Html, cancellationToken: cancellationToken);
                var report = await GenerateSalesReportAsync(uow, window, cancellationToken);
                await botClient.SendMessage(chatId, report, parseMode: ParseMode.Html, cancellationToken: cancellationToken);
            }
            else if (messageText == "📉 المشتريات اليومية")
            {
                await botClient.SendMessage(chatId, "<i>جاري تجميع بيانات المشتريات...</i>", parseMode: ParseMode.Html, cancellationToken: cancellationToken);
                var report = await GeneratePurchasesReportAsync(uow, window, cancellationToken);
                await botClient.SendMessage(chatId, report, parseMode: ParseMode.Html, cancellationToken: cancellationToken);
            }
            else if (messageText == "📦 جرد المخزون الجاهز" || messageText == "📦 جرد المخزون والكسر")
            {
                await botClient.SendMessage(chatId, "<i>جاري إجراء عملية الجرد للمخزون الجاهز...</i>", parseMode: ParseMode.Html, cancellationToken: cancellationToken);
                // Takes no window, so the count and weight are the current stock at the moment of
                // the request.
                var report = await GenerateInventoryReportAsync(uow, cancellationToken);
                await botClient.SendMessage(chatId, report, parseMode: ParseMode.Html, cancellationToken: cancellationToken);
            }
            else if (messageText == "🧱 جرد الذهب الكسر")
            {
                await botClient.SendMessage(chatId, "<i>جاري حساب أرصدة الذهب الكسر...</i>", parseMode: ParseMode.Html, cancellationToken: cancellationToken);
                var report = await GenerateScrapReportAsync(uow, cancellationToken);
                await botClient.SendMessage(chatId, report, parseMode: ParseMode.Html, cancellationToken: cancellationToken);
            }
            else if (messageText == "💵 المركز المالي (الخزينة)" || messageText == "💰 المركز المالي")
            {
                await botClient.SendMessage(chatId, "<i>جاري حساب المركز المالي وحركة الخزينة...</i>", parseMode: ParseMode.Html, cancellationToken: cancellationToken);
                // Uses the MediatR cash flow query rather than the unit of work, with the same
                // daily window as the other daily reports.
                var report = await GenerateFinancialPositionReportAsync(mediator, window, cancellationToken);
                await botClient.SendMessage(chatId, report, parseMode: ParseMode.Html, cancellationToken: cancellationToken);
            }
            else if (messageText == "📝 إجمالي المصروفات")
            {
                await botClient.SendMessage(chatId, "<i>جاري تجميع المصروفات...</i>", parseMode: ParseMode.Html, cancellationToken: cancellationToken);
                var report = await GenerateExpensesReportAsync(uow, window, cancellationToken);
                await botClient.SendMessage(chatId, report, parseMode: ParseMode.Html, cancellationToken: cancellationToken);
            }
            else if (messageText == "📋 التقرير اليومي الشامل" || messageText == "📋 التقرير الشامل")
            {
                await botClient.SendMessage(chatId, "<i>جاري إعداد التقرير اليومي الشامل (يرجى الانتظار)...</i>", parseMode: ParseMode.Html, cancellationToken: cancellationToken);
                
                // Six sections in one message, each builder returning its own HTML block:
                // inventory and scrap are current totals, while sales, purchases, expenses and
                // cash use today's window.
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"<b>📋 التقرير الشامل لعمليات اليوم ({window.LocalStart:yyyy-MM-dd})</b>");
                sb.AppendLine("────────────────────");
                sb.AppendLine(await GenerateSalesReportAsync(uow, window, cancellationToken));
                sb.AppendLine("────────────────────");
                sb.AppendLine(await GeneratePurchasesReportAsync(uow, window, cancellationToken));
                sb.AppendLine("────────────────────");
                sb.AppendLine(await GenerateExpensesReportAsync(uow, window, cancellationToken));
                sb.AppendLine("────────────────────");
                sb.AppendLine(await GenerateInventoryReportAsync(uow, cancellationToken));
                sb.AppendLine("────────────────────");
                sb.AppendLine(await GenerateScrapReportAsync(uow, cancellationToken));
                sb.AppendLine("────────────────────");
                sb.AppendLine(await GenerateFinancialPositionReportAsync(mediator, window, cancellationToken));
                sb.AppendLine("────────────────────");
                sb.AppendLine("<i>ZalvoFen ERP System ✨</i>");

                // Everything goes out as one message, so the combined text has to stay within
                // Telegram's per-message length limit.
                await botClient.SendMessage(chatId, sb.ToString(), parseMode: ParseMode.Html, cancellationToken: cancellationToken);
            }
            else if (messageText == "📅 التقرير الأسبوعي الشامل")
            {
                // The weekly window is built separately, while the "to" line below prints
                // window.LocalStart, the start of today's window, rather than a value taken from
                // windowWeekly.
                var windowWeekly = BotReportCalculator.ComputeReportWindow(7); // last 7 days
                await botClient.SendMessage(chatId, "<i>جاري إعداد التقرير الأسبوعي الشامل (يرجى الانتظار)...</i>", parseMode: ParseMode.Html, cancellationToken: cancellationToken);
                
                // Weekly and monthly reports leave out inventory and scrap, whose builders take no
                // window.
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("<b>📅 التقرير الشامل لآخر 7 أيام</b>");
                sb.AppendLine($"من: {windowWeekly.LocalStart:yyyy-MM-dd}");
                sb.AppendLine($"إلى: {window.LocalStart:yyyy-MM-dd}");
                sb.AppendLine("────────────────────");
                sb.AppendLine(await GenerateSalesReportAsync(uow, windowWeekly, cancellationToken));
                sb.AppendLine("────────────────────");
                sb.AppendLine(await GeneratePurchasesReportAsync(uow, windowWeekly, cancellationToken));
                sb.AppendLine("────────────────────");
                sb.AppendLine(await GenerateExpensesReportAsync(uow, windowWeekly, cancellationToken));
                sb.AppendLine("────────────────────");
                sb.AppendLine(await GenerateFinancialPositionReportAsync(mediator, windowWeekly, cancellationToken));
                sb.AppendLine("────────────────────");
                sb.AppendLine("<i>ZalvoFen ERP System ✨</i>");

                await botClient.SendMessage(chatId, sb.ToString(), parseMode: ParseMode.Html, cancellationToken: cancellationToken);
            }
            else if (messageText == "🗓️ التقرير الشهري الشامل")
            {
                // Built the same way as the weekly report, with a 30-day window and the "to" line
                // again taken from today's window.
                var windowMonthly = BotReportCalculator.ComputeReportWindow(30); // last 30 days
                await botClient.SendMessage(chatId, "<i>جاري إعداد التقرير الشهري الشامل (يرجى الانتظار)...</i>", parseMode: ParseMode.Html, cancellationToken: cancellationToken);
                
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("<b>🗓️ التقرير الشامل لآخر 30 يوماً</b>");
                sb.AppendLine($"من: {windowMonthly.LocalStart:yyyy-MM-dd}");
                sb.AppendLine($"إلى: {window.LocalStart:yyyy-MM-dd}");
                sb.AppendLine("────────────────────");
                sb.AppendLine(await GenerateSalesReportAsync(uow, windowMonthly, cancellationToken));
                sb.AppendLine("────────────────────");
                sb.AppendLine(await GeneratePurchasesReportAsync(uow, windowMonthly, cancellationToken));
                sb.AppendLine("────────────────────");
                sb.AppendLine(await GenerateExpensesReportAsync(uow, windowMonthly, cancellationToken));
                sb.AppendLine("────────────────────");
                sb.AppendLine(await GenerateFinancialPositionReportAsync(mediator, windowMonthly, cancellationToken));
                sb.AppendLine("────────────────────");
                sb.AppendLine("<i>ZalvoFen ERP System ✨</i>");

                await botClient.SendMessage(chatId, sb.ToString(), parseMode: ParseMode.Html, cancellationToken: cancellationToken);
            }
            else if (messageText == "💾 النسخ الاحتياطي")
            {
                // The backup method sends either the file or an error message on its own, so
                // nothing further is sent here.
                await botClient.SendMessage(chatId, "<i>جاري إنشاء النسخة الاحتياطية وإرسالها...</i>", parseMode: ParseMode.Html, cancellationToken: cancellationToken);
                await GenerateAndSendDatabaseBackupAsync(uow, chatId, botClient, cancellationToken);
            }
            else if (messageText == "📄 ميزان المراجعة (إحصائيات)" || messageText == "⚖️ ميزان المراجعة")
            {
                await botClient.SendMessage(chatId, "<i>جاري تحضير ميزان المراجعة...</i>", parseMode: ParseMode.Html, cancellationToken: cancellationToken);
                // Trial balance, income statement and balance sheet summaries ignore the day
                // window and cover all recorded history.
                var report = await GenerateTrialBalanceSummaryAsync(mediator, cancellationToken);
                await botClient.SendMessage(chatId, report, parseMode: ParseMode.Html, cancellationToken: cancellationToken);
            }
            else if (messageText == "📄 قائمة الدخل (إحصائيات)" || messageText == "📈 قائمة الدخل")
            {
                await botClient.SendMessage(chatId, "<i>جاري تحضير قائمة الدخل...</i>", parseMode: ParseMode.Html, cancellationToken: cancellationToken);
                var report = await GenerateIncomeStatementSummaryAsync(mediator, cancellationToken);
                await botClient.SendMessage(chatId, report, parseMode: ParseMode.Html, cancellationToken: cancellationToken);
            }
            else if (messageText == "📄 الميزانية العمومية (إحصائيات)" || messageText == "🏛️ المركز المالي")
            {
                await botClient.SendMessage(chatId, "<i>جاري تحضير الميزانية العمومية...</i>", parseMode: ParseMode.Html, cancellationToken: cancellationToken);
                var report = await GenerateBalanceSheetSummaryAsync(mediator, cancellationToken);
                await botClient.SendMessage(chatId, report, parseMode: ParseMode.Html, cancellationToken: cancellationToken);
            }
            else if (messageText == "📝 قيود اليومية")
            {
                await botClient.SendMessage(chatId, "<i>جاري تحضير قيود اليومية...</i>", parseMode: ParseMode.Html, cancellationToken: cancellationToken);
                // Journal entries and cash flow receive today's UTC bounds directly instead of the
                // whole ReportWindow.
                var report = await GenerateJournalEntriesSummaryAsync(mediator, window.UtcStart, window.UtcEndExclusive, cancellationToken);
                await botClient.SendMessage(chatId, report, parseMode: ParseMode.Html, cancellationToken: cancellationToken);
            }
            else if (messageText == "💸 التدفقات النقدية")
            {
                await botClient.SendMessage(chatId, "<i>جاري تحضير قائمة التدفقات النقدية...</i>", parseMode: ParseMode.Html, cancellationToken: cancellationToken);
                var report = await GenerateCashFlowSummaryAsync(mediator, window.UtcStart, window.UtcEndExclusive, cancellationToken);
                await botClient.SendMessage(chatId, report, parseMode: ParseMode.Html, cancellationToken: cancellationToken);
            }
        }

        /// <summary>
        /// Runs a full SQL Server BACKUP DATABASE into a new folder, uploads the resulting .bak
        /// file to the chat as a document, and then tries to delete the file and folder whatever
        /// happened. Backup or upload failures are logged and reported to the chat as a short
        /// message instead of being thrown.
        /// </summary>
        private async Task GenerateAndSendDatabaseBackupAsync(IUnitOfWork uow, long chatId, ITelegramBotClient botClient, CancellationToken cancellationToken)
        {
            // Isolated per-invocation directory — prevents concurrent backup requests
            // from clashing on a shared folder.
            var backupDir = System.IO.Path.Combine(
                "C:\\Users\\Public\\ZalvoFenBackups",
                System.Guid.NewGuid().ToString("N")
            );
            // The GUID name makes the folder new on each call, so this check normally finds
            // nothing and creates it.
            if (!System.IO.Directory.Exists(backupDir)) System.IO.Directory.CreateDirectory(backupDir);
            // Local time at second resolution; names only have to be unique inside the per-call
            // folder, so two backups in the same second do not clash.
            string backupFileName = $"ZalvoFenDB_Backup_{System.DateTime.Now:yyyyMMdd_HHmmss}.bak";
            string backupFilePath = System.IO.Path.Combine(backupDir, backupFileName);

            try
            {
                // Get connection string from DbContext
                string connectionString = uow.GetConnection().ConnectionString;
                // Only the database name is taken from the parsed string; the backup runs on a new
                // connection built from the same string, apart from the unit of work's own
                // connection.
                var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(connectionString);
                string dbName = builder.InitialCatalog;

                using (var sqlConn = new Microsoft.Data.SqlClient.SqlConnection(connectionString))
                {
                    await sqlConn.OpenAsync(cancellationToken);

                    // BACKUP takes the database name as an identifier, not a parameter, so it is
                    // bracket-quoted with each ']' doubled, e.g. a name a]b becomes [a]]b]. FORMAT
                    // writes a new media header, so the target file starts fresh.
                    string backupQuery = $"BACKUP DATABASE [{dbName.Replace("]", "]]")}] TO DISK = @path WITH FORMAT, MEDIANAME = 'DBBackup', NAME = 'Full Backup';";
                    using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(backupQuery, sqlConn))
                    {
                        // SqlParameter handles path escaping
                        cmd.Parameters.AddWithValue("@path", backupFilePath);
                        // SQL Server writes the file on its own host; the check below reads the
                        // same path from this process, so the file is only found when both see
                        // that path.
                        await cmd.ExecuteNonQueryAsync(cancellationToken);

                        // When the file is not visible here, nothing is uploaded and the chat gets
                        // no message about it.
                        if (System.IO.File.Exists(backupFilePath))
                        {
                            // FileShare.Read lets other readers open the file during the upload;
                            // the stream is disposed at the end of this block, before the finally
                            // block deletes the file.
                            await using var fileStream = new System.IO.FileStream(backupFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                            var inputFile = InputFile.FromStream(fileStream, backupFileName);
                            await botClient.SendDocument(
                                chatId,
                                inputFile,
                                caption: $"تم إنشاء النسخة الاحتياطية بنجاح 💾\nالتاريخ: {System.DateTime.Now:yyyy-MM-dd HH:mm}\nاحتفظ بهذا الملف في مكان آمن.",
                                cancellationToken: cancellationToken
                            );
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to generate database backup.");
                // This send sits outside any try, so if Telegram also fails here the exception
                // leaves the method once the cleanup below has run.
                await botClient.SendMessage(
                    chatId,
                    "حدث خطأ أثناء أخذ النسخة الاحتياطية. يرجى مراجعة سجلات النظام للمزيد من التفاصيل.",
                    cancellationToken: cancellationToken
                );
            }
            finally
            {
                // Cleanup failures are only logged, so they never replace the outcome above; the
                // recursive delete removes the folder even if something else was written into it.
                try
                {
                    if (System.IO.File.Exists(backupFilePath)) System.IO.File.Delete(backupFilePath);
                    if (System.IO.Directory.Exists(backupDir)) System.IO.Directory.Delete(backupDir, true);
                }
                catch (Exception cleanupEx)
                {
                    _logger.LogWarning(cleanupEx, "Failed to clean up backup file: {Path}", backupFilePath);
                }
            }
        }

        // ==========================================
        // Report Generation Methods
        // ==========================================

        private async Task<string> GenerateSalesReportAsync(IUnitOfWork uow, ReportWindow window, CancellationToken cancellationToken)
        {
            // Reads the configuration again, untracked, for the exchange rate; when no
            // configuration row exists the calculator's default rate is used.
            var config = await uow.Repository<AppConfiguration>().Query().AsNoTracking().FirstOrDefaultAsync(cancellationToken);
            decimal usdRate = config?.UsdToIqdRate ?? BotReportCalculator.DefaultUsdToIqdRate;

            // Pull a small buffer around the window in UTC to avoid edge-case misses from
            // server timezone skew, then filter to the local-time window in memory.
            var invoicesRaw = await uow.Repository<Invoice>().Query()
                .Include(x => x.SaleItems)
                .Where(x => x.InvoiceDate >= window.UtcStart.AddDays(-1) && x.InvoiceDate <= window.UtcEndExclusive.AddDays(1))
                .ToListAsync(cancellationToken);

            // Keeps invoices whose local time lies in the half-open range from LocalStart up to
            // LocalStart plus DayCount days; with a DayCount of 7 that is seven whole local days,
            // the start of the eighth excluded.
            var invoices = invoicesRaw
                .Where(i => BotReportCalculator.UtcToLocalTime(i.InvoiceDate) >= window.LocalStart &&
                            BotReportCalculator.UtcToLocalTime(i.InvoiceDate) < window.LocalStart.AddDays(window.DayCount))
                .ToList();

            // The calculator receives only the filtered invoices and the rate; amounts are shown
            // with no decimals as IQD and the sold weight with two decimals in grams.
            decimal netSalesIQD = BotReportCalculator.ComputeNetSalesIQD(invoices, usdRate);
            decimal profitLaborIQD = BotReportCalculator.ComputeProfitLaborIQD(invoices, usdRate);
            decimal soldWeight = BotReportCalculator.ComputeSoldWeight(invoices);
            int invCount = BotReportCalculator.ComputeActiveInvoiceCount(invoices);

            return $"<b>📊 ملخص المبيعات</b>\n" +
                   $"عدد الفواتير: <code>{invCount}</code>\n" +
                   $"الوزن المباع: <code>{soldWeight:N2}g</code>\n" +
                   $"إجمالي المبالغ المحصلة: <code>{netSalesIQD:N0} د.ع</code>\n" +
                   $"إجمالي الأرباح والأجور: <code>{profitLaborIQD:N0} د.ع</code>";
        }

        private async Task<string> GeneratePurchasesReportAsync(IUnitOfWork uow, ReportWindow window, CancellationToken cancellationToken)
        {
            // Same rate lookup and same two-step filter as the sales report: a one-day UTC buffer
            // on each side in the query, then the exact local range in memory.
            var config = await uow.Repository<AppConfiguration>().Query().AsNoTracking().FirstOrDefaultAsync(cancellationToken);
            decimal usdRate = config?.UsdToIqdRate ?? BotReportCalculator.DefaultUsdToIqdRate;

            var purchasesRaw = await uow.Repository<PurchaseInvoice>().Query()
                .Where(x => x.InvoiceDate >= window.UtcStart.AddDays(-1) && x.InvoiceDate <= window.UtcEndExclusive.AddDays(1))
                .ToListAsync(cancellationToken);

            var purchases = purchasesRaw
                .Where(x => BotReportCalculator.UtcToLocalTime(x.InvoiceDate) >= window.LocalStart &&
                            BotReportCalculator.UtcToLocalTime(x.InvoiceDate) < window.LocalStart.AddDays(window.DayCount))
                .ToList();

            // Purchase amount is printed as IQD with no decimals and weight in grams with two
            // decimals.
            decimal purchaseAmountIQD = BotReportCalculator.ComputePurchaseAmountIQD(purchases, usdRate);
            decimal purchaseWeight = BotReportCalculator.ComputePurchaseWeight(purchases);

            return $"<b>📉 المشتريات</b>\n" +
                   $"مشتريات الذهب (وزن): <code>{purchaseWeight:N2}g</code>\n" +
                   $"مشتريات الذهب (مبلغ): <code>{purchaseAmountIQD:N0} د.ع</code>";
        }

        /// <summary>
        /// Unlike sales and purchases, it filters in the database straight against local dates and
        /// sums Amount with no currency conversion; an empty range gives a total of 0.
        /// </summary>
        private async Task<string> GenerateExpensesReportAsync(IUnitOfWork uow, ReportWindow window, CancellationToken cancellationToken)
        {
            // Use local wall-clock dates both sides of the comparison — avoids UTC/local
            // timezone skew shifting expenses into the wrong day bucket.
            var expensesRaw = await uow.Repository<Expense>().Query()
                .Where(x => x.ExpenseDate >= window.LocalStart && x.ExpenseDate < window.LocalStart.AddDays(window.DayCount))
                .ToListAsync(cancellationToken);

            decimal totalExpenses = expensesRaw.Sum(x => x.Amount);

            return $"<b>📝 المصروفات</b>\n" +
                   $"إجمالي المصروفات: <code>{totalExpenses:N0} د.ع</code>";
        }

        /// <summary>
        /// A snapshot of current stock with no date window: it counts and weighs only items located
        /// in the showroom or the vault, so items with any other location status are left out.
        /// </summary>
        private async Task<string> GenerateInventoryReportAsync(IUnitOfWork uow, CancellationToken cancellationToken)
        {
            var items = await uow.Repository<GoldItem>().Query()
                .Where(x => x.LocationStatus == LocationStatus.InShowroom || x.LocationStatus == LocationStatus.InVault)
                .ToListAsync(cancellationToken);

            decimal totalWeight = items.Sum(x => x.NetWeight);

            return $"<b>📦 المخزون الجاهز</b>\n" +
                   $"عدد القطع المعروضة والمخزنة: <code>{items.Count}</code>\n" +
                   $"إجمالي وزن القطع الجاهزة: <code>{totalWeight:N2}g</code>";
        }

        private async Task<string> GenerateScrapReportAsync(IUnitOfWork uow, CancellationToken cancellationToken)
        {
            // Loads every scrap vault transaction ever recorded into memory, with no date filter,
            // and lets the calculator reduce them to the single balance shown.
            var transactions = await uow.Repository<ScrapVaultTransaction>().Query().ToListAsync(cancellationToken);
            decimal totalScrapWeight = BotReportCalculator.ComputeScrapBalance875(transactions);

            return $"<b>🧱 الذهب الكسر</b>\n" +
                   $"إجمالي رصيد ذهب الكسر (مكافئ عيار 21): <code>{totalScrapWeight:N2}g</code>";
        }

        /// <summary>
        /// Sends the cash flow query over the window's UTC bounds and shows inflows, outflows and
        /// ending balance side by side, IQD with no decimals and USD with two.
        /// </summary>
        private async Task<string> GenerateFinancialPositionReportAsync(IMediator mediator, ReportWindow window, CancellationToken cancellationToken)
        {
            var cashFlow = await mediator.Send(new GetCashFlowQuery
            {
                FromDate = window.UtcStart,
                ToDate = window.UtcEndExclusive
            }, cancellationToken);

            decimal inflowsIQD = cashFlow.CashInflowsIQD;
            decimal outflowsIQD = cashFlow.CashOutflowsIQD;
            decimal endingIQD = cashFlow.EndingBalanceIQD;

            decimal inflowsUSD = cashFlow.CashInflowsUSD;
            decimal outflowsUSD = cashFlow.CashOutflowsUSD;
            decimal endingUSD = cashFlow.EndingBalanceUSD;

            return $"<b>💰 الموقف المالي (الخزينة)</b>\n" +
                   $"واردات اليوم النقدية: <code>{inflowsIQD:N0} د.ع</code> | <code>{inflowsUSD:N2} $</code>\n" +
                   $"مدفوعات اليوم النقدية: <code>{outflowsIQD:N0} د.ع</code> | <code>{outflowsUSD:N2} $</code>\n" +
                   $"<b>الرصيد الكلي في الخزنة:</b> <code>{endingIQD:N0} د.ع</code> | <code>{endingUSD:N2} $</code>";
        }

        /// <summary>
        /// Registered with StartReceiving as the polling error handler; it only logs and returns.
        /// </summary>
        private Task HandlePollingErrorAsync(ITelegramBotClient botClient, Exception exception, CancellationToken cancellationToken)
        {
            _logger.LogError(exception, "Telegram API Error");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends a file to the configured chat for other parts of the program and returns silently
        /// when the bot is not running or no chat id is stored. Unlike SendMessageAsync it does not
        /// catch errors, so a missing file or a failed upload reaches the caller.
        /// </summary>
        public async Task SendDocumentAsync(string filePath, string caption = "", CancellationToken cancellationToken = default)
        {
            if (_botClient == null) return;

            using var scope = _scopeFactory.CreateScope();
            var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            var config = await uow.Repository<AppConfiguration>().Query().FirstOrDefaultAsync(cancellationToken);

            if (config == null || string.IsNullOrEmpty(config.TelegramChatId)) return;

            await using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var inputFile = InputFile.FromStream(fileStream, Path.GetFileName(filePath));

            // The stored chat id is passed as its string, not parsed to a number the way the daily
            // trigger does.
            await _botClient.SendDocument(
                chatId: config.TelegramChatId, 
                document: inputFile, 
                caption: caption, 
                cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Messages use HTML parse mode, so callers must escape literal &lt;, &gt; and &amp; in
        /// text. Telegram rejects malformed markup, and that error is logged here rather than
        /// thrown, as are other send failures.
        /// </summary>
        public async Task SendMessageAsync(string text, CancellationToken cancellationToken = default)
        {
            if (_botClient == null) return;

            using var scope = _scopeFactory.CreateScope();
            var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            var config = await uow.Repository<AppConfiguration>().Query().FirstOrDefaultAsync(cancellationToken);

            if (config == null || string.IsNullOrEmpty(config.TelegramChatId)) return;

            try
            {
                await _botClient.SendMessage(config.TelegramChatId, text, parseMode: ParseMode.Html, cancellationToken: cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Telegram API Error");
            }
        }

        public async Task SendAlertAsync(string alertMessage, CancellationToken cancellationToken = default)
        {
            // Adds a bold security-alert heading and goes through SendMessageAsync, so it shares
            // that method's silent skip and error logging.
            await SendMessageAsync($"🚨 <b>تنبيه أمني:</b>\n{alertMessage}", cancellationToken);
        }

        /// <summary>
        /// Sends today's closing report and then a database backup to the configured chat. It needs
        /// a running bot, a stored chat id and that id parsing as a long; if any of these is
        /// missing the method ends without sending anything.
        /// </summary>
        public async Task TriggerDailyComprehensiveReportAsync(CancellationToken cancellationToken = default)
        {
            if (_botClient == null) return;

            using var scope = _scopeFactory.CreateScope();
            var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();

            var config = await uow.Repository<AppConfiguration>().Query().FirstOrDefaultAsync(cancellationToken);

            if (config == null || string.IsNullOrEmpty(config.TelegramChatId)) return;

            // A stored id that is not a valid integer ends the method here, though
            // SendMessageAsync would still try to use it as a string.
            if (!long.TryParse(config.TelegramChatId, out long chatId)) return;

            var window = BotReportCalculator.ComputeReportWindow(0);

            await _botClient.SendMessage(
                chatId,
                "<i>جاري إعداد تقرير الإغلاق اليومي الشامل...</i>",
                parseMode: ParseMode.Html,
                cancellationToken: cancellationToken);

            // Same daily sections as the on-demand comprehensive report except scrap gold, and the
            // closing line announces the backup that follows.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"<b>📋 تقرير الإغلاق اليومي ({window.LocalStart:yyyy-MM-dd})</b>");
            sb.AppendLine("────────────────────");

            sb.AppendLine(await GenerateSalesReportAsync(uow, window, cancellationToken));
            sb.AppendLine("────────────────────");
            sb.AppendLine(await GeneratePurchasesReportAsync(uow, window, cancellationToken));
            sb.AppendLine("────────────────────");
            sb.AppendLine(await GenerateExpensesReportAsync(uow, window, cancellationToken));
            sb.AppendLine(await GenerateInventoryReportAsync(uow, cancellationToken));
            sb.AppendLine("────────────────────");
            sb.AppendLine(await GenerateFinancialPositionReportAsync(mediator, window, cancellationToken));
            sb.AppendLine("────────────────────\n<i>نهاية التقرير - سيتم أخذ نسخة احتياطية الآن ✨</i>");

            await _botClient.SendMessage(
                chatId,
                sb.ToString(),
                parseMode: ParseMode.Html,
                cancellationToken: cancellationToken);

            // The backup starts only after the report message has been sent, and reuses this
            // call's unit of work; its own errors are handled inside that method.
            await GenerateAndSendDatabaseBackupAsync(uow, chatId, _botClient, cancellationToken);
        }

        /// <summary>
        /// Net income comes from the income statement, assets and liabilities from the balance
        /// sheet, each in IQD, USD and gold grams with three decimals. Any exception becomes a
        /// short Arabic error text that is sent like a normal report.
        /// </summary>
        private async Task<string> GenerateFinancialDashboardSummaryAsync(IMediator mediator, CancellationToken cancellationToken)
        {
            try
            {
                // Full-history: no date filter — this is the "all-time" overview, not the daily report window.
                var incomeStatement = await mediator.Send(new GetIncomeStatementQuery { FromDate = null, ToDate = null }, cancellationToken);
                var balanceSheet = await mediator.Send(new GetBalanceSheetQuery { AsOfDate = null }, cancellationToken);

                return $"<b>📊 خلاصة التقارير والإحصائيات</b>\n\n" +
                       $"<b>صافي الأرباح (Net Income):</b>\n" +
                       $"دينار: <code>{incomeStatement.NetIncomeIQD:N0}</code> | دولار: <code>{incomeStatement.NetIncomeUSD:N2}</code> | ذهب: <code>{incomeStatement.NetIncomeGold:N3}g</code>\n\n" +
                       $"<b>إجمالي الأصول (Total Assets):</b>\n" +
                       $"دينار: <code>{balanceSheet.TotalAssetsIQD:N0}</code> | دولار: <code>{balanceSheet.TotalAssetsUSD:N2}</code> | ذهب: <code>{balanceSheet.TotalAssetsGold:N3}g</code>\n\n" +
                       $"<b>إجمالي الخصوم (Liabilities):</b>\n" +
                       $"دينار: <code>{balanceSheet.TotalLiabilitiesIQD:N0}</code> | دولار: <code>{balanceSheet.TotalLiabilitiesUSD:N2}</code> | ذهب: <code>{balanceSheet.TotalLiabilitiesGold:N3}g</code>";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error generating financial dashboard summary");
                return "حدث خطأ أثناء جلب البيانات.";
            }
        }

        /// <summary>
        /// Sums the debit and credit columns over every row the trial balance returns and prints
        /// the row count under the active-accounts heading; with no rows every total is 0. Only IQD
        /// and USD are shown.
        /// </summary>
        private async Task<string> GenerateTrialBalanceSummaryAsync(IMediator mediator, CancellationToken cancellationToken)
        {
            try
            {
                var trialBalance = await mediator.Send(new GetTrialBalanceQuery { FromDate = null, ToDate = null }, cancellationToken);
                
                var totalDebitIQD = trialBalance.Sum(x => x.TotalDebitIQD);
                var totalCreditIQD = trialBalance.Sum(x => x.TotalCreditIQD);
                var totalDebitUSD = trialBalance.Sum(x => x.TotalDebitUSD);
                var totalCreditUSD = trialBalance.Sum(x => x.TotalCreditUSD);

                return $"<b>⚖️ خلاصة ميزان المراجعة</b>\n\n" +
                       $"عدد الحسابات الفعالة: <code>{trialBalance.Count}</code>\n\n" +
                       $"<b>المجاميع (دينار):</b>\n" +
                       $"إجمالي المدين: <code>{totalDebitIQD:N0}</code>\n" +
                       $"إجمالي الدائن: <code>{totalCreditIQD:N0}</code>\n\n" +
                       $"<b>المجاميع (دولار):</b>\n" +
                       $"إجمالي المدين: <code>{totalDebitUSD:N2}</code>\n" +
                       $"إجمالي الدائن: <code>{totalCreditUSD:N2}</code>\n\n" +
                       $"<i>لمشاهدة الأرصدة التفصيلية لكل حساب يرجى الرجوع للبرنامج.</i>";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error generating trial balance summary");
                return "حدث خطأ أثناء جلب ميزان المراجعة.";
            }
        }

        /// <summary>
        /// Revenue and expense totals are summed here from the statement's lines in IQD only, while
        /// net income is read from the statement's own totals in all three units.
        /// </summary>
        private async Task<string> GenerateIncomeStatementSummaryAsync(IMediator mediator, CancellationToken cancellationToken)
        {
            try
            {
                var incomeStatement = await mediator.Send(new GetIncomeStatementQuery { FromDate = null, ToDate = null }, cancellationToken);

                var summary = new System.Text.StringBuilder();
                summary.AppendLine("<b>📈 قائمة الدخل المبسطة</b>\n");
                
                summary.AppendLine($"<b>إجمالي الإيرادات (دينار):</b> <code>{incomeStatement.Revenues.Sum(x => x.BalanceIQD):N0}</code>");
                summary.AppendLine($"<b>إجمالي المصروفات (دينار):</b> <code>{incomeStatement.Expenses.Sum(x => x.BalanceIQD):N0}</code>\n");
                
                summary.AppendLine("<b>صافي الدخل (الأرباح/الخسائر):</b>");
                summary.AppendLine($"دينار: <code>{incomeStatement.NetIncomeIQD:N0}</code>");
                summary.AppendLine($"دولار: <code>{incomeStatement.NetIncomeUSD:N2}</code>");
                summary.AppendLine($"ذهب: <code>{incomeStatement.NetIncomeGold:N3}g</code>");

                return summary.ToString();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error generating income statement summary");
                return "حدث خطأ أثناء جلب قائمة الدخل.";
            }
        }

        /// <summary>
        /// Asset totals come straight from the query result, while liabilities and equity are
        /// summed here from their lines; all values cover full history because AsOfDate is null.
        /// </summary>
        private async Task<string> GenerateBalanceSheetSummaryAsync(IMediator mediator, CancellationToken cancellationToken)
        {
            try
            {
                var balanceSheet = await mediator.Send(new GetBalanceSheetQuery { AsOfDate = null }, cancellationToken);

                var summary = new System.Text.StringBuilder();
                summary.AppendLine("<b>🏛️ الميزانية العمومية (المركز المالي)</b>\n");
                
                summary.AppendLine("<b>إجمالي الأصول (Assets):</b>");
                summary.AppendLine($"دينار: <code>{balanceSheet.TotalAssetsIQD:N0}</code>");
                summary.AppendLine($"دولار: <code>{balanceSheet.TotalAssetsUSD:N2}</code>\n");
                
                summary.AppendLine("<b>الخصوم (Liabilities):</b>");
                summary.AppendLine($"دينار: <code>{balanceSheet.Liabilities.Sum(x => x.BalanceIQD):N0}</code>");
                summary.AppendLine($"دولار: <code>{balanceSheet.Liabilities.Sum(x => x.BalanceUSD):N2}</code>\n");

                summary.AppendLine("<b>حقوق الملكية (Equity):</b>");
                summary.AppendLine($"دينار: <code>{balanceSheet.Equity.Sum(x => x.BalanceIQD):N0}</code>");
                summary.AppendLine($"دولار: <code>{balanceSheet.Equity.Sum(x => x.BalanceUSD):N2}</code>\n");

                // This line adds the equity totals to TotalLiabilitiesIQD/USD under a heading for
                // liabilities plus equity.
                summary.AppendLine("<b>إجمالي الخصوم + الملكية:</b>");
                summary.AppendLine($"دينار: <code>{balanceSheet.TotalLiabilitiesIQD + balanceSheet.TotalEquityIQD:N0}</code>");
                summary.AppendLine($"دولار: <code>{balanceSheet.TotalLiabilitiesUSD + balanceSheet.TotalEquityUSD:N2}</code>");

                return summary.ToString();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error generating balance sheet summary");
                return "حدث خطأ أثناء جلب الميزانية العمومية.";
            }
        }

        /// <summary>
        /// Called with today's UTC bounds. The count shown is the result's TotalCount, while the
        /// debit and credit sums run only over the Items actually returned.
        /// </summary>
        private async Task<string> GenerateJournalEntriesSummaryAsync(IMediator mediator, System.DateTime startDate, System.DateTime endDate, CancellationToken cancellationToken)
        {
            try
            {
                var result = await mediator.Send(new GetJournalEntriesQuery { FromDate = startDate, ToDate = endDate }, cancellationToken);
                
                var totalDebitIQD = result.Items.Sum(x => x.TotalDebitIQD);
                var totalCreditIQD = result.Items.Sum(x => x.TotalCreditIQD);
                
                return $"<b>📝 ملخص قيود اليومية (اليوم)</b>\n\n" +
                       $"عدد القيود المسجلة اليوم: <code>{result.TotalCount}</code>\n\n" +
                       $"إجمالي الحركات المدينة (دينار): <code>{totalDebitIQD:N0}</code>\n" +
                       $"إجمالي الحركات الدائنة (دينار): <code>{totalCreditIQD:N0}</code>";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error generating journal entries summary");
                return "حدث خطأ أثناء جلب قيود اليومية.";
            }
        }

        /// <summary>
        /// Shows starting balance, inflows, outflows and ending balance in IQD only. The catch text
        /// points at the treasury account setup, but any exception from the query lands in it.
        /// </summary>
        private async Task<string> GenerateCashFlowSummaryAsync(IMediator mediator, System.DateTime startDate, System.DateTime endDate, CancellationToken cancellationToken)
        {
            try
            {
                var result = await mediator.Send(new GetCashFlowQuery { FromDate = startDate, ToDate = endDate }, cancellationToken);
                
                return $"<b>💸 التدفقات النقدية (اليوم)</b>\n\n" +
                       $"الرصيد الافتتاحي: <code>{result.StartingBalanceIQD:N0} د.ع</code>\n" +
                       $"إجمالي المقبوضات: <code>{result.CashInflowsIQD:N0} د.ع</code>\n" +
                       $"إجمالي المدفوعات: <code>{result.CashOutflowsIQD:N0} د.ع</code>\n" +
                       $"الرصيد الختامي المتوقع: <code>{result.EndingBalanceIQD:N0} د.ع</code>";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error generating cash flow summary");
                return "حدث خطأ أثناء جلب التدفقات النقدية. (تأكد من إعداد حساب الخزينة بشكل صحيح)";
            }
        }

        #endregion
    }
}
