// Stand-in for the shop host: orders, order processing and shipments (Nop.Services.Orders, .Shipping).
using System.Globalization;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Shipping;

namespace Nop.Services.Orders
{
    /// <summary>Orders, their items and notes.</summary>
    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task InsertOrderAsync(Order order);
        Task UpdateOrderAsync(Order order);
        Task DeleteOrderAsync(Order order);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
        Task InsertOrderItemAsync(OrderItem orderItem);
        Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId);
        Task InsertOrderNoteAsync(OrderNote orderNote);
    }

    /// <summary>Orders, their items and notes.</summary>
    public class OrderService : IOrderService
    {
        protected readonly IRepository<Order> _orderRepository;
        protected readonly IRepository<OrderItem> _orderItemRepository;
        protected readonly IRepository<OrderNote> _orderNoteRepository;
        protected readonly IEventPublisher _eventPublisher;

        public OrderService(IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository, IRepository<OrderNote> orderNoteRepository, IEventPublisher eventPublisher)
        {
            _orderRepository = orderRepository;
            _orderItemRepository = orderItemRepository;
            _orderNoteRepository = orderNoteRepository;
            _eventPublisher = eventPublisher;
        }

        public virtual Task<Order> GetOrderByIdAsync(int orderId) => _orderRepository.GetByIdAsync(orderId);

        public virtual Task InsertOrderAsync(Order order) => _orderRepository.InsertAsync(order);

        public virtual Task UpdateOrderAsync(Order order) => _orderRepository.UpdateAsync(order);

        /// <summary>Marks the order deleted, saves it and publishes <see cref="EntityDeletedEvent{T}"/>.</summary>
        public virtual async Task DeleteOrderAsync(Order order)
        {
            order.Deleted = true;
            await UpdateOrderAsync(order);
            await _eventPublisher.PublishAsync(new EntityDeletedEvent<Order>(order));
        }

        public virtual async Task<IList<OrderItem>> GetOrderItemsAsync(int orderId)
            => await _orderItemRepository.Table.Where(item => item.OrderId == orderId).OrderBy(item => item.Id).ToListAsync();

        public virtual Task InsertOrderItemAsync(OrderItem orderItem) => _orderItemRepository.InsertAsync(orderItem);

        public virtual async Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId)
            => await _orderNoteRepository.Table.Where(note => note.OrderId == orderId).OrderBy(note => note.Id).ToListAsync();

        public virtual Task InsertOrderNoteAsync(OrderNote orderNote) => _orderNoteRepository.InsertAsync(orderNote);
    }

    /// <summary>Order workflow.</summary>
    public interface IOrderProcessingService
    {
        Task CancelOrderAsync(Order order, bool notifyCustomer);
        Task ShipAsync(Shipment shipment, bool notifyCustomer);
    }

    /// <summary>Order workflow (the stand-in sends no e-mails, so <c>notifyCustomer</c> changes nothing).</summary>
    public class OrderProcessingService : IOrderProcessingService
    {
        protected readonly IOrderService _orderService;
        protected readonly IShipmentService _shipmentService;
        protected readonly IEventPublisher _eventPublisher;

        public OrderProcessingService(IOrderService orderService, IShipmentService shipmentService, IEventPublisher eventPublisher)
        {
            _orderService = orderService;
            _shipmentService = shipmentService;
            _eventPublisher = eventPublisher;
        }

        protected virtual Task AddNoteAsync(int orderId, string note)
            => _orderService.InsertOrderNoteAsync(new OrderNote { OrderId = orderId, Note = note, CreatedOnUtc = DateTime.UtcNow });

        /// <summary>Sets the order Cancelled, saves it and publishes <see cref="OrderCancelledEvent"/>.</summary>
        public virtual async Task CancelOrderAsync(Order order, bool notifyCustomer)
        {
            if (order.OrderStatus == OrderStatus.Cancelled)
                throw new NopException("Cannot do cancel for order.");

            order.OrderStatus = OrderStatus.Cancelled;
            await _orderService.UpdateOrderAsync(order);
            // Here cancelling only changes the status, adds a note and publishes the event. The
            // host's processing service also returns stock for each order item, restores redeemed
            // reward points and sends notifications when asked; this stub does none of that.
            await AddNoteAsync(order.Id, "Order has been cancelled");
            await _eventPublisher.PublishAsync(new OrderCancelledEvent(order));
        }

        /// <summary>Marks the shipment sent, sets the order (partially) shipped and publishes <see cref="ShipmentSentEvent"/>.</summary>
        public virtual async Task ShipAsync(Shipment shipment, bool notifyCustomer)
        {
            var order = await _orderService.GetOrderByIdAsync(shipment.OrderId) ?? throw new NopException("Order cannot be loaded");
            if (shipment.ShippedDateUtc.HasValue)
                throw new NopException("This shipment is already shipped");

            shipment.ShippedDateUtc = DateTime.UtcNow;
            await _shipmentService.UpdateShipmentAsync(shipment);

            var shipped = new Dictionary<int, int>();
            foreach (var sent in (await _shipmentService.GetShipmentsByOrderIdAsync(order.Id)).Where(s => s.ShippedDateUtc.HasValue))
                foreach (var item in await _shipmentService.GetShipmentItemsByShipmentIdAsync(sent.Id))
                    shipped[item.OrderItemId] = shipped.GetValueOrDefault(item.OrderItemId) + item.Quantity;
            order.ShippingStatus = (await _orderService.GetOrderItemsAsync(order.Id)).All(item => shipped.GetValueOrDefault(item.Id) >= item.Quantity)
                ? ShippingStatus.Shipped : ShippingStatus.PartiallyShipped;
            await _orderService.UpdateOrderAsync(order);
            await AddNoteAsync(order.Id, $"Shipment #{shipment.Id} has been sent");
            await _eventPublisher.PublishAsync(new ShipmentSentEvent(shipment));
        }
    }

    /// <summary>Custom order numbers.</summary>
    public interface ICustomNumberFormatter
    {
        string GenerateOrderCustomNumber(Order order);
    }

    /// <summary>Custom order numbers by the host's default mask "{ID}".</summary>
    public class CustomNumberFormatter : ICustomNumberFormatter
    {
        /// <summary>
        /// The host's formatter reads the custom order number mask from order settings and replaces
        /// tokens such as {ID} and {YYYY}. This stub ignores any mask and always returns the
        /// invariant Id, so order 1234 gives "1234".
        /// </summary>
        public virtual string GenerateOrderCustomNumber(Order order) => order.Id.ToString(CultureInfo.InvariantCulture);
    }
}

