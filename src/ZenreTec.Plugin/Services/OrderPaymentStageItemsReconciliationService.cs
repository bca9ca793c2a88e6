using System;
using System.Linq;
using System.Threading;
using Resto.Front.Api;
using ZenreTec.Plugin.Telemetry;
using ZenreTec.Plugin.Utils;

namespace ZenreTec.Plugin.Services
{
	/// <summary>
	/// Отправляет позиции заказов, дошедших до пречека или закрытия, по изменениям с сохранённой ревизии заказов
	/// </summary>
	public class OrderPaymentStageItemsReconciliationService
	{
		private static readonly TimeSpan Period = TimeSpan.FromSeconds(30);

		private readonly OrderPaymentStageItemsReconciliationStateStore _stateStore;
		private readonly OrderPaymentStageItemsEventSender _sender;

		public OrderPaymentStageItemsReconciliationService(
			OrderPaymentStageItemsReconciliationStateStore stateStore,
			OrderPaymentStageItemsEventSender sender)
		{
			_stateStore = stateStore;
			_sender = sender;
		}

		public void Run()
		{
			LogUtils.LogInfo("Order payment-stage items reconciliation start");
			while (ZenreTecPlugin.CanRun)
			{
				try
				{
					RunOnce();
				}
				catch (Exception ex)
				{
					PluginTelemetry.Count("item_reconciliation_error", "type", ex.GetType().Name);
					LogUtils.LogWarn($"Order payment-stage items reconciliation failed: {ex.GetType().Name}: {ex.Message}");
				}

				for (var waited = TimeSpan.Zero; waited < Period && ZenreTecPlugin.CanRun; waited += TimeSpan.FromSeconds(1))
					Thread.Sleep(1000);
			}
			LogUtils.LogInfo("Order payment-stage items reconciliation end");
		}

		/// <summary>
		/// The stored revision moves on only when every send succeeded.
		/// </summary>
		public void RunOnce()
		{
			var revision = _stateStore.ReadOrdersRevision();
			var changed = PluginContext.Operations.GetChangedOrders(revision, true);
			if (changed == null || changed.RevisionTo <= revision)
				return;

			var orders = changed.Entities
				.Select(e => e.Entity)
				.Where(OrderPaymentStageItemsEventSender.HasBillOrClosedProductItems)
				.ToList();
			var customerIndex = orders.Count > 0
				? MapUtils.BuildCustomerIndexForOrders(PluginContext.Operations.GetOrders(false, false))
				: null;
			foreach (var order in orders)
				_sender.SendOrderChangedWithItems(order, customerIndex);

			_stateStore.SaveOrdersRevision(changed.RevisionTo);
			LogUtils.LogDebug($"Order payment-stage items reconciled: {orders.Count} orders, revision {revision} -> {changed.RevisionTo}");
		}
	}
}
