/*
 * Reads weights from a scale over a serial port and raises them as events once they hold steady.
 * ConnectAsync opens the port under a connection lock and starts a background loop that polls the
 * port every 100 ms. Incoming text goes through ProcessData, which keeps partial lines in a
 * buffer, takes a number from the newest complete line and rejects values outside 0 to the
 * configured limit. Accepted values pass through a stability gate that raises OnWeightReceived
 * only after a value has held for 400 ms. Failures and disconnects are reported through OnError
 * rather than thrown.
 */
using System.IO.Ports;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Infrastructure.Services;

public class SerialPortScaleService : IScaleService, IDisposable
{
    private readonly ILogger<SerialPortScaleService> _logger;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Taken from ScaleSettings:MaxWeightLimit; falls back to 5000 when that setting is missing or
    /// does not parse as a decimal in the current culture.
    /// </summary>
    private readonly decimal _maxWeightLimit;

    private SerialPort? _serialPort;
    private CancellationTokenSource? _cancellationTokenSource;
    private int _currentBaudRate;
    /// <summary>
    /// Holds text received after the last line break, so a reading split across two reads is joined
    /// before parsing.
    /// </summary>
    private string _buffer = string.Empty;
    private readonly SemaphoreSlim _connectionLock = new(1, 1);
    /// <summary>
    /// _currentPort and _currentBaudRate let ConnectAsync recognise a repeat request for the
    /// settings already open.
    /// </summary>
    private string _currentPort = string.Empty;

    // ── Stabilization gate (anti "random weights") ──
    // A weight is only emitted to the UI once it has been continuously
    // streamed for StabilityWindowMs.
    private const int StabilityWindowMs = 400;
    /// <summary>
    /// Guards _stabilityCts, _candidateWeight and _lastEmittedWeight, which the listener loop and
    /// the delayed emit tasks both touch.
    /// </summary>
    private readonly object _stabilityLock = new();
    private CancellationTokenSource? _stabilityCts;
    private decimal? _candidateWeight;
    private decimal? _lastEmittedWeight;

    public event Action<decimal>? OnWeightReceived;
    public event Action<string>? OnError;

    public bool IsConnected => _serialPort != null && _serialPort.IsOpen;

    public SerialPortScaleService(ILogger<SerialPortScaleService> logger, IConfiguration configuration)
    {
        _logger = logger;
        _configuration = configuration;

        _maxWeightLimit = decimal.TryParse(_configuration["ScaleSettings:MaxWeightLimit"], out decimal limit) ? limit : 5000m;
    }

    public async Task ConnectAsync(string comPort, int baudRate)
    {
        // Trimming and upper-casing means "com3 " and "COM3" count as the same port in the
        // comparison below.
        comPort = comPort?.Trim().ToUpper() ?? "";
        await _connectionLock.WaitAsync();
        try
        {
            if (_serialPort != null && _serialPort.IsOpen)
            {
                if (_currentPort == comPort && _currentBaudRate == baudRate)
                    return;

                // Different port OR different baud rate => DISCONNECT FIRST
                await DisconnectInternalAsync();
            }

            _currentPort = comPort;
            _currentBaudRate = baudRate;
            _cancellationTokenSource = new CancellationTokenSource();

            _serialPort = new SerialPort(comPort, baudRate, Parity.None, 8, StopBits.One)
            {
                ReadTimeout = 1000,
                WriteTimeout = 1000,
                DtrEnable = true, // Keep line active
                RtsEnable = true  // Keep line active
            };

            _serialPort.Open();
            _logger.LogInformation($"Successfully connected to scale on {comPort} at {baudRate} baud.");

            // The listener runs without being awaited, so ConnectAsync returns once the port is
            // open. Later read errors reach callers only through OnError.
            _ = Task.Run(() => ListenToScaleAsync(_cancellationTokenSource.Token));
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogError(ex, "Port access denied.");
            OnError?.Invoke($"المنفذ {comPort} قيد الاستخدام أو غير متاح.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to connect to scale on " + comPort);
            OnError?.Invoke("تعذر الاتصال بالميزان. تأكد من توصيله ثم حاول مجدداً.");
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    private async Task ListenToScaleAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested && _serialPort != null && _serialPort.IsOpen)
        {
            try
            {
                // ReadExisting returns whatever is buffered without waiting, so the 100 ms delay
                // below sets the polling rate.
                string indata = _serialPort.ReadExisting();
                if (!string.IsNullOrEmpty(indata))
                {
                    ProcessData(indata);
                }

                await Task.Delay(100, token);
            }
            catch (IOException ex)
            {
                _logger.LogWarning(ex, "Scale disconnected unexpectedly.");
                OnError?.Invoke("مفصول");
                // The port is gone, so this tears down the connection state and ends the loop
                // instead of retrying.
                await DisconnectInternalAsync();
                break;
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error reading scale data.");
                await Task.Delay(500, token);
            }
        }
    }

