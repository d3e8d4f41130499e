// Stand-in for nopCommerce, the host program (not on NuGet): event consumers and the publisher that calls them.
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Services.Events;

public interface IConsumer<T>
{
    Task HandleEventAsync(T eventMessage);
}

public interface IEventPublisher
{
    Task PublishAsync<TEvent>(TEvent @event);
}

/// <summary>
/// Calls every <see cref="IConsumer{T}"/> of the event registered in the service provider, one after the other.
/// </summary>
public class EventPublisher : IEventPublisher
{
    private readonly IServiceProvider _serviceProvider;

    public EventPublisher(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public async Task PublishAsync<TEvent>(TEvent @event)
    {
        foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>())
            await consumer.HandleEventAsync(@event);
    }
}
