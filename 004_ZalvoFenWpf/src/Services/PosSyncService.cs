/*
 * Keeps this POS machine in step with the others through a SignalR hub. ConnectAsync first gets a
 * bearer token by posting the decrypted sync key to the API. It then builds the hub connection and
 * subscribes to the ItemSold, PriceUpdated and DayClosed server messages, re-raising each as a
 * .NET event on the WPF dispatcher. The Notify methods send the matching hub calls only while the
 * connection is Connected; otherwise they just log. Failures go to pos_sync_error.txt rather than
 * being thrown, so callers learn of problems only through OnConnectionStateChanged and the log.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using ZalvoFen.Wpf.Helpers;

namespace ZalvoFen.Wpf.Services
{
    /// <summary>
    /// Listens to server-side SignalR events.
    /// Authenticates using a JWT access token obtained with the machine sync key.
    /// </summary>
    public class PosSyncService : IDisposable
    {
        /// <summary>
        /// Null until ConnectAsync builds it, and set back to null if building or starting fails,
        /// so a later ConnectAsync can try again.
        /// </summary>
        private HubConnection? _connection;
        private readonly string _hubUrl;
        private readonly string _apiBaseUrl;
        private bool _disposed;
        /// <summary>
        /// Holds the decrypted SyncKey setting; when it is empty, the token request goes out
        /// without the X-Sync-Key header.
        /// </summary>
        private readonly string _syncKey; // machine sync key for token endpoint

        /// <summary>Fired when another cashier/machine sells an item.</summary>
        public event Action<string, string, string>? OnItemSold;
        /// <summary>Fired when the gold price is updated.</summary>
        public event Action<decimal, decimal, decimal>? OnPriceUpdated;
        /// <summary>Fired when a day is closed on any machine.</summary>
        public event Action? OnDayClosed;
        /// <summary>Fired when the SignalR connection state changes (connected/disconnected).</summary>
        public event Action<bool>? OnConnectionStateChanged;

        /// <summary>
        /// False when no connection exists, because the null-conditional yields null, which does
        /// not equal Connected.
        /// </summary>
        public bool IsConnected => _connection?.State == HubConnectionState.Connected;

        public PosSyncService(IConfiguration configuration)
        {
            _hubUrl = configuration["SignalR:HubUrl"] 
                ?? "https://localhost:5001/poshub";
            _apiBaseUrl = configuration["ApiBaseUrl"] 
                ?? "https://localhost:5001";
            _syncKey = ConfigurationProtector.Decrypt(configuration["SyncKey"] ?? string.Empty);
        }

        /// <summary>
        /// Obtains a JWT access token using machine-bound SyncKey only.
        /// </summary>
        private async Task<string?> GetTokenFromApiAsync()
        {
            // Any exception, including the 5-second timeout, a non-JSON body or a missing token
            // property, is logged and becomes a null result.
            try
            {
                using var httpClient = new System.Net.Http.HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(5);

                using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, $"{_apiBaseUrl}/api/auth/sync-token");
                // Send machine-bound sync key (machine auto-auth)
                if (!string.IsNullOrEmpty(_syncKey))
                    req.Headers.Add("X-Sync-Key", _syncKey);

                var response = await httpClient.SendAsync(req);
                // A non-success status skips this block and returns null without writing anything
                // to the log.
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(json);
                    return doc.RootElement.GetProperty("token").GetString();
                }
            }
            catch (Exception ex)
            {
                ApplicationDataPaths.AppendLog("pos_sync_error.txt", $"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}] GetToken failed: {ex.Message}\n");
            }
            return null;
        }

        public async Task ConnectAsync()
        {
            // Returns at once if a connection was already built, even one still starting; only a
            // failed start clears the field.
            if (_connection is not null) return;

            var token = await GetTokenFromApiAsync();
            if (string.IsNullOrEmpty(token))
            {
                ApplicationDataPaths.AppendLog("pos_sync_error.txt", $"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}] Failed to get token. Cannot connect to SignalR.\n");
                return;
            }

            try
            {
                // Automatic reconnect tries immediately, then after 2, 5 and 15 seconds; once
                // those four attempts fail, the connection closes and the Closed handler below
                // takes over.
                _connection = new HubConnectionBuilder()
                    .WithUrl(_hubUrl, options =>
                    {
                        // The provider returns the token fetched above on every request, automatic
                        // reconnects included, instead of requesting a new one.
                        options.AccessTokenProvider = () => Task.FromResult<string?>(token);
                    })
                    .WithAutomaticReconnect(new[] {
                        TimeSpan.Zero,
                        TimeSpan.FromSeconds(2),
                        TimeSpan.FromSeconds(5),
                        TimeSpan.FromSeconds(15)
                    })
                    .Build();

                // Each handler hands its event to the WPF dispatcher with InvokeAsync, so
                // subscribers run on the UI thread and can touch UI objects.
                _connection.On<string, string, string>("ItemSold", (barcode, invoice, soldBy) =>
                {
                    System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                        OnItemSold?.Invoke(barcode, invoice, soldBy));
                });

                _connection.On<decimal, decimal, decimal>("PriceUpdated", (p24, p21, p18) =>
                {
                    System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                        OnPriceUpdated?.Invoke(p24, p21, p18));
                });

                _connection.On("DayClosed", () =>
                {
                    System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                        OnDayClosed?.Invoke());
                });

                // Runs once the connection has closed, including after automatic reconnect gives
                // up; it reports disconnected, waits 5 seconds, makes one manual restart attempt
                // and logs if that fails.
                _connection.Closed += async ex =>
                {
                    _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                        OnConnectionStateChanged?.Invoke(false));
                    await Task.Delay(5000);
                    try
                    {
                        await _connection.StartAsync();
                        _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                            OnConnectionStateChanged?.Invoke(true));
                    }
                    catch (Exception reconnectEx) { ApplicationDataPaths.AppendLog("pos_sync_error.txt", $"Reconnect failed: {reconnectEx.Message}\n"); }
                };

                _connection.Reconnecting += ex =>
                {
                    System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                        OnConnectionStateChanged?.Invoke(false));
                    return Task.CompletedTask;
                };

                _connection.Reconnected += connectionId =>
                {
                    System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                        OnConnectionStateChanged?.Invoke(true));
                    return Task.CompletedTask;
                };

                await _connection.StartAsync();
                // Unlike the handlers above, this event is raised without the dispatcher, on
                // whichever thread resumes after StartAsync.
                OnConnectionStateChanged?.Invoke(true);
            }
            catch (Exception ex)
            {
                ApplicationDataPaths.AppendLog("pos_sync_error.txt", $"Connect failed: {ex.Message}\n");
                // Clearing the field makes IsConnected report false and lets a later ConnectAsync
                // call start over.
                _connection = null;
                OnConnectionStateChanged?.Invoke(false);
            }
        }

        public async Task NotifyItemSoldAsync(string barcode, string invoiceNumber, string soldBy)
        {
            try
            {
                // A notification made while not connected is dropped, not queued; the log entry
                // includes the current state, or nothing when no connection exists.
                if (_connection?.State == HubConnectionState.Connected)
                    await _connection.InvokeAsync("NotifyItemSold", barcode, invoiceNumber, soldBy);
                else
                    ApplicationDataPaths.AppendLog("pos_sync_error.txt", $"NotifyItemSold skipped: not connected (state={_connection?.State})\n");
            }
            catch (Exception ex) { ApplicationDataPaths.AppendLog("pos_sync_error.txt", $"NotifyItemSold failed: {ex.Message}\n"); }
        }

        public async Task NotifyPriceUpdateAsync(decimal price24k, decimal price21k, decimal price18k)
        {
            try
            {
                // Like the item-sold case, a price update sent while disconnected is logged and
                // lost.
                if (_connection?.State == HubConnectionState.Connected)
                    await _connection.InvokeAsync("NotifyPriceUpdate", price24k, price21k, price18k);
                else
                    ApplicationDataPaths.AppendLog("pos_sync_error.txt", $"NotifyPriceUpdate skipped: not connected\n");
            }
            catch (Exception ex) { ApplicationDataPaths.AppendLog("pos_sync_error.txt", $"NotifyPriceUpdate failed: {ex.Message}\n"); }
        }

        public async Task NotifyDayClosedAsync()
        {
            try
            {
                // A day-close notice is only sent while Connected; other machines never hear of
                // one made offline.
                if (_connection?.State == HubConnectionState.Connected)
                    await _connection.InvokeAsync("NotifyDayClosed");
                else
                    ApplicationDataPaths.AppendLog("pos_sync_error.txt", $"NotifyDayClosed skipped: not connected\n");
            }
            catch (Exception ex) { ApplicationDataPaths.AppendLog("pos_sync_error.txt", $"NotifyDayClosed failed: {ex.Message}\n"); }
        }

        public void Dispose()
        {
            // Repeated Dispose calls return here after the first one has set the flag.
            if (_disposed) return;
            _disposed = true;
            // Disposal is started but not awaited, so Dispose can return before the connection has
            // finished shutting down.
            _connection?.DisposeAsync().AsTask().ConfigureAwait(false);
        }
    }
}
