/*
 * Watches order change events and routes them. A new order triggers an automatic check-in when the
 * plugin flag allows it, and a closed order is reported by id to the same GetMeBackService
 * instance. Every order change is also passed to ReserveOrderHandler.
 */
using System;
using ZenreTec.Plugin.Utils;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;

namespace ZenreTec.Plugin.Services
{
    public class EventOrderObserver : IObserver<EntityChangedEventArgs<IOrder>>
    {
        private readonly GetMeBackService getMeBackService = new GetMeBackService { Logger = new PluginLogger() };

        public void OnNext(EntityChangedEventArgs<IOrder> args)
        {
            LogUtils.LogTrace("EventOrderObserver event: " + args.SerializeObject(Newtonsoft.Json.Formatting.None));

            var order = args.Entity;
            try
            {
                // The flag is read on each event, so changing it affects later orders.
                if (ZenreTecPlugin.PremiumBonusAutoCheckinEnabled && order.Status == OrderStatus.New)
                {
                    getMeBackService.TryCheckinAsync(order);
                }

                if (order.Status == OrderStatus.Closed)
                {
                    getMeBackService.OnOrderClosed(order.Id);
                }

                ReserveOrderHandler.OnOrderChanged(order);
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so the exception does not reach the code that
                // raised the event.
                LogUtils.LogError("EventOrderObserver. Exception: " + e.Message + ". \n " + e.StackTrace);
            }
        }

        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }
    }
}
