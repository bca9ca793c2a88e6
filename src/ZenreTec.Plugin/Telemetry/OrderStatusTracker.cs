using System;
using System.Collections.Generic;
using Com.Zenretec.Platform.Protobuf.Dto.Input;
using ZenreTec.Plugin.Utils;

namespace ZenreTec.Plugin.Telemetry
{
    /// <summary>
    /// Отслеживание переходов заказов между статусами. Переход фиксируется по фактическому изменению статуса
    /// относительно последнего запомненного для этого заказа.
    ///
    /// Карт две:
    /// <c>Observed</c> — последний наблюдённый статус каждого заказа.
    /// <c>Delivered</c> — статус последнего доставленного снимка заказа.
    /// </summary>
    public static class OrderStatusTracker
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<Guid, OrderInDtoV1.Types.OrderState> Observed =
            new Dictionary<Guid, OrderInDtoV1.Types.OrderState>();
        private static readonly Dictionary<Guid, OrderInDtoV1.Types.OrderState> Delivered =
            new Dictionary<Guid, OrderInDtoV1.Types.OrderState>();

        /// <summary>
        /// Фиксирует статус и отдаёт статус, ИЗ КОТОРОГО перешли (null — заказ видим впервые или статус не изменился).
        /// </summary>
        public static OrderInDtoV1.Types.OrderState? Observe(Guid orderId, OrderInDtoV1.Types.OrderState state)
        {
            bool firstSeen;
            return Observe(orderId, state, out firstSeen);
        }

        /// <summary>То же, плюс firstSeen: видим ли заказ впервые.</summary>
        public static OrderInDtoV1.Types.OrderState? Observe(Guid orderId, OrderInDtoV1.Types.OrderState state, out bool firstSeen)
        {
            bool known;
            OrderInDtoV1.Types.OrderState previous;
            lock (Sync)
            {
                known = Observed.TryGetValue(orderId, out previous);
                Observed[orderId] = state;
                firstSeen = !known;
                return !known || previous == state ? (OrderInDtoV1.Types.OrderState?)null : previous;
            }
        }

        /// <summary>
        /// Отмечает доставленный снимок заказа: под Id самого заказа и, для события брони, под Id всех заказов,
        /// связанных с этой бронью.
        /// </summary>
        public static void MarkDelivered(PluginEventInDtoV1 dto)
        {
            OrderInDtoV1 order = ExtractOrder(dto);
            if (order == null)
            {
                return;
            }
            Guid selfId;
            if (Guid.TryParse(order.Id, out selfId))
            {
                MarkDelivered(selfId, order.State);
            }
            if (dto.EventCase != PluginEventInDtoV1.EventOneofCase.BookingChanged)
            {
                return;
            }
            Guid bookingId;
            if (!Guid.TryParse(dto.BookingChanged?.Guid, out bookingId))
            {
                return;
            }
            foreach (Guid id in ReserveOrderCache.GetOrderIds(bookingId))
            {
                MarkDelivered(id, order.State);
            }
        }

        /// <summary>Запоминает статус доставленного снимка заказа.</summary>
        public static void MarkDelivered(Guid orderId, OrderInDtoV1.Types.OrderState state)
        {
            lock (Sync)
            {
                Delivered[orderId] = state;
            }
        }

        /// <summary>Статус последнего доставленного снимка заказа (null — доставок не было).</summary>
        public static OrderInDtoV1.Types.OrderState? GetDelivered(Guid orderId)
        {
            lock (Sync)
            {
                OrderInDtoV1.Types.OrderState state;
                return Delivered.TryGetValue(orderId, out state) ? (OrderInDtoV1.Types.OrderState?)state : null;
            }
        }

        /// <summary>Чистит обе карты от заказов, которых нет в живом наборе.</summary>
        public static void Retain(ICollection<Guid> aliveOrderIds)
        {
            if (aliveOrderIds == null)
            {
                return;
            }
            lock (Sync)
            {
                Prune(Observed, aliveOrderIds);
                Prune(Delivered, aliveOrderIds);
            }
        }

        /// <summary>Полный сброс обеих карт.</summary>
        public static void Reset()
        {
            lock (Sync)
            {
                Observed.Clear();
                Delivered.Clear();
            }
        }

        /// <summary>Снимок заказа из события заказа или брони; для прочих событий — null.</summary>
        private static OrderInDtoV1 ExtractOrder(PluginEventInDtoV1 dto)
        {
            if (dto == null)
            {
                return null;
            }
            switch (dto.EventCase)
            {
                case PluginEventInDtoV1.EventOneofCase.OrderChanged:
                    return dto.OrderChanged;
                case PluginEventInDtoV1.EventOneofCase.BookingChanged:
                    return dto.BookingChanged?.Order;
                default:
                    return null;
            }
        }

        /// <summary>Вычистить из карты заказы, которых в живом наборе нет. Двухпроходная: словарь нельзя
        /// изменять во время перечисления.</summary>
        private static void Prune(Dictionary<Guid, OrderInDtoV1.Types.OrderState> map, ICollection<Guid> alive)
        {
            if (map.Count == 0)
            {
                return;
            }
            var stale = new List<Guid>();
            foreach (Guid id in map.Keys)
            {
                if (!alive.Contains(id))
                {
                    stale.Add(id);
                }
            }
            foreach (Guid id in stale)
            {
                map.Remove(id);
            }
        }
    }
}
