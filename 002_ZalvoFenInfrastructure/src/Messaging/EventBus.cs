/*
 * Publishing yields once, then only writes the event's runtime type name to the console.
 */
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Infrastructure.Messaging;

public class EventBus : IEventBus
{
    public async Task PublishAsync<T>(T @event) where T : class
    {
        await Task.Yield();
        Console.WriteLine($"[EventBus] Published event: {@event.GetType().Name}");
    }
}
