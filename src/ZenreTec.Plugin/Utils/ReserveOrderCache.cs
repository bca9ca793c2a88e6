using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Orders;

namespace ZenreTec.Plugin.Utils
{
    /// <summary>
    /// Связь брони с её заказами (и позициями этих заказов), в том числе с заказами, которые iiko не привязывает
    /// к брони: отделённые при разделении заказа или найденные эвристикой.
    /// Мягко удалённый заказ не входит в заказы брони, но его позиции и связь остаются, чтобы заказ, отделённый
    /// от удалённого, нашёл свою бронь.
    /// </summary>
    public static class ReserveOrderCache
    {
        private class OrderLink
        {
            public Guid ReserveId;
            public HashSet<Guid> ItemIds = new HashSet<Guid>();
        }

        private static readonly object SyncLock = new object();
        private static readonly Dictionary<Guid, OrderLink> Links = new Dictionary<Guid, OrderLink>();
        private static readonly Dictionary<Guid, List<Guid>> OrdersByReserve = new Dictionary<Guid, List<Guid>>();

        public static void AddOrder(Guid reserveId, IOrder order)
        {
            lock (SyncLock)
            {
                if (Links.TryGetValue(order.Id, out var link) && link.ReserveId != reserveId)
                    Detach(link.ReserveId, order.Id);

                if (link == null || link.ReserveId != reserveId)
                    Links[order.Id] = link = new OrderLink { ReserveId = reserveId };

                link.ItemIds.UnionWith(order.Items.Select(item => item.Id));

                if (!OrdersByReserve.TryGetValue(reserveId, out var orderIds))
                    OrdersByReserve[reserveId] = orderIds = new List<Guid>();
                if (!orderIds.Contains(order.Id))
                    orderIds.Add(order.Id);
            }
        }

        public static List<Guid> GetOrderIds(Guid reserveId)
        {
            lock (SyncLock)
            {
                return OrdersByReserve.TryGetValue(reserveId, out var orderIds)
                    ? new List<Guid>(orderIds)
                    : new List<Guid>();
            }
        }

        public static Guid? FindReserveByOrderId(Guid orderId)
        {
            lock (SyncLock)
            {
                return Links.TryGetValue(orderId, out var link) ? link.ReserveId : (Guid?)null;
            }
        }

        public static Guid? FindReserveByItems(IOrder order)
        {
            var itemIds = order.Items.Select(item => item.Id).ToList();
            lock (SyncLock)
            {
                return Links
                    .Where(link => link.Key != order.Id && itemIds.Any(link.Value.ItemIds.Contains))
                    .Select(link => (Guid?)link.Value.ReserveId)
                    .FirstOrDefault();
            }
        }

        public static void RemoveOrder(Guid reserveId, Guid orderId)
        {
            lock (SyncLock)
            {
                if (Links.TryGetValue(orderId, out var link) && link.ReserveId == reserveId)
                    Links.Remove(orderId);
                Detach(reserveId, orderId);
            }
        }

        public static void SoftRemoveOrder(Guid reserveId, Guid orderId)
        {
            lock (SyncLock)
            {
                Detach(reserveId, orderId);
            }
        }

        private static void Detach(Guid reserveId, Guid orderId)
        {
            if (OrdersByReserve.TryGetValue(reserveId, out var orderIds) && orderIds.Remove(orderId) && orderIds.Count == 0)
                OrdersByReserve.Remove(reserveId);
        }
    }
}
