/*
 * Links POS orders to table reserves and sends either a booking event or a standalone order event
 * to EventReducerService. When an order changes, it tries these in turn: the order's own reserve,
 * a cached link, a cached item match, a cached group or parent order, and then a time-window
 * heuristic against unlinked reserves. If none of these finds a reserve, the order is sent alone.
 * When a reserve changes, cached order ids that no longer exist are pruned, and an open order may
 * be attached by heuristic. ReserveOrderCache is the shared link store, and inferred links are
 * also written through ReserveOrderCachePersistence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenreTec.Plugin.Utils;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;

namespace ZenreTec.Plugin.Services
{
    public static class ReserveOrderHandler
    {
        /// <summary>
        /// Maximum gap in seconds, in either direction, between an order's open time and a
        /// reserve's guests-coming time for a heuristic match. For example, 19:00:20 against
        /// 19:00:00 gives 20, which matches; 19:00:45 gives 45, which does not.
        /// </summary>
        private const int HeuristicWindowSeconds = 30;

        /// <summary>
        /// Each branch emits exactly one event and returns. A link set by the platform wins first,
        /// then known cache links, then inference. The heuristic runs last because it loads every
        /// reserve.
        /// </summary>
        public static void OnOrderChanged(IOrder order)
        {
            if (order.Reserve != null)
            {
                // A platform-provided link is only refreshed in the cache and is not persisted
                // here.
                ReserveOrderCache.AddOrder(order.Reserve.Id, order);
                SendBookingChanged(order.Reserve, order);
                return;
            }

            var cachedReserveId = ReserveOrderCache.FindReserveByOrderId(order.Id);
            if (cachedReserveId != null)
            {
                // The deleted order is not passed as currentOrder, so ResolveOrders will not
                // append it back into the booking's order list.
                if (order.Status == OrderStatus.Deleted)
                {
                    LogUtils.LogInfo($"Order {order.Id} deleted, soft-removing from reserve {cachedReserveId.Value}");
                    ReserveOrderCache.SoftRemoveOrder(cachedReserveId.Value, order.Id);
                    // If the reserve no longer exists, the stale link is dropped and the order is
                    // reported on its own instead.
                    if (!TrySendBookingChangedByReserveId(cachedReserveId.Value))
                    {
                        HandleMissingReserve(cachedReserveId.Value, order, "cached_deleted");
                    }
                    return;
                }

                ReserveOrderCache.AddOrder(cachedReserveId.Value, order);
                if (!TrySendBookingChangedByReserveId(cachedReserveId.Value, order))
                {
                    HandleMissingReserve(cachedReserveId.Value, order, "cached");
                }
                return;
            }

            // Links inferred from here on go through AddOrderAndPersist, so they are also saved
            // with the order, unlike the cached branch above.
            var itemMatch = ReserveOrderCache.FindReserveByItems(order);
            if (itemMatch != null)
            {
                LogUtils.LogInfo($"Split detected (items): order {order.Id} → reserve {itemMatch.Value}");
                AddOrderAndPersist(itemMatch.Value, order);
                if (!TrySendBookingChangedByReserveId(itemMatch.Value, order))
                {
                    HandleMissingReserve(itemMatch.Value, order, "split_items");
                }
                return;
            }

            var familyMatch = FindReserveByGroupOrParent(order);
            if (familyMatch != null)
            {
                LogUtils.LogInfo($"Split detected (group/parent): order {order.Id} → " +
                                 $"reserve {familyMatch.Value}");
                AddOrderAndPersist(familyMatch.Value, order);
                if (!TrySendBookingChangedByReserveId(familyMatch.Value, order))
                {
                    HandleMissingReserve(familyMatch.Value, order, "group_parent");
                }
                return;
            }

            var reserves = PluginContext.Operations.GetReserves().ToList();
            // This returns an IReserve directly, so no lookup by id is needed and the
            // missing-reserve fallback does not apply.
            var heuristic = FindReserveByHeuristic(order, reserves);
            if (heuristic != null)
            {
                LogUtils.LogInfo($"Heuristic match: order {order.Id} → reserve {heuristic.Id}");
                AddOrderAndPersist(heuristic.Id, order);
                SendBookingChanged(heuristic, order);
                return;
            }

            // No reserve could be found by any route, so the order is reported without a booking.
            SendStandaloneOrderChanged(order);
        }

        /// <summary>
        /// The number of cached order ids picks the path: one order is checked by a single id
        /// lookup, several are checked against one bulk fetch, and none with no platform order
        /// triggers the heuristic.
        /// </summary>
        public static void OnReserveChanged(IReserve reserve)
        {
            if (reserve.Order != null)
            {
                ReserveOrderCache.AddOrder(reserve.Id, reserve.Order);
            }

            var cachedOrderIds = ReserveOrderCache.GetOrderIds(reserve.Id);
            if (cachedOrderIds.Count == 1)
            {
                var cachedOrder = PluginContext.Operations.TryGetOrderById(cachedOrderIds[0]);
                if (cachedOrder == null)
                {
                    LogUtils.LogInfo($"Reserve {reserve.Id}: cached order {cachedOrderIds[0]} gone, removing");
                    // The link is removed, but the booking is still sent with a null current
                    // order. ResolveOrders then sees zero ids and includes only reserve.Order, if
                    // present.
                    ReserveOrderCache.RemoveOrder(reserve.Id, cachedOrderIds[0]);
                }
                SendBookingChanged(reserve, cachedOrder);
                return;
            }

            if (cachedOrderIds.Count > 1)
            {
                // Multi-order: filter out order IDs that no longer exist in the POS
                var alivePosOrders = PluginContext.Operations.GetOrders(false, false).ToList();
                var aliveOrderIds = new HashSet<Guid>(alivePosOrders.Select(o => o.Id));
                foreach (var id in cachedOrderIds)
                {
                    if (!aliveOrderIds.Contains(id))
                    {
                        LogUtils.LogInfo($"Reserve {reserve.Id}: cached order {id} gone, removing");
                        ReserveOrderCache.RemoveOrder(reserve.Id, id);
                    }
                }
                SendBookingChanged(reserve, preloadedOrders: alivePosOrders);
                return;
            }

            if (reserve.Order == null)
            {
                var openOrders = PluginContext.Operations.GetOrders(false, false).ToList();
                // The open orders already loaded are reused for ResolveOrders whether or not a
                // match is found.
                var matchedOrder = FindOrderByHeuristic(reserve, openOrders);
                if (matchedOrder != null)
                {
                    LogUtils.LogInfo($"Heuristic match: reserve {reserve.Id} → order {matchedOrder.Id}");
                    AddOrderAndPersist(reserve.Id, matchedOrder);
                }
                SendBookingChanged(reserve, preloadedOrders: openOrders);
                return;
            }

            SendBookingChanged(reserve);
        }

        /// <summary>
        /// Updates the in-memory link and also writes the reserve id into the order's external
        /// data.
        /// </summary>
        private static void AddOrderAndPersist(Guid reserveId, IOrder order)
        {
            ReserveOrderCache.AddOrder(reserveId, order);
            ReserveOrderCachePersistence.SaveExternalData(order, reserveId);
        }

        /// <summary>
        /// The group order is checked before the parent order. Ids that point at the order itself
        /// are skipped. The result is null when neither related order has a cached reserve.
        /// </summary>
        private static Guid? FindReserveByGroupOrParent(IOrder order)
        {
            if (order.GroupOrderId.HasValue && order.GroupOrderId.Value != order.Id)
            {
                var match = ReserveOrderCache.FindReserveByOrderId(order.GroupOrderId.Value);
                if (match != null) return match;
            }

            if (order.ParentOrderId.HasValue && order.ParentOrderId.Value != order.Id)
            {
                return ReserveOrderCache.FindReserveByOrderId(order.ParentOrderId.Value);
            }

            return null;
        }

        private static IReserve FindReserveByHeuristic(IOrder order, IList<IReserve> reserves)
        {
            // Candidates exclude reserves that already have a platform or cached order, so a
            // reserve receives at most one heuristic order through this path.
            var candidates = reserves
                .Where(r => r.Order == null)
                .Where(r => r.GuestsComingTime.HasValue)
                .Where(r => ReserveOrderCache.GetOrderIds(r.Id).Count == 0)
                .ToList();

            // A client match is preferred over a table match. Within each, the reserve whose
            // coming time is closest to the order's open time wins.
            var byClient = candidates
                .Where(r => r.Client != null && order.CustomerIds.Contains(r.Client.Id))
                .Where(r => r.GuestsComingTime.HasValue)
                .Where(r => WithinWindow(order.OpenTime, r.GuestsComingTime.Value))
                .OrderBy(r => TimeDelta(order.OpenTime, r.GuestsComingTime.Value))
                .FirstOrDefault();

            if (byClient != null) return byClient;

            var orderTableIds = new HashSet<Guid>(order.Tables.Select(t => t.Id));
            // An order with no tables cannot table-match, so the search stops at the client step.
            if (orderTableIds.Count == 0) return null;

            return candidates
                .Where(r => r.Tables.Any(t => orderTableIds.Contains(t.Id)))
                .Where(r => r.GuestsComingTime.HasValue)
                .Where(r => WithinWindow(order.OpenTime, r.GuestsComingTime.Value))
                .OrderBy(r => TimeDelta(order.OpenTime, r.GuestsComingTime.Value))
                .FirstOrDefault();
        }

        /// <summary>
        /// Mirror of FindReserveByHeuristic from the reserve side. It returns null when the reserve
        /// has no coming time, since there is nothing to measure the window against.
        /// </summary>
        private static IOrder FindOrderByHeuristic(IReserve reserve, IList<IOrder> orders)
        {
            if (!reserve.GuestsComingTime.HasValue) return null;

            var comingTime = reserve.GuestsComingTime.Value;
            // Deleted orders and orders already linked, either by the platform or in the cache,
            // are never candidates.
            var candidates = orders
                .Where(o => o.Status != OrderStatus.Deleted)
                .Where(o => o.Reserve == null)
                .Where(o => !ReserveOrderCache.FindReserveByOrderId(o.Id).HasValue)
                .ToList();

            if (reserve.Client != null)
            {
                var byClient = candidates
                    .Where(o => o.CustomerIds.Contains(reserve.Client.Id))
                    .Where(o => WithinWindow(o.OpenTime, comingTime))
                    .OrderBy(o => TimeDelta(o.OpenTime, comingTime))
                    .FirstOrDefault();
                if (byClient != null) return byClient;
            }

            var reserveTableIds = new HashSet<Guid>(reserve.Tables.Select(t => t.Id));
            // A reserve with no tables cannot table-match, so only the client step applies.
            if (reserveTableIds.Count == 0) return null;

            return candidates
                .Where(o => o.Tables.Any(t => reserveTableIds.Contains(t.Id)))
                .Where(o => WithinWindow(o.OpenTime, comingTime))
                .OrderBy(o => TimeDelta(o.OpenTime, comingTime))
                .FirstOrDefault();
        }

        private static bool WithinWindow(DateTime a, DateTime b)
        {
            return TimeDelta(a, b) <= HeuristicWindowSeconds;
        }

        /// <summary>
        /// Absolute difference in seconds, so argument order does not matter.
        /// </summary>
        private static double TimeDelta(DateTime a, DateTime b)
        {
            return Math.Abs(a.Subtract(b).TotalSeconds);
        }

        /// <summary>
        /// Builds a BookingChanged event from the reserve and the order list resolved for it, then
        /// queues the event.
        /// </summary>
        private static void SendBookingChanged(IReserve reserve, IOrder currentOrder = null, IEnumerable<IOrder> preloadedOrders = null)
        {
            var dto = new Com.Zenretec.Platform.Protobuf.Dto.Input.PluginEventInDtoV1
            {
                BookingChanged = MapUtils.ToDto(reserve, ResolveOrders(reserve, currentOrder, preloadedOrders))
            };
            EventReducerService.Put(dto);
        }

        /// <summary>
        /// Returns false when the platform has no reserve with this id, leaving the caller to fall
        /// back to HandleMissingReserve.
        /// </summary>
        private static bool TrySendBookingChangedByReserveId(Guid reserveId, IOrder currentOrder = null)
        {
            var reserve = PluginContext.Operations.TryGetReserveById(reserveId);
            if (reserve == null)
            {
                return false;
            }

            SendBookingChanged(reserve, currentOrder);
            return true;
        }

        /// <summary>
        /// Drops the cache link between this reserve and the order, then reports the order as
        /// standalone. The branch name only labels the warning.
        /// </summary>
        private static void HandleMissingReserve(Guid reserveId, IOrder order, string branch)
        {
            LogUtils.LogWarn(
                $"Reserve {reserveId} not found for order {order.Id} in '{branch}' branch. " +
                "Clearing stale cache link.");
            ReserveOrderCache.RemoveOrder(reserveId, order.Id);

            SendStandaloneOrderChanged(order);
        }

        /// <summary>
        /// Wraps the order via MapUtils.ToDtoPrepaid in an OrderChanged event and queues it.
        /// </summary>
        private static void SendStandaloneOrderChanged(IOrder order)
        {
            var dto = new Com.Zenretec.Platform.Protobuf.Dto.Input.PluginEventInDtoV1
            {
                OrderChanged = MapUtils.ToDtoPrepaid(order)
            };
            EventReducerService.Put(dto);
        }

        /// <summary>
        /// Collects the reserve's orders from cached ids, then adds reserve.Order and currentOrder
        /// if they are not already present, comparing by id. For example, with cached {A, B},
        /// reserve.Order A and currentOrder C, the result is A, B, C.
        /// </summary>
        private static List<IOrder> ResolveOrders(IReserve reserve, IOrder currentOrder, IEnumerable<IOrder> preloadedOrders)
        {
            var orderIds = ReserveOrderCache.GetOrderIds(reserve.Id);

            List<IOrder> cachedOrders;
            switch (orderIds.Count)
            {
                case 0:
                    cachedOrders = new List<IOrder>();
                    break;
                // Shortcut: when the only cached id is the order in hand, that order is used
                // without fetching the platform's order list.
                case 1 when currentOrder != null && orderIds[0] == currentOrder.Id:
                    cachedOrders = new List<IOrder> { currentOrder };
                    break;
                default:
                    // Cached ids with no matching platform order are silently left out of the
                    // result.
                    var platformOrders = preloadedOrders?.ToList()
                        ?? PluginContext.Operations.GetOrders(false, false).ToList();
                    var idSet = new HashSet<Guid>(orderIds);
                    cachedOrders = platformOrders.Where(o => idSet.Contains(o.Id)).ToList();
                    break;
            }

            // The reserve's own order is included even if the cache lacks it, without duplicating
            // it.
            if (reserve.Order != null && cachedOrders.All(o => o.Id != reserve.Order.Id))
            {
                cachedOrders.Add(reserve.Order);
            }

            if (currentOrder != null && cachedOrders.All(o => o.Id != currentOrder.Id))
            {
                cachedOrders.Add(currentOrder);
            }

            return cachedOrders;
        }
    }
}