namespace Nop.Services.Shipping
{
    /// <summary>Shipments and shipment items.</summary>
    public interface IShipmentService
    {
        Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId);
        Task InsertShipmentAsync(Shipment shipment);
        Task UpdateShipmentAsync(Shipment shipment);
        Task<IList<ShipmentItem>> GetShipmentItemsByShipmentIdAsync(int shipmentId);
        Task InsertShipmentItemAsync(ShipmentItem shipmentItem);
    }

    /// <summary>Shipments and shipment items.</summary>
    public class ShipmentService : IShipmentService
    {
        protected readonly IRepository<Shipment> _shipmentRepository;
        protected readonly IRepository<ShipmentItem> _shipmentItemRepository;

        public ShipmentService(IRepository<Shipment> shipmentRepository, IRepository<ShipmentItem> shipmentItemRepository)
        {
            _shipmentRepository = shipmentRepository;
            _shipmentItemRepository = shipmentItemRepository;
        }

        public virtual async Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId)
            => await _shipmentRepository.Table.Where(shipment => shipment.OrderId == orderId).OrderBy(shipment => shipment.Id).ToListAsync();

        public virtual Task InsertShipmentAsync(Shipment shipment) => _shipmentRepository.InsertAsync(shipment);

        public virtual Task UpdateShipmentAsync(Shipment shipment) => _shipmentRepository.UpdateAsync(shipment);

        public virtual async Task<IList<ShipmentItem>> GetShipmentItemsByShipmentIdAsync(int shipmentId)
            => await _shipmentItemRepository.Table.Where(item => item.ShipmentId == shipmentId).OrderBy(item => item.Id).ToListAsync();

        public virtual Task InsertShipmentItemAsync(ShipmentItem shipmentItem) => _shipmentItemRepository.InsertAsync(shipmentItem);
    }
}
