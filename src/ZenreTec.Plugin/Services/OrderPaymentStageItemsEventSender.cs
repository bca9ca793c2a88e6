/*
 * Sends an order-changed event with an order's product items once the order is at the bill or
 * closed stage. SendOrderChangedWithItems filters with HasBillOrClosedProductItems, maps the order
 * through MapUtils, wraps the result in a PluginEventInDtoV1 and hands it to the push delegate,
 * which by default is a gRPC call with a 15-second deadline. Telemetry and
 * OrderStatusTracker.MarkDelivered run only after the push returns, so a failed push skips them.
 */
using System;
using System.Collections.Generic;
using Com.Zenretec.Platform.Protobuf.Dto.Input;
using Com.Zenretec.Platform.Protobuf.Service;
using ZenreTec.Plugin.Telemetry;
using ZenreTec.Plugin.Utils;
using Grpc.Core;
using Resto.Front.Api.Data.Orders;

namespace ZenreTec.Plugin.Services
{
	public class OrderPaymentStageItemsEventSender
	{
		private const int GrpcTimeoutMs = 15000;

		/// <summary>
		/// Delivery delegate. The parameterless constructor binds it to PushEventViaGrpc, and the
		/// other constructor accepts any non-null delegate.
		/// </summary>
		private readonly Action<PluginEventInDtoV1> _pushEvent;

		public OrderPaymentStageItemsEventSender()
			: this(PushEventViaGrpc)
		{
		}

		public OrderPaymentStageItemsEventSender(Action<PluginEventInDtoV1> pushEvent)
		{
			_pushEvent = pushEvent ?? throw new ArgumentNullException(nameof(pushEvent));
		}

		/// <summary>
		/// Returns the number of items sent, or 0 when the order is skipped or maps to no items.
		/// </summary>
		public int SendOrderChangedWithItems(
			IOrder order,
			IReadOnlyDictionary<Guid, List<IOrder>> customerIndex)
		{
			if (!HasBillOrClosedProductItems(order)) return 0;

			var orderDto =
				MapUtils.ToDtoPrepaidWithBillOrClosedItems(order, customerIndex);

			// A null DTO or an empty item list sends nothing.
			if (orderDto?.Items == null || orderDto.Items.Count == 0)
				return 0;

			var eventDto = new PluginEventInDtoV1
			{
				OrderChanged = orderDto
			};

			LogUtils.LogInfo("Sending order payment-stage items event: " +
				$"order {order.Id}, status {order.Status}, items {orderDto.Items.Count}");
			_pushEvent(eventDto);
			PluginTelemetry.Count("sender_sent", "type", eventDto.EventCase.ToString());
			OrderStatusTracker.MarkDelivered(eventDto);
			LogUtils.LogInfo("Order payment-stage items event sent: " +
				$"order {order.Id}, status {order.Status}, items {orderDto.Items.Count}");
			return orderDto.Items.Count;
		}

		public static bool HasBillOrClosedProductItems(IOrder order)
		{
			// True as soon as one non-deleted product item is found. A null order, null items,
			// another status, or items that are all deleted or are not product items give false.
			if (order == null || !IsBillOrClosed(order.Status) || order.Items == null)
				return false;

			foreach (var item in order.Items)
			{
				if (item is IOrderProductItem productItem && !productItem.Deleted)
					return true;
			}

			return false;
		}

		public static bool IsBillOrClosed(OrderStatus status)
		{
			return status == OrderStatus.Bill || status == OrderStatus.Closed;
		}

		private static void PushEventViaGrpc(PluginEventInDtoV1 eventDto)
		{
			try
			{
				var serviceClient = GrpcUtil.GetGrpcClient(channel =>
					new PluginEventService.PluginEventServiceClient(channel));
				var deadline = DateTime.UtcNow.AddMilliseconds(GrpcTimeoutMs);
				serviceClient.PushEventV1(eventDto, MetaDataUtil.GetHwIdMetadata(ZenreTecPlugin.HwId),
					deadline);
			}
			catch (RpcException rpcException)
			{
				PluginTelemetry.Count("grpc_error", "call", "payment_stage_items_event", "status",
					rpcException.StatusCode.ToString());
				// Only Unavailable, DeadlineExceeded and Internal shut the channel down; other
				// status codes leave it open, and every code is still logged and rethrown.
				if (rpcException.StatusCode == StatusCode.Unavailable ||
					rpcException.StatusCode == StatusCode.DeadlineExceeded ||
					rpcException.StatusCode == StatusCode.Internal)
				{
					GrpcUtil.ShutdownChannel();
				}

				LogUtils.LogWarn("Order payment-stage items event push failed: " +
					$"StatusCode={rpcException.StatusCode}, Detail={rpcException.Status.Detail}");
				throw;
			}
		}
	}
}
