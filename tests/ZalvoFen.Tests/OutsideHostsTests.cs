/*
 * Drives the scale service and the Telegram bot service through the program's own dependency
 * injection, against python3 scripts in stubs/ started per test. The StandIn class runs a script
 * and waits for its READY line. For the bot it posts updates to the script's test endpoint and
 * polls the messages the bot sent; for the scale it writes readings to the script's input.
 * StartBotAsync saves the chat id and token, picks the registered TelegramBotService and starts
 * it, and BotProgram stops it before disposing the fixture. The scale test also needs a native
 * shim loaded once per process by LoadModemLines.
 */
using System.Diagnostics;
using System.IO.Ports;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Settings;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Infrastructure.Services;
using Xunit;
using static ZalvoFen.Tests.ShopSetup;

namespace ZalvoFen.Tests;

/// <summary>
/// The scale and the Telegram bot through the program's own services, against the stand-ins in
/// stubs/ (started here with python3 for the length of each test).
/// </summary>
public class OutsideHostsTests
{
    /// <summary>
    /// The owner's chat id, saved into the settings so that only this chat is answered and
    /// notifications go to it.
    /// </summary>
    private const string ChatId = "4242";
    /// <summary>
    /// One bound for every wait here: process start-up, HTTP calls, weight and error events, and
    /// polling for sent messages.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    [Fact]
    public async Task Scale_from_the_settings_reads_the_weight_sent_and_blocks_one_above_the_limit()
    {
        // The 1000 limit is what makes the 1500.00 reading below get blocked.
        using var app = new ProgramFixture(new Dictionary<string, string?> { ["ScaleSettings:MaxWeightLimit"] = "1000" });
        await app.SignInAsAdminAsync();
        // Upper-case already, as ConnectAsync upper-cases the port name; relative to the working directory.
        var port = "SCALE-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        // Saving then reading back the settings makes the connection use what the settings screen
        // would store, including the 9600 baud rate.
        await app.SendAsync(Settings(scaleComPort: port));
        var settings = await app.SendAsync(new GetSystemSettingsQuery());

        using var device = StandIn.Start("scale/scale.py", port);
        try
        {
            LoadModemLines();
            var scale = app.Services.GetRequiredService<IScaleService>();
            // Continuations run asynchronously so the scale's event handler does not carry on into
            // the test's code when it completes the task.
            var weight = new TaskCompletionSource<decimal>(TaskCreationOptions.RunContinuationsAsynchronously);
            var blocked = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            scale.OnWeightReceived += w => weight.TrySetResult(w);
            // Every error text except that one completes the blocked task, so only the rejection
            // of an over-limit reading is awaited.
            scale.OnError += e => { if (e != "مفصول") blocked.TrySetResult(e); };

            // The settings screen's scale test: the port and baud rate the settings hold.
            await scale.ConnectAsync(settings.ScaleComPort, settings.ScaleBaudRate);
            Assert.True(scale.IsConnected);

            device.Send("12.35");
            // A reading within the limit arrives as a decimal weight event.
            Assert.Equal(12.35m, await weight.Task.WaitAsync(Wait));

            device.Send("1500.00");
            // 1500.00 is above the configured 1000, so it comes back as an error instead of a
            // weight.
            Assert.Equal("قراءة غير منطقية (تم حظر الوزن)", await blocked.Task.WaitAsync(Wait));
            await scale.DisconnectAsync();
            Assert.False(scale.IsConnected);
        }
        finally
        {
            // Removes the file named by the port from the working directory whether the test
            // passed or failed.
            File.Delete(port);
        }
    }

