// Stand-in for the shop host: event publishing (Nop.Core.Events) and consumers (Nop.Services.Events).
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Events;
using Nop.Services.Logging;

namespace Nop.Core.Events
{
    /// <summary>Publishes events to the registered consumers.</summary>
    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }

    /// <summary>Resolves every <see cref="IConsumer{T}"/> of the scope and awaits each; a failing consumer is logged and the others still run.</summary>
    public class EventPublisher : IEventPublisher
    {
        protected readonly IServiceProvider _serviceProvider;

        public EventPublisher(IServiceProvider serviceProvider) => _serviceProvider = serviceProvider;

        public virtual async Task PublishAsync<TEvent>(TEvent @event)
        {
            foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>())
            {
                try
                {
                    await consumer.HandleEventAsync(@event);
                }
                catch (Exception exception)
                {
                    await _serviceProvider.GetRequiredService<ILogger>().ErrorAsync(exception.Message, exception);
                }
            }
        }
    }

    /// <summary>An entity was deleted.</summary>
    public class EntityDeletedEvent<T>
    {
        public EntityDeletedEvent(T entity) => Entity = entity;

        public T Entity { get; }
    }
}

namespace Nop.Services.Events
{
    /// <summary>Handles events of one type.</summary>
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }
}
