/*
 * Forwards three nopCommerce events to BolManager: a sent shipment is queued for bol.com, while
 * both a cancelled order and a deleted order go to the same cancellation call, and the consumer
 * keeps nothing besides the manager.
 */
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Events;
using Nop.Services.Events;

namespace MelveVo.Plugin.Marketplace.Bol.Services;

/// <summary>
/// Represents the plugin event consumer
/// </summary>
public class EventConsumer :
    IConsumer<ShipmentSentEvent>,
    IConsumer<OrderCancelledEvent>,
    IConsumer<EntityDeletedEvent<Order>>
{
    #region Fields

    protected readonly BolManager _bolManager;

    #endregion

    #region Ctor

    public EventConsumer(BolManager bolManager)
    {
        _bolManager = bolManager;
    }

    #endregion

    #region Methods

    public Task HandleEventAsync(ShipmentSentEvent eventMessage) => _bolManager.QueueShipmentAsync(eventMessage.Shipment);

    public Task HandleEventAsync(OrderCancelledEvent eventMessage) => _bolManager.CancelOrderOnBolAsync(eventMessage.Order);

    /// <summary>
    /// Deleting an order takes exactly the same path as cancelling it.
    /// </summary>
    public Task HandleEventAsync(EntityDeletedEvent<Order> eventMessage) => _bolManager.CancelOrderOnBolAsync(eventMessage.Entity);

    #endregion
}
