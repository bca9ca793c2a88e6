/*
 * Converts Resto Front API reserves, orders, order items and payments into protobuf input DTOs for
 * synchronisation. A reserve becomes a booking carrying one order DTO merged from every order
 * linked to it: the reserve's own order plus the ids that ReserveOrderCache holds for it. A closed
 * order's sums also absorb other closed orders of the same customers whose time span lies inside
 * it. Items are tagged with the id of the earliest closed order that encloses their order. Related
 * orders are found through a customer index (customer Guid to orders), which batch callers build
 * once and pass down instead of re-querying PluginContext.Operations.
 */
using Com.Zenretec.Platform.Protobuf.Dto.Input;
using Google.Protobuf.Collections;
using ZenreTec.Plugin.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenreTec.Plugin.Utils
{
    /// <summary>
    /// Stateless, so the only shared data is the customer index and the order lists that callers
    /// pass in.
    /// </summary>
    public static class MapUtils
    {
        #region Reserve

        /// <summary>
        /// Linked orders are gathered live, which may query all orders through
        /// PluginContext.Operations; the result is merged into the booking's single Order.
        /// </summary>
        public static BookingInDtoV1 ToDto(this IReserve reserve)
        {
            var orders = CollectReserveOrders(reserve);
            return ToBookingDto(reserve, AggregateOrders(orders));
        }

        /// <summary>
        /// Uses the given orders as they are, with no cache lookup; a null or empty list leaves the
        /// booking's Order null.
        /// </summary>
        public static BookingInDtoV1 ToDto(
            IReserve reserve,
            IList<IOrder> orders)
        {
            return ToBookingDto(reserve, AggregateOrders(orders));
        }

        /// <summary>
        /// Both lookups come from the same list, so reserves only see orders present in it, and
        /// ToDictionary throws if two orders share an Id.
        /// </summary>
        public static PluginSyncInDtoV1 ToDto(IEnumerable<IReserve> reserves, List<IOrder> orders)
        {
            var result = new PluginSyncInDtoV1();

            var customerIndex = BuildCustomerIndex(orders);
            var orderById = orders.ToDictionary(o => o.Id);

            foreach (var reserve in reserves)
            {
                var allOrders = CollectReserveOrders(reserve, orderById);

                result.Bookings.Add(ToBookingDto(reserve,
                    AggregateOrders(allOrders)));
            }

            // Every order in the list is also sent on its own, including orders already merged
            // into a booking above.
            foreach (var order in orders)
            {
                result.Orders.Add(ToDtoPrepaid(order, customerIndex));
            }

            return result;
        }

        /// <summary>
        /// Sends every product item, deleted ones included, unlike the bill/closed path below,
        /// which filters them out.
        /// </summary>
        public static PluginSyncItemsInDtoV1 ToDto(List<IOrder> orders)
        {
            var result = new PluginSyncItemsInDtoV1();
            var customerIndex = BuildCustomerIndex(orders);

            foreach (var order in orders)
            {
                // For example, a closed order opened at 10:30 and closed at 11:00 inside a closed
                // order for the same customers spanning 10:00–12:00 has its items reported under
                // the enclosing order's id.
                var originalId = ResolveOriginalOrderId(
                    order, customerIndex);

                foreach (var item in order.Items.OfType<IOrderProductItem>())
                    result.Items.Add(ToItemDto(item, originalId));
            }

            return result;
        }

        #endregion

        #region Order

        /// <summary>
        /// Builds the index from all orders through GetOrders on every call, so loops should build
        /// the index once and use the indexed path instead.
        /// </summary>
        public static OrderInDtoV1 ToDtoPrepaid(IOrder order)
        {
            return ToDtoPrepaid(order, BuildCustomerIndex());
        }

        /// <summary>
        /// Заказ с учётом предоплат; у пречека или закрытого заказа — с его позициями
        /// </summary>
        public static OrderInDtoV1 ToDtoPrepaidWithBillOrClosedItems(
            this IOrder order,
            IReadOnlyDictionary<Guid, List<IOrder>> customerIndex)
        {
            var dto = ToDtoPrepaid(order, customerIndex);
            // Only Bill and Closed orders get items attached, and deleted items are skipped; other
            // statuses return the plain prepaid DTO.
            if (dto == null || (order.Status != OrderStatus.Bill && order.Status != OrderStatus.Closed))
                return dto;

            var originalId = ResolveOriginalOrderId(order, customerIndex);
            foreach (var item in order.Items.OfType<IOrderProductItem>().Where(i => !i.Deleted))
                dto.Items.Add(ToItemDto(item, originalId));

            return dto;
        }

        /// <summary>
        /// Public entry so batch callers can build the index once and reuse it for every
        /// ToDtoPrepaidWithBillOrClosedItems call.
        /// </summary>
        public static IReadOnlyDictionary<Guid, List<IOrder>> BuildCustomerIndexForOrders(IEnumerable<IOrder> orders)
        {
            return BuildCustomerIndex(orders);
        }

        #endregion

        #region Booking / Reserve

        private static BookingInDtoV1 ToBookingDto(IReserve reserve, OrderInDtoV1 aggregatedOrder)
        {
            // An empty ExternalId becomes an empty string, and Duration is truncated to whole
            // minutes, so 90.5 minutes becomes 90.
            var dto = new BookingInDtoV1
            {
                Guid = reserve.Id.ToString(),
                ExternalId = reserve.ExternalId != Guid.Empty ? reserve.ExternalId.ToString() : string.Empty,
                State = MapReserveStatus(reserve.Status),
                CancelReason = MapCancelReason(reserve.CancelReason),
                Date = DateTimeUtil.GetSecondsFromDateTime(reserve.EstimatedStartTime),
                ClosedDate = DateTimeUtil.GetSecondsFromDateTime(reserve.GuestsComingTime),
                Duration = (int)reserve.Duration.TotalMinutes,
                Persons = reserve.GuestsCount,
                IsBanquet = reserve.IsBanquet,
                Comment = reserve.Comment,
                FirstName = reserve.Client?.Name ?? string.Empty,
                LastName = reserve.Client?.Surname ?? string.Empty,
                Phone = reserve.Client?.Phones.FirstOrDefault()?.Value,
                Order = aggregatedOrder
            };

            AddTables(dto.Tables, reserve.Tables);
            return dto;
        }

        /// <summary>
        /// With no cached ids, the result is the reserve's own order or nothing. If the only target
        /// is the reserve's own order, it is returned without querying. Otherwise all orders from
        /// GetOrders are filtered by the target ids, and the reserve's order is put first if the
        /// query did not return it.
        /// </summary>
        private static List<IOrder> CollectReserveOrders(IReserve reserve)
        {
            var connectedIds =
                ReserveOrderCache.GetOrderIds(reserve.Id);

            if (connectedIds.Count == 0)
            {
                return reserve.Order != null
                    ? new List<IOrder> { reserve.Order }
                    : new List<IOrder>();
            }

            var targetIds = new HashSet<Guid>(connectedIds);
            if (reserve.Order != null)
                targetIds.Add(reserve.Order.Id);

            if (targetIds.Count == 1 && reserve.Order != null)
                return new List<IOrder> { reserve.Order };

            var orders = PluginContext.Operations
                .GetOrders(false, false)
                .Where(o => targetIds.Contains(o.Id))
                .ToList();

            if (reserve.Order != null &&
                orders.All(o => o.Id != reserve.Order.Id))
            {
                orders.Insert(0, reserve.Order);
            }

            return orders;
        }

        /// <summary>
        /// Batch variant that never queries: the reserve's own order comes first, then cached ids
        /// found in the dictionary in cache order. Duplicates are skipped, and ids absent from the
        /// dictionary are dropped.
        /// </summary>
        private static List<IOrder> CollectReserveOrders(
            IReserve reserve,
            Dictionary<Guid, IOrder> orderById)
        {
            var result = new List<IOrder>();
            if (reserve.Order != null)
                result.Add(reserve.Order);

            foreach (var oid in ReserveOrderCache.GetOrderIds(reserve.Id))
            {
                if (orderById.TryGetValue(oid, out var o) &&
                    result.All(x => x.Id != oid))
                    result.Add(o);
            }

            return result;
        }

        #endregion

        #region Aggregation

        /// <summary>
        /// Returns null for a null order; decimal sums are cast to double for the DTO.
        /// </summary>
        private static OrderInDtoV1 ToOrderDto(IOrder order)
        {
            if (order == null)
                return null;

            var dto = new OrderInDtoV1
            {
                Id = order.Id.ToString(),
                State = MapOrderStatus(order.Status),
                FullSum = (double)order.FullSum,
                ReceiptAmount = (double)order.ResultSum,
                Persons = order.EstimatedGuestsCount,
                IsBanquet = order.IsBanquetOrder,
                OpenedDate = DateTimeUtil.GetSecondsFromDateTime(order.OpenTime),
                ClosedDate = DateTimeUtil.GetSecondsFromDateTime(order.CloseTime),
                PaidDate = DateTimeUtil.GetSecondsFromDateTime(order.BillTime)
            };

            AddTables(dto.Tables, order.Tables);
            AddPayments(dto.Payments, order.Payments);

            return dto;
        }

        /// <summary>
        /// Only a Closed order absorbs others. For example, closed order A (10:00–12:00, FullSum
        /// 1000) and closed order B of the same customer (10:30–11:00, FullSum 200) give A a
        /// FullSum of 1200, while B keeps 200. CustomerIds must match in the same order, and the
        /// order itself is excluded by Id.
        /// </summary>
        private static OrderInDtoV1 ToDtoPrepaid(IOrder order, IReadOnlyDictionary<Guid, List<IOrder>> customerIndex)
        {
            var dto = ToOrderDto(order);
            if (dto == null || order.Status != OrderStatus.Closed)
                return dto;

            foreach (var o in FindRelatedOrders(order, customerIndex)
                .Where(o => !o.Id.Equals(order.Id)
                    && o.Status == OrderStatus.Closed
                    && o.CustomerIds.SequenceEqual(order.CustomerIds)
                    && order.OpenTime <= o.OpenTime
                    && order.CloseTime >= o.CloseTime))
            {
                dto.FullSum += (double)o.FullSum;
                dto.ReceiptAmount += (double)o.ResultSum;
            }
            return dto;
        }

        /// <summary>
        /// A non-closed order keeps its own id. A closed order present in the index passes its own
        /// filter, so the earliest-opened enclosing candidate wins and the order itself is the
        /// fallback.
        /// </summary>
        private static Guid ResolveOriginalOrderId(IOrder order, IReadOnlyDictionary<Guid, List<IOrder>> customerIndex)
        {
            if (order.Status != OrderStatus.Closed)
                return order.Id;

            return FindRelatedOrders(order, customerIndex)
                .Where(o => o.Status == OrderStatus.Closed
                    && o.CustomerIds.SequenceEqual(order.CustomerIds)
                    && o.OpenTime <= order.OpenTime
                    && o.CloseTime >= order.CloseTime)
                .OrderBy(o => o.OpenTime)
                .FirstOrDefault()?.Id ?? order.Id;
        }

        /// <summary>
        /// Null or empty gives null, and a single order skips merging; only two or more orders go
        /// through MergeOrderDtos.
        /// </summary>
        private static OrderInDtoV1 AggregateOrders(IList<IOrder> orders)
        {
            if (orders == null || orders.Count == 0)
                return null;

            if (orders.Count == 1)
                return ToOrderDto(orders[0]);

            return MergeOrderDtos(orders.Select(ToOrderDto).ToList(), orders);
        }

        /// <summary>
        /// dtos and rawOrders must be parallel lists of the same orders, since State is taken from
        /// rawOrders and everything else from dtos.
        /// </summary>
        private static OrderInDtoV1 MergeOrderDtos(List<OrderInDtoV1> dtos, IList<IOrder> rawOrders)
        {
            // Zero means no open time, so those DTOs are left out of the minimum instead of
            // pulling it to zero.
            var opened = dtos.Where(d => d.OpenedDate != 0).ToList();

            // The Id comes from the DTO with the smallest OpenedDate, and a zero date sorts first.
            // State is the lowest OrderStatus value among the raw orders. ClosedDate and PaidDate
            // stay 0 while any order lacks them: closing dates 100 and 0 give 0, while 100 and 200
            // give 200.
            var merged = new OrderInDtoV1
            {
                Id = dtos.OrderBy(d => d.OpenedDate).First().Id,
                State = MapOrderStatus(rawOrders.Min(o => o.Status)),
                FullSum = dtos.Sum(d => d.FullSum),
                ReceiptAmount = dtos.Sum(d => d.ReceiptAmount),
                Persons = dtos.Sum(d => d.Persons),
                IsBanquet = dtos.Any(d => d.IsBanquet),
                OpenedDate = opened.Any() ? opened.Min(d => d.OpenedDate) : 0,
                ClosedDate = dtos.Any(d => d.ClosedDate == 0) ? 0 : dtos.Max(d => d.ClosedDate),
                PaidDate = dtos.Any(d => d.PaidDate == 0) ? 0 : dtos.Max(d => d.PaidDate)
            };

            // Tables are deduplicated by Id, keeping the first occurrence, while payments from all
            // orders are concatenated without deduplication.
            var tableIds = new HashSet<string>();
            foreach (var d in dtos)
            {
                foreach (var t in d.Tables)
                {
                    if (tableIds.Add(t.Id))
                        merged.Tables.Add(t);
                }
                foreach (var p in d.Payments)
                    merged.Payments.Add(p);
            }

            return merged;
        }

        #endregion

        #region Items

        /// <summary>
        /// orderId is supplied by the caller and may be an enclosing order's id rather than the
        /// item's own order.
        /// </summary>
        private static ItemInDtoV1 ToItemDto(IOrderProductItem item, Guid orderId)
        {
            var dto = new ItemInDtoV1
            {
                Id = item.Id.ToString(),
                OrderId = orderId.ToString(),
                Status = MapItemStatus(item.Status),
                Price = (double)item.Price,
                Cost = (double)item.Cost,
                ResultSum = (double)item.ResultSum,
                Amount = (double)item.Amount,
                CookingStartTime = DateTimeUtil.GetSecondsFromDateTime(item.CookingStartTime),
                CookingFinishTime = DateTimeUtil.GetSecondsFromDateTime(item.CookingFinishTime),
                CookingTimeSeconds = (long?)item.CookingTime?.TotalSeconds,
                ServeTime = DateTimeUtil.GetSecondsFromDateTime(item.ServeTime),
                Comment = item.Comment?.Comment ?? string.Empty,
                IsDeleted = item.Deleted
            };

            // Guest, Waiter and Product sub-messages are set only when present, and missing names
            // become empty strings.
            if (item.Guest != null)
            {
                dto.Guest = new ItemInDtoV1.Types.GuestInDtoV1
                {
                    Id = item.Guest.Id.ToString(),
                    Name = item.Guest.Name ?? string.Empty
                };
            }

            if (item.Waiter != null)
            {
                dto.Waiter = new ItemInDtoV1.Types.WaiterInDtoV1
                {
                    Id = item.Waiter.Id.ToString(),
                    Name = item.Waiter.Name ?? string.Empty,
                    IsSessionOpen = item.Waiter.IsSessionOpen,
                    CellPhone = item.Waiter.CellPhone ?? string.Empty
                };
            }

            if (item.Product != null)
            {
                var product = item.Product;
                dto.Product = new ItemInDtoV1.Types.ProductInDtoV1
                {
                    Id = product.Id.ToString(),
                    Name = product.Name ?? string.Empty,
                    FullName = product.FullName ?? string.Empty,
                    Description = product.Description ?? string.Empty,
                    ForeignName = product.ForeignName ?? string.Empty,
                    DescriptionForeign = product.DescriptionForeign ?? string.Empty,
                    Price = (double)product.Price,
                    IsActive = product.IsActive,
                    Number = product.Number
                };
            }

            return dto;
        }

        #endregion

        #region Payments

        /// <summary>
        /// Converts one payment, mapping its status and payment-type kind through the switches
        /// below.
        /// </summary>
        private static PaymentInDtoV1 ToPaymentDto(IPaymentItem payment)
        {
            return new PaymentInDtoV1
            {
                Id = payment.Id.ToString(),
                IsPrepay = payment.IsPrepay,
                Amount = (double)payment.Sum,
                Status = MapPaymentStatus(payment.Status),
                Type = new PaymentInDtoV1.Types.TypeDtoInV1
                {
                    Id = payment.Type.Id.ToString(),
                    Name = payment.Type.Name,
                    Kind = MapPaymentKind(payment.Type.Kind)
                }
            };
        }

        #endregion

        #region Private Helpers

        /// <summary>
        /// Generic so that collections of any ITable-derived type can be passed; each table is
        /// converted by TableService.ToGrpcDto.
        /// </summary>
        private static void AddTables<T>(RepeatedField<TableInDtoV1> target, IEnumerable<T> tables)
            where T : ITable
        {
            foreach (var t in tables)
                target.Add(TableService.ToGrpcDto(t));
        }

        private static void AddPayments(RepeatedField<PaymentInDtoV1> target, IEnumerable<IPaymentItem> payments)
        {
            foreach (var p in payments)
                target.Add(ToPaymentDto(p));
        }

        /// <summary>
        /// Индекс Guid customer → его заказы. Строится один раз за батч
        /// и передаётся во все вызовы, чтобы не перезапрашивать GetOrders(false, false) в цикле.
        /// </summary>
        private static IReadOnlyDictionary<Guid, List<IOrder>> BuildCustomerIndex()
        {
            return BuildCustomerIndex(PluginContext.Operations.GetOrders(false, false));
        }

        /// <summary>
        /// An order with several customer ids is listed under each of them, and an order with none
        /// is not indexed at all.
        /// </summary>
        private static IReadOnlyDictionary<Guid, List<IOrder>> BuildCustomerIndex(
            IEnumerable<IOrder> orders)
        {
            var index = new Dictionary<Guid, List<IOrder>>();
            foreach (var o in orders)
            {
                foreach (var customerId in o.CustomerIds)
                {
                    // Creates the list on first sight of a customer and reuses it afterwards,
                    // keeping orders in input order.
                    if (!index.TryGetValue(customerId, out var list))
                        index[customerId] = list = new List<IOrder>();
                    list.Add(o);
                }
            }
            return index;
        }


        /// <summary>
        /// Находит связанные заказы по Customer
        /// </summary>
        private static IEnumerable<IOrder> FindRelatedOrders(IOrder order, IReadOnlyDictionary<Guid, List<IOrder>> customerIndex)
        {
            // Ids not in the index are skipped. Distinct keeps an order shared by several
            // customers from appearing twice, and the result can include the order itself.
            return order.CustomerIds
                .Where(customerIndex.ContainsKey)
                .SelectMany(id => customerIndex[id])
                .Distinct();
        }

        #endregion

        #region Status Mapping

        /// <summary>
        /// Null and any unlisted reason map to None.
        /// </summary>
        private static BookingInDtoV1.Types.CancelReason MapCancelReason(ReserveCancelReason? reason)
        {
            if (reason.HasValue)
            {
                switch (reason.GetValueOrDefault())
                {
                    // Both a no-show and a refusal are reported as Client.
                    case ReserveCancelReason.ClientNotAppeared:
                        return BookingInDtoV1.Types.CancelReason.Client;
                    case ReserveCancelReason.ClientRefused:
                        return BookingInDtoV1.Types.CancelReason.Client;
                }
            }

            return BookingInDtoV1.Types.CancelReason.None;
        }

        /// <summary>
        /// Closed and Canceled both map to Canceled; any other status falls to NotConfirmed.
        /// </summary>
        private static BookingInDtoV1.Types.BookingState MapReserveStatus(ReserveStatus status)
        {
            switch (status)
            {
                case ReserveStatus.New: return BookingInDtoV1.Types.BookingState.Confirmed;
                case ReserveStatus.Started: return BookingInDtoV1.Types.BookingState.GuestsComing;
                case ReserveStatus.Closed:
                case ReserveStatus.Canceled: return BookingInDtoV1.Types.BookingState.Canceled;
                default: return BookingInDtoV1.Types.BookingState.NotConfirmed;
            }
        }

        /// <summary>
        /// Any status not listed here maps to UNKNOWN.
        /// </summary>
        private static OrderInDtoV1.Types.OrderState MapOrderStatus(OrderStatus status)
        {
            switch (status)
            {
                case OrderStatus.New: return OrderInDtoV1.Types.OrderState.NEW;
                case OrderStatus.Bill: return OrderInDtoV1.Types.OrderState.BILL;
                case OrderStatus.Closed: return OrderInDtoV1.Types.OrderState.CLOSED;
                case OrderStatus.Deleted: return OrderInDtoV1.Types.OrderState.DELETED;
                default: return OrderInDtoV1.Types.OrderState.UNKNOWN;
            }
        }

        /// <summary>
        /// Unlisted item statuses map to Waiting.
        /// </summary>
        private static ItemInDtoV1.Types.ItemStatus MapItemStatus(OrderItemStatus status)
        {
            switch (status)
            {
                case OrderItemStatus.Cooking: return ItemInDtoV1.Types.ItemStatus.Cooking;
                case OrderItemStatus.Ready: return ItemInDtoV1.Types.ItemStatus.Ready;
                case OrderItemStatus.Delivered: return ItemInDtoV1.Types.ItemStatus.Delivered;
                case OrderItemStatus.Printed: return ItemInDtoV1.Types.ItemStatus.Printed;
                case OrderItemStatus.Changed: return ItemInDtoV1.Types.ItemStatus.Changed;
                default: return ItemInDtoV1.Types.ItemStatus.Waiting;
            }
        }

        /// <summary>
        /// Unlisted payment statuses map to NewEvent.
        /// </summary>
        private static PaymentInDtoV1.Types.Status MapPaymentStatus(PaymentStatus status)
        {
            switch (status)
            {
                case PaymentStatus.Processed: return PaymentInDtoV1.Types.Status.Processed;
                case PaymentStatus.Deleting: return PaymentInDtoV1.Types.Status.Deleting;
                case PaymentStatus.Deleted: return PaymentInDtoV1.Types.Status.Deleted;
                case PaymentStatus.Blocked: return PaymentInDtoV1.Types.Status.Blocked;
                default: return PaymentInDtoV1.Types.Status.NewEvent;
            }
        }

        /// <summary>
        /// Unlisted payment kinds map to None.
        /// </summary>
        private static PaymentInDtoV1.Types.TypeDtoInV1.Types.Kind MapPaymentKind(PaymentTypeKind kind)
        {
            switch (kind)
            {
                case PaymentTypeKind.Cash: return PaymentInDtoV1.Types.TypeDtoInV1.Types.Kind.Cash;
                case PaymentTypeKind.ElectronicPayment: return PaymentInDtoV1.Types.TypeDtoInV1.Types.Kind.ElectronicPayment;
                case PaymentTypeKind.Cashless: return PaymentInDtoV1.Types.TypeDtoInV1.Types.Kind.Cashless;
                case PaymentTypeKind.Certificate: return PaymentInDtoV1.Types.TypeDtoInV1.Types.Kind.Certificate;
                case PaymentTypeKind.Account: return PaymentInDtoV1.Types.TypeDtoInV1.Types.Kind.Account;
                case PaymentTypeKind.Card: return PaymentInDtoV1.Types.TypeDtoInV1.Types.Kind.Card;
                case PaymentTypeKind.Bonus: return PaymentInDtoV1.Types.TypeDtoInV1.Types.Kind.Bonus;
                case PaymentTypeKind.System: return PaymentInDtoV1.Types.TypeDtoInV1.Types.Kind.System;
                case PaymentTypeKind.Coupon: return PaymentInDtoV1.Types.TypeDtoInV1.Types.Kind.Coupon;
                case PaymentTypeKind.AggregatorBonusProgram: return PaymentInDtoV1.Types.TypeDtoInV1.Types.Kind.AggregatorBonusProgram;
                default: return PaymentInDtoV1.Types.TypeDtoInV1.Types.Kind.None;
            }
        }

        #endregion
    }
}
