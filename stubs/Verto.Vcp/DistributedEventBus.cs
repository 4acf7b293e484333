// Stand-in for the framework's distributed event bus (Verto.Vcp.EventBus.Distributed): delivers in
// process to the handlers registered for the event type.
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Verto.Vcp.DependencyInjection;

namespace Verto.Vcp.EventBus.Distributed;

public interface IDistributedEventBus
{
    Task PublishAsync<TEvent>(TEvent eventData) where TEvent : class;
}

public class LocalDistributedEventBus : IDistributedEventBus, ISingletonDependency
{
    protected IServiceScopeFactory ServiceScopeFactory { get; }

    public LocalDistributedEventBus(IServiceScopeFactory serviceScopeFactory)
    {
        ServiceScopeFactory = serviceScopeFactory;
    }

    public async Task PublishAsync<TEvent>(TEvent eventData) where TEvent : class
    {
        using var scope = ServiceScopeFactory.CreateScope();
        foreach (var handler in scope.ServiceProvider.GetServices<IEventHandler<TEvent>>())
        {
            await handler.HandleEventAsync(eventData).ConfigureAwait(false);
        }
    }
}