    private void ProcessData(string data)
    {
        _buffer += data;
        // Only text up to the last CR or LF is parsed. For example, "ST,+0012.50g\r\nST,+00"
        // parses "ST,+0012.50g" and keeps "ST,+00" for the next read.
        int lastCRLF = _buffer.LastIndexOfAny(new[] { '\r', '\n' });
        if (lastCRLF >= 0)
        {
            string processPart = _buffer.Substring(0, lastCRLF + 1);
            _buffer = _buffer.Substring(lastCRLF + 1);

            string[] lines = processPart.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length > 0)
            {
                // Earlier lines in the same batch are dropped, because only the newest reading
                // matters.
                string lastLine = lines[lines.Length - 1];
                // The pattern skips any leading text and a '+' sign. In "ST,+0012.50g" it matches
                // "0012.50", which parses as 12.50 under the invariant culture.
                Match match = Regex.Match(lastLine, @"-?\d+(\.\d+)?");
                if (match.Success && decimal.TryParse(match.Value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal weight))
                {
                    // SECURITY: Validate weight against hardware limit (Anomaly Control)
                    if (weight < 0m || weight > _maxWeightLimit)
                    {
                        _logger.LogWarning($"Security Warning: Anomalous weight detected! Weight: {weight}g exceeds limits (0 - {_maxWeightLimit}g). Possible hardware poisoning.");
                        // Clearing the gate drops any pending value, so a bad reading cannot be
                        // followed by the emission of an older one.
                        ResetStability();
                        OnError?.Invoke("قراءة غير منطقية (تم حظر الوزن)");
                        return;
                    }

                    // STABILITY GATE: do NOT emit directly to the UI. Every reading
                    // restarts the stabilization window; the value only propagates
                    // once it has held steady for StabilityWindowMs.
                    RegisterReading(weight);
                }
            }
        }

        // Prevent memory overflow if no EOL is ever detected
        if (_buffer.Length > 1024) _buffer = string.Empty;
    }

    /// <summary>
    /// Feeds a raw reading into the stabilization gate. Restarts the dwell
    /// window on every change; emits exactly once per stable value.
    /// </summary>
    private void RegisterReading(decimal weight)
    {
        // previous and token are set inside the lock, but the emit task is started after the lock
        // is released.
        decimal? previous;
        CancellationToken token;
        lock (_stabilityLock)
        {
            // Ignore readings identical to the one already counting down —
            // the dwell timer is running, no need to restart it.
            if (_candidateWeight == weight && _stabilityCts != null)
                return;

            // The value drifted: abandon the pending timer, start a fresh one.
            _stabilityCts?.Cancel();
            _stabilityCts?.Dispose();
            _candidateWeight = weight;
            // After an emission _stabilityCts is null, so a repeated reading of the emitted value
            // is not caught by the first check. It ends here without starting a timer.
            previous = _lastEmittedWeight;

            // Already on screen and still reads exactly this — nothing to emit.
            if (previous == weight)
            {
                _stabilityCts = null;
                return;
            }

            _stabilityCts = new CancellationTokenSource();
            token = _stabilityCts.Token;
        }

        // Example: 10, 10 and 12 arriving 100 ms apart. The first 10 starts a timer and the second
        // is ignored. The 12 cancels that timer, and 12 is emitted about 400 ms later unless
        // another value arrives.
        _ = EmitWhenStableAsync(weight, token);
    }

    private async Task EmitWhenStableAsync(decimal weight, CancellationToken token)
    {
        try
        {
            await Task.Delay(StabilityWindowMs, token);
        }
        catch (OperationCanceledException)
        {
            return; // A newer reading arrived before the window closed.
        }

        lock (_stabilityLock)
        {
            // Checked again under the lock because a newer reading may have replaced the candidate
            // after the delay finished but before the lock was taken.
            if (token.IsCancellationRequested || _candidateWeight != weight)
                return;

            _lastEmittedWeight = weight;
            _stabilityCts?.Dispose();
            _stabilityCts = null;
        }

        // Raised outside the lock on a thread-pool thread, so handlers that update a UI must
        // switch to the UI thread themselves.
        OnWeightReceived?.Invoke(weight);
    }

    private void ResetStability()
    {
        lock (_stabilityLock)
        {
            _stabilityCts?.Cancel();
            _stabilityCts?.Dispose();
            _stabilityCts = null;
            _candidateWeight = null;
            // Clearing the last emitted value means the next valid reading goes through the full
            // window and is raised again, even if it repeats the earlier value.
            _lastEmittedWeight = null;
        }
    }

    public async Task DisconnectAsync()
    {
        await _connectionLock.WaitAsync();
        try
        {
            await DisconnectInternalAsync();
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// This is synchronous and returns a completed task. Callers other than Dispose are expected to
    /// hold the connection lock.
    /// </summary>
    private Task DisconnectInternalAsync()
    {
        ResetStability();
        _buffer = string.Empty;
        if (_cancellationTokenSource != null)
        {
            // Cancelling ends the listener loop at its next delay or loop check.
            _cancellationTokenSource.Cancel();
            _cancellationTokenSource.Dispose();
            _cancellationTokenSource = null;
        }

        if (_serialPort != null)
        {
            try
            {
                if (_serialPort.IsOpen)
                {
                    _serialPort.Close();
                }
                _serialPort.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error while closing serial port.");
            }
            finally
            {
                _serialPort = null;
                _logger.LogInformation("Disconnected from scale.");
                // Raised only when a port object existed, so calling disconnect twice reports
                // once.
                OnError?.Invoke("مفصول");
            }
        }
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // The internal teardown completes synchronously, so the port is closed before the
        // semaphore is disposed.
        _ = DisconnectInternalAsync();
        _connectionLock.Dispose();
    }
}