    [Fact]
    public async Task Bot_answers_the_daily_sales_and_purchases_buttons_from_the_owner_and_refuses_other_chats()
    {
        using var api = StandIn.Start("telegram-bot-api/server.py");
        await using var program = await StartBotAsync(api);
        var app = program.App;

        // 10 g bought for cash at 100,000 a gram, a ring made from it, and the ring sold at the POS.
        await app.SendAsync(Purchase(await SupplierAsync(app, "مورد الذهب"), "مورد الذهب", "Cash", Gold21(10m, 1_000_000m)));
        var ring = await AddPieceAsync(app, "", 5.5m, 10_000m);
        // 5.5 g at 110,000 (21K) plus 10,000 labour a gram, and 15% VAT; a cash sale is paid in full.
        await app.SendAsync(CashSale("INV-1", 759_000m, ring));

        await api.QueueMessageAsync(ChatId, "📈 المبيعات اليومية");
        // The bot's answer is found by polling the messages it sent through the API script, not by
        // a return value.
        var report = await api.WaitForMessageAsync(m => m.Text.Contains("ملخص المبيعات"));
        Assert.Equal(ChatId, report.ChatId);
        Assert.Contains("عدد الفواتير: <code>1</code>", report.Text);
        Assert.Contains($"الوزن المباع: <code>{5.5m:N2}g</code>", report.Text);
        Assert.Contains($"إجمالي المبالغ المحصلة: <code>{759_000m:N0} د.ع</code>", report.Text);
        // The 55,000 is the ring's labour: 5.5 g at 10,000 a gram.
        Assert.Contains($"إجمالي الأرباح والأجور: <code>{55_000m:N0} د.ع</code>", report.Text);

        await api.QueueMessageAsync(ChatId, "📉 المشتريات اليومية");
        var purchases = await api.WaitForMessageAsync(m => m.Text.Contains("مشتريات الذهب (وزن)"));
        Assert.Contains($"مشتريات الذهب (وزن): <code>{10m:N2}g</code>", purchases.Text);
        Assert.Contains($"مشتريات الذهب (مبلغ): <code>{1_000_000m:N0} د.ع</code>", purchases.Text);

        await api.QueueMessageAsync("777", "📈 المبيعات اليومية");
        // Chat 777 differs from the saved chat id, so it gets a refusal instead of a report.
        var refusal = await api.WaitForMessageAsync(m => m.ChatId == "777");
        Assert.Contains("غير مصرح", refusal.Text);
        // Exactly one sales summary was sent, so the refused chat triggered no report.
        Assert.Single(await api.SentAsync(), m => m.Text.Contains("ملخص المبيعات"));
    }

    [Fact]
    public async Task Daily_report_and_screen_notifications_go_to_the_configured_chat()
    {
        using var api = StandIn.Start("telegram-bot-api/server.py");
        await using var program = await StartBotAsync(api);
        var app = program.App;
        var bot = app.Services.GetRequiredService<ITelegramBotService>();

        // What DailyReportHostedService does at 23:00.
        await bot.TriggerDailyComprehensiveReportAsync();
        // The bot's report is awaited by waiting for a message that contains the heading text.
        var report = await api.WaitForMessageAsync(m => m.Text.Contains("تقرير الإغلاق اليومي ("));
        Assert.Equal(ChatId, report.ChatId);
        Assert.Contains("ملخص المبيعات", report.Text);

        await bot.SendMessageAsync("📉 <b>تسجيل مصروف جديد</b>\nالمبلغ: <code>25,000 د.ع</code>");
        var notice = await api.WaitForMessageAsync(m => m.Text.StartsWith("📉"));
        Assert.Equal(ChatId, notice.ChatId);
        // The parse mode is compared case-insensitively, and the bot has to send messages as HTML.
        Assert.Equal("html", notice.ParseMode?.ToLowerInvariant());
    }

    [Fact]
    public async Task Without_a_token_the_bot_does_not_start_and_sends_nothing()
    {
        using var api = StandIn.Start("telegram-bot-api/server.py");
        // With no token the database update is skipped, so the bot starts without one.
        await using var program = await StartBotAsync(api, token: null);
        var app = program.App;

        await app.Services.GetRequiredService<ITelegramBotService>().SendMessageAsync("تنبيه");
        await app.Services.GetRequiredService<ITelegramBotService>().TriggerDailyComprehensiveReportAsync();
        // Neither the direct message nor the daily report reached the API script.
        Assert.Empty(await api.SentAsync());
    }

