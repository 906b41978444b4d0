/*
 * Reads and writes the plugin's Bol order records and their line items through nopCommerce
 * repositories, and answers the queue queries that background work polls. Lookups accept either
 * the local surrogate key or the Bol-side order id. Each queue query limits rows to one account
 * (except PII cleanup), to orders linked to a nop order through a positive OrderId, and to a
 * caller-given maxCount. Inserts, updates and deletes pass false as the publishEvent argument, so
 * nop entity events are not raised for these tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Bol.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.Bol.Services
{
    /// <summary>
    /// CRUD/queue queries for the Bol order entities: <see cref="BolOrder"/> and
    /// <see cref="BolOrderItem"/>.
    /// </summary>
    public class BolOrderService
    {
        protected readonly IRepository<BolOrder> _bolOrderRepository;
        protected readonly IRepository<BolOrderItem> _bolOrderItemRepository;
        /// <summary>
        /// Used only by the PII-cleanup query, which joins against nop orders to read their order
        /// and shipping status.
        /// </summary>
        protected readonly IRepository<Order> _orderRepository;

        public BolOrderService(IRepository<BolOrder> bolOrderRepository,
            IRepository<BolOrderItem> bolOrderItemRepository,
            IRepository<Order> orderRepository)
        {
            _bolOrderRepository = bolOrderRepository;
            _bolOrderItemRepository = bolOrderItemRepository;
            _orderRepository = orderRepository;
        }

        // ---------------------------------------------------------------
        // BolOrder
        // ---------------------------------------------------------------

        public virtual async Task<BolOrder> GetByIdAsync(int id)
            => id > 0 ? await _bolOrderRepository.GetByIdAsync(id) : null;

        /// <summary>
        /// Duplicate ids are collapsed before the IN query; a null or empty list returns an empty
        /// list without querying, and ids with no row are simply absent from the result.
        /// </summary>
        public virtual async Task<IList<BolOrder>> GetByIdsAsync(IList<int> ids)
        {
            if (ids is null || !ids.Any())
                return new List<BolOrder>();

            var distinctIds = ids.Distinct().ToArray();
            return await _bolOrderRepository.Table
                .Where(o => distinctIds.Contains(o.Id))
                .ToListAsync();
        }

        public virtual async Task<BolOrder> GetByBolOrderIdAsync(string bolOrderId)
        {
            // Blank input short-circuits to null; otherwise surrounding whitespace is trimmed so "
            // 123 " finds the row stored as "123".
            if (string.IsNullOrWhiteSpace(bolOrderId))
                return null;

            bolOrderId = bolOrderId.Trim();
            return await _bolOrderRepository.Table
                .FirstOrDefaultAsync(o => o.BolOrderId == bolOrderId);
        }

        /// <summary>
        /// Batched lookup keyed by the Bol-side <see cref="BolOrder.BolOrderId"/>
        /// instead of the surrogate PK. Result keys are compared case-insensitively.
        /// </summary>
        public virtual async Task<IDictionary<string, BolOrder>> GetByBolOrderIdsAsync(IList<string> bolOrderIds)
        {
            var result = new Dictionary<string, BolOrder>(StringComparer.InvariantCultureIgnoreCase);
            if (bolOrderIds is null)
                return result;

            // Blank ids are dropped and the rest trimmed and de-duplicated before querying, so
            // ["A1", " A1 ", ""] becomes the single id "A1".
            var distinctIds = bolOrderIds
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .Distinct()
                .ToArray() ?? Array.Empty<string>();

            // Keep the IN list small by querying in chunks.
            foreach (var chunk in distinctIds.Chunk(500))
            {
                var rows = await _bolOrderRepository.Table
                    .Where(o => chunk.Contains(o.BolOrderId))
                    .ToListAsync();

                // TryAdd keeps the first row when two stored ids differ only by letter case,
                // because the dictionary treats them as the same key.
                foreach (var row in rows)
                    result.TryAdd(row.BolOrderId, row);
            }

            return result;
        }

        /// <summary>
        /// A non-positive orderId returns null without querying; if several rows share the OrderId,
        /// the first one the database returns is used.
        /// </summary>
        public virtual async Task<BolOrder> GetByOrderIdAsync(int orderId)
            => orderId > 0
                ? await _bolOrderRepository.Table.FirstOrDefaultAsync(o => o.OrderId == orderId)
                : null;

        public virtual async Task InsertAsync(BolOrder record)
            => await _bolOrderRepository.InsertAsync(record, false);

        public virtual async Task UpdateAsync(BolOrder record)
        {
            // Stamping UpdatedOnUtc here matters to the processing and reconcile queues, which
            // order by it.
            record.UpdatedOnUtc = DateTime.UtcNow;
            await _bolOrderRepository.UpdateAsync(record, false);
        }

        /// <summary>
        /// Hard-deletes a <see cref="BolOrder"/> and its child <see cref="BolOrderItem"/>s.
        /// Does NOT touch the nopCommerce <c>Order</c>.
        /// </summary>
        public virtual async Task DeleteAsync(BolOrder record)
        {
            // Child items are removed by predicate before the parent, so no item is left pointing
            // at a deleted BolOrder.Id.
            await _bolOrderItemRepository.DeleteAsync(i => i.BolOrderId == record.Id);

            await _bolOrderRepository.DeleteAsync(record, false);
        }

        // ---------------------------------------------------------------
        // BolOrder — list / search (admin grid)
        // ---------------------------------------------------------------

        public virtual async Task<IPagedList<BolOrder>> SearchAsync(
            int? accountId = null,
            int? importStatusId = null,
            int? shipmentStatusId = null,
            string bolOrderId = null,
            int? orderId = null,
            DateTime? placedFromUtc = null,
            DateTime? placedToUtc = null,
            bool cancellationRequestedOnly = false,
            int pageIndex = 0,
            int pageSize = int.MaxValue)
        {
            // Each supplied filter narrows the query with AND; with no filters every row is
            // returned, and the default pageSize of int.MaxValue puts them all on one page.
            var query = _bolOrderRepository.Table;

            if (accountId.HasValue)
                query = query.Where(o => o.AccountId == accountId.Value);

            if (importStatusId.HasValue)
                query = query.Where(o => o.ImportStatusId == importStatusId.Value);

            if (shipmentStatusId.HasValue)
                query = query.Where(o => o.ShipmentStatusId == shipmentStatusId.Value);

            // Matches a substring of the Bol order id, unlike GetByBolOrderIdAsync, which needs an
            // exact match.
            if (!string.IsNullOrWhiteSpace(bolOrderId))
                query = query.Where(o => o.BolOrderId.Contains(bolOrderId.Trim()));

            if (orderId.HasValue)
                query = query.Where(o => o.OrderId == orderId.Value);

            // Both date bounds are inclusive, so a placement exactly at placedToUtc is included.
            if (placedFromUtc.HasValue)
                query = query.Where(o => o.OrderPlacedUtc >= placedFromUtc.Value);

            if (placedToUtc.HasValue)
                query = query.Where(o => o.OrderPlacedUtc <= placedToUtc.Value);

            if (cancellationRequestedOnly)
                query = query.Where(o => o.CancellationRequested);

            // Newest placement first; the Id tie-break gives rows with equal OrderPlacedUtc a
            // fixed order, so pages do not overlap or skip rows.
            query = query
                .OrderByDescending(o => o.OrderPlacedUtc)
                .ThenByDescending(o => o.Id);

            return await query.ToPagedListAsync(pageIndex, pageSize);
        }

        // ---------------------------------------------------------------
        // Queue queries
        // ---------------------------------------------------------------

        /// <summary>
        /// Linked orders ready for the shipment poster: shipment status is Pending,
        /// or Failed with the next retry attempt due.
        /// </summary>
        public virtual async Task<IList<BolOrder>> GetOrdersForShipmentAsync(
            int accountId, DateTime utcNow, int maxCount)
        {
            // A Failed row with a null NextShipmentAttemptOnUtc is due at once; one whose next
            // attempt is 10:05 is skipped when utcNow is 10:00 and returned from 10:05 on. Results
            // come in Id order, capped at maxCount.
            return await _bolOrderRepository.Table
                .Where(o => o.AccountId == accountId
                         && o.OrderId > 0
                         && (o.ShipmentStatusId == (int)BolShipmentStatus.Pending
                             || (o.ShipmentStatusId == (int)BolShipmentStatus.Failed
                                 && (o.NextShipmentAttemptOnUtc == null || o.NextShipmentAttemptOnUtc <= utcNow))))
                .OrderBy(o => o.Id)
                .Take(maxCount)
                .ToListAsync();
        }

        /// <summary>
        /// Linked orders whose shipment is being processed, oldest update first.
        /// </summary>
        public virtual async Task<IList<BolOrder>> GetProcessingOrdersAsync(int accountId, int maxCount)
        {
            // Ordering by UpdatedOnUtc puts the least recently saved rows first; since UpdateAsync
            // stamps that column, a row saved through it moves behind rows that have not been
            // saved since.
            return await _bolOrderRepository.Table
                .Where(o => o.AccountId == accountId
                         && o.OrderId > 0
                         && o.ShipmentStatusId == (int)BolShipmentStatus.Processing)
                .OrderBy(o => o.UpdatedOnUtc)
                .ThenBy(o => o.Id)
                .Take(maxCount)
                .ToListAsync();
        }

        /// <summary>
        /// Reconcile feed — imported, linked orders in a non-terminal shipment status
        /// that Bol hasn't returned since <paramref name="seenBeforeUtc"/>.
        /// <see cref="BolOrder.LastSeenOnUtc"/> null is treated as eligible.
        /// </summary>
        public virtual async Task<IList<BolOrder>> GetOrdersToReconcileAsync(
            int accountId, DateTime seenBeforeUtc, int maxCount)
        {
            // The four listed shipment statuses are the only ones eligible; a row last seen at
            // exactly seenBeforeUtc is excluded because the comparison is strict.
            return await _bolOrderRepository.Table
                .Where(o => o.AccountId == accountId
                         && o.OrderId > 0
                         && o.ImportStatusId == (int)BolOrderImportStatus.Imported
                         && (o.ShipmentStatusId == (int)BolShipmentStatus.WaitingForShipment
                             || o.ShipmentStatusId == (int)BolShipmentStatus.Pending
                             || o.ShipmentStatusId == (int)BolShipmentStatus.Processing
                             || o.ShipmentStatusId == (int)BolShipmentStatus.Failed)
                         && (o.LastSeenOnUtc == null || o.LastSeenOnUtc < seenBeforeUtc))
                .OrderBy(o => o.UpdatedOnUtc)
                .ThenBy(o => o.Id)
                .Take(maxCount)
                .ToListAsync();
        }

        /// <summary>
        /// PII-cleanup queue — linked orders whose nop order is complete, cancelled,
        /// shipped or delivered, whose PII has not been stripped yet, and whose last
        /// sighting (or creation, when never seen) is older than the cutoff.
        /// </summary>
        public virtual async Task<IList<BolOrder>> GetOrdersForPiiCleanupAsync(
            DateTime cutoffUtc, int maxCount)
        {
            // The inner join leaves out any BolOrder whose nop order row does not exist. Either
            // condition on the nop order qualifies it: a Processing order that is Shipped
            // qualifies through its shipping status. A row created on day 1 and never seen is
            // compared using its creation date.
            return await (from r in _bolOrderRepository.Table
                          join o in _orderRepository.Table on r.OrderId equals o.Id
                          where r.OrderId > 0
                             && r.PiiDeletedOnUtc == null
                             && (r.LastSeenOnUtc ?? r.CreatedOnUtc) < cutoffUtc
                             && (o.OrderStatusId == (int)OrderStatus.Complete
                                 || o.OrderStatusId == (int)OrderStatus.Cancelled
                                 || o.ShippingStatusId == (int)ShippingStatus.Shipped
                                 || o.ShippingStatusId == (int)ShippingStatus.Delivered)
                          orderby r.Id
                          select r)
                .Take(maxCount)
                .ToListAsync();
        }

        // ---------------------------------------------------------------
        // BolOrderItem
        // ---------------------------------------------------------------

        public virtual async Task<IList<BolOrderItem>> GetItemsAsync(int bolOrderRecordId)
            => await _bolOrderItemRepository.Table
                .Where(i => i.BolOrderId == bolOrderRecordId)
                .OrderBy(i => i.Id)
                .ToListAsync();

        /// <summary>
        /// Cancellation-process queue — paired (parent BolOrder, item) tuples whose
        /// <see cref="BolOrderItem.CancellationProcessStatusId"/> is set but is neither
        /// the "sent" nor the "failed" marker.
        /// </summary>
        public virtual async Task<IList<(BolOrder BolOrder, BolOrderItem Item)>> GetPendingCancellationsAsync(
            int accountId, int maxCount)
        {
            // The two marker values end a row's time in this queue; any other non-empty status
            // keeps the item pending until a marker is written.
            var sentMarker   = BolDefaults.CancellationSentMarker;
            var failedMarker = BolDefaults.CancellationFailedMarker;

            // Items are paired with their parent through the join so the account filter can apply,
            // and results come in item Id order.
            var pairs = await (from i in _bolOrderItemRepository.Table
                               join r in _bolOrderRepository.Table on i.BolOrderId equals r.Id
                               where r.AccountId == accountId
                                  && i.CancellationProcessStatusId != null
                                  && i.CancellationProcessStatusId != string.Empty
                                  && i.CancellationProcessStatusId != sentMarker
                                  && i.CancellationProcessStatusId != failedMarker
                               orderby i.Id
                               select new { BolOrder = r, Item = i })
                .Take(maxCount)
                .ToListAsync();

            // The query projects to an anonymous type because tuple literals are not allowed in
            // expression trees; the tuples are built in memory afterwards.
            return pairs.Select(pair => (pair.BolOrder, pair.Item)).ToList();
        }

        public virtual async Task InsertItemAsync(BolOrderItem item)
            => await _bolOrderItemRepository.InsertAsync(item, false);

        /// <summary>
        /// Unlike UpdateAsync for BolOrder, this does not touch any timestamp; the item is saved as
        /// given.
        /// </summary>
        public virtual async Task UpdateItemAsync(BolOrderItem item)
            => await _bolOrderItemRepository.UpdateAsync(item, false);
    }
}
