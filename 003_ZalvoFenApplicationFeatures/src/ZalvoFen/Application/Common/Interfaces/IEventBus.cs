/*
 * Asynchronous publish contract for event objects of any reference type.
 */
namespace ZalvoFen.Application.Common.Interfaces;

public interface IEventBus
{
    Task PublishAsync<T>(T @event) where T : class;
}
