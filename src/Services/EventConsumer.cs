using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Events;
using Nop.Services.Events;

namespace MelveVo.Plugin.Marketplace.Bol.Services;

/// <summary>
/// Represents the plugin event consumer
/// </summary>
public class EventConsumer(BolManager bolManager) :
    IConsumer<ShipmentSentEvent>,
    IConsumer<OrderCancelledEvent>,
    IConsumer<EntityDeletedEvent<Order>>
{
    public Task HandleEventAsync(ShipmentSentEvent eventMessage) => bolManager.QueueShipmentAsync(eventMessage.Shipment);

    public Task HandleEventAsync(OrderCancelledEvent eventMessage) => bolManager.CancelOrderOnBolAsync(eventMessage.Order);

    public Task HandleEventAsync(EntityDeletedEvent<Order> eventMessage) => bolManager.CancelOrderOnBolAsync(eventMessage.Entity);
}