    /// <summary>
    /// The program with the Bot API pointed at the stand-in, the owner's chat id saved from the
    /// settings screen, and the bot started as the host starts its hosted services.
    /// </summary>
    private static async Task<BotProgram> StartBotAsync(StandIn api, string? token = "123456:STAND-IN")
    {
        // The Bot API base address points at the script's own address, taken from its READY line.
        var app = await OpenShopAsync(settings: new Dictionary<string, string?> { ["Telegram:ApiBaseUrl"] = api.Address });
        await app.SendAsync(Settings(telegramChatId: ChatId));
        if (token != null)
        {
            // The settings command encrypts the token with Windows DPAPI, which this machine lacks;
            // a token kept unencrypted is what EncryptionService.Decrypt passes through.
            await using var db = app.NewContext();
            // Writes the token straight into the configuration row, bypassing the settings
            // command.
            await db.Set<AppConfiguration>().ExecuteUpdateAsync(s => s.SetProperty(c => c.TelegramBotToken, token));
        }

        // Takes the TelegramBotService registered as a hosted service, and asserts it is the same
        // instance handed out as ITelegramBotService. Messages sent through the interface then go
        // through the bot that is started.
        var bot = app.Services.GetServices<IHostedService>().OfType<TelegramBotService>().Single();
        Assert.Same(app.Services.GetRequiredService<ITelegramBotService>(), bot);
        await bot.StartAsync(CancellationToken.None);
        return new BotProgram(app, bot);
    }

    /// <summary>The program with its bot running; disposing it stops the bot as the host does.</summary>
    private sealed class BotProgram(ProgramFixture app, IHostedService bot) : IAsyncDisposable
    {
        public ProgramFixture App => app;

        public async ValueTask DisposeAsync()
        {
            // The bot stops before the fixture is disposed, so it is no longer running when the
            // program's services go away.
            await bot.StopAsync(CancellationToken.None);
            app.Dispose();
        }
    }

    /// <summary>
    /// Every argument is fixed except the chat id and the scale port; the baud rate stays 9600.
    /// </summary>
    private static SaveSystemSettingsCommand Settings(string telegramChatId = "", string scaleComPort = "") =>
        new("محل الذهب", "بغداد", "", "07700000000", 0m, 0m, "", 1500m, 1600m, "", telegramChatId,
            0m, 0m, 0m, 0m, false, 8m, "", 0, scaleComPort, 9600, "", null, false, "");

    /// <summary>
    /// Lazy builds and installs the shim once per test process. NativeLibrary.SetDllImportResolver
    /// throws if a resolver is already set for the same assembly.
    /// </summary>
    private static readonly Lazy<bool> ModemLinesLoaded = new(() =>
    {
        // A pseudo-terminal has no DTR/RTS lines, which the scale service raises on opening; the
        // stand-in's stubs/scale/modemlines.c takes them in place of .NET's own native library.
        var native = Path.Combine(AppContext.BaseDirectory, "runtimes", RuntimeInformation.RuntimeIdentifier, "native");
        var library = Path.Combine(AppContext.BaseDirectory, "modemlines.so");
        // The shim links against .NET's own libSystem.IO.Ports.Native.so from
        // runtimes/<rid>/native, with an rpath to that folder so the library is found at load
        // time.
        var cc = Process.Start(new ProcessStartInfo("cc", ["-shared", "-fPIC", "-o", library,
            Path.Combine(StandIn.Stubs, "scale", "modemlines.c"), "-Wl,--no-as-needed", "-L" + native,
            "-l:libSystem.IO.Ports.Native.so", "-Wl,-rpath," + native, "-ldl"]))!;
        cc.WaitForExit();
        // A failed compile stops the test here rather than at the first serial-port call.
        Assert.Equal(0, cc.ExitCode);
        NativeLibrary.SetDllImportResolver(typeof(SerialPort).Assembly,
            (name, _, _) => name == "libSystem.IO.Ports.Native" ? NativeLibrary.Load(library) : IntPtr.Zero);
        return true;
    });

