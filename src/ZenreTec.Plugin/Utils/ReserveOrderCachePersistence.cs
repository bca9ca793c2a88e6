using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace ZenreTec.Plugin.Utils
{
    /// <summary>
    /// Хранит связь заказа с бронью во внешних данных заказа, чтобы после перезапуска восстановить
    /// <see cref="ReserveOrderCache"/>
    /// </summary>
    public static class ReserveOrderCachePersistence
    {
        public const string ReserveIdKey = "ZenreTec.ReserveId";

        public static void SaveExternalData(IOrder order, Guid reserveId)
        {
            try
            {
                if (PluginContext.Operations.TryGetOrderExternalDataByKey(order, ReserveIdKey) == reserveId.ToString())
                    return;

                var editSession = PluginContext.Operations.CreateEditSession();
                editSession.AddOrderExternalData(ReserveIdKey, reserveId.ToString(), false, order);
                ZenreTecPlugin.SubmitChanges(editSession);
                LogUtils.LogDebug($"Order {order.Id} linked to reserve {reserveId} in external data");
            }
            catch (Exception e)
            {
                LogUtils.LogWarn($"Failed to save reserve {reserveId} link in order {order.Id}: {e.GetType().Name}: {e.Message}");
            }
        }

        /// <summary>
        /// Читает сохранённые связи из внешних данных заказов
        /// </summary>
        public static void Restore()
        {
            var restored = 0;
            foreach (var order in PluginContext.Operations.GetOrders(false, false))
            {
                if (Guid.TryParse(PluginContext.Operations.TryGetOrderExternalDataByKey(order, ReserveIdKey), out var reserveId))
                {
                    ReserveOrderCache.AddOrder(reserveId, order);
                    restored++;
                }
            }

            LogUtils.LogInfo($"Restored {restored} reserve-order links from orders external data");
        }
    }
}
