/*
 * Scale connection over a COM port and baud rate that reports weights and error texts through
 * events.
 */
namespace ZalvoFen.Application.Common.Interfaces;

public interface IScaleService
{
    event Action<decimal>? OnWeightReceived;
    event Action<string>? OnError;

    Task ConnectAsync(string comPort, int baudRate);
    Task DisconnectAsync();
    bool IsConnected { get; }
}