    /// <summary>
    /// Reading Value forces the one-time build and resolver setup before the scale service opens
    /// its port.
    /// </summary>
    private static void LoadModemLines() => _ = ModemLinesLoaded.Value;

    /// <summary>A stand-in of stubs/ running as a python3 child process.</summary>
    private sealed class StandIn : IDisposable
    {
        public static readonly string Stubs = FindStubs();
        private static readonly HttpClient Http = new() { Timeout = Wait };
        private readonly Process _process;

        private StandIn(Process process, string ready)
        {
            _process = process;
            // The second space-separated word of the READY line is the listening address. Scripts
            // that print no address, such as the scale's, get an empty string.
            Address = ready.Split(' ').ElementAtOrDefault(1) ?? "";
        }

        /// <summary>The address the stand-in listens on, if it is a server.</summary>
        public string Address { get; }

        public static StandIn Start(string script, params string[] args)
        {
            // Both standard streams are redirected: output carries the READY line, input carries
            // scale readings.
            var start = new ProcessStartInfo("python3") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(Stubs, script));
            foreach (var arg in args) start.ArgumentList.Add(arg);
            var process = Process.Start(start)!;
            var ready = process.StandardOutput.ReadLineAsync();
            // A script that prints nothing within Wait, or a first line not starting with READY,
            // is killed and reported as not started.
            if (!ready.Wait(Wait) || ready.Result?.StartsWith("READY") != true)
            {
                process.Kill();
                throw new InvalidOperationException($"{script} did not start.");
            }
            return new StandIn(process, ready.Result);
        }

        /// <summary>One line to the stand-in's input (the scale's next reading).</summary>
        public void Send(string line)
        {
            _process.StandardInput.WriteLine(line);
            // Flushing pushes each reading to the script at once instead of leaving it buffered.
            _process.StandardInput.Flush();
        }

        /// <summary>
        /// Posts an incoming message for the given chat to the script's test endpoint, for the bot
        /// to pick up as an update.
        /// </summary>
        public async Task QueueMessageAsync(string chatId, string text) =>
            (await Http.PostAsJsonAsync(Address + "/test/updates", new { chat_id = chatId, text })).EnsureSuccessStatusCode();

        public async Task<List<SentMessage>> SentAsync()
        {
            // The script returns every call the bot made as a JSON array. chat_id goes through
            // ToString so it reads the same whether sent as a number or a string.
            using var sent = JsonDocument.Parse(await Http.GetStringAsync(Address + "/test/sent"));
            return sent.RootElement.EnumerateArray().Select(m => new SentMessage(
                m.GetProperty("method").GetString()!, m.GetProperty("chat_id").ToString(),
                m.TryGetProperty("text", out var text) ? text.GetString()! : "",
                m.TryGetProperty("parse_mode", out var mode) ? mode.GetString() : null)).ToList();
        }

        public async Task<SentMessage> WaitForMessageAsync(Func<SentMessage, bool> match)
        {
            var until = DateTime.UtcNow + Wait;
            while (true)
            {
                // Only sendMessage calls are matched; other API methods the bot uses are skipped.
                var found = (await SentAsync()).FirstOrDefault(m => m.Method == "sendMessage" && match(m));
                if (found != null) return found;
                // After Wait has passed the loop throws, listing every sent text to show what the
                // bot did send.
                if (DateTime.UtcNow > until) throw new TimeoutException("The bot sent no such message: " + string.Join(" | ", (await SentAsync()).Select(m => m.Text)));
                await Task.Delay(100);
            }
        }

        public void Dispose()
        {
            // Kills the script only if it is still running, then waits for the exit before
            // releasing the process handle.
            if (!_process.HasExited) _process.Kill();
            _process.WaitForExit();
            _process.Dispose();
        }

        private static string FindStubs()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return Path.Combine(dir?.FullName ?? throw new DirectoryNotFoundException("stubs"), "stubs");
        }
    }

    private sealed record SentMessage(string Method, string ChatId, string Text, string? ParseMode);
}
