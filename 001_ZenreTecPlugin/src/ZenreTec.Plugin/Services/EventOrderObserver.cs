using System;
using ZenreTec.Plugin.Utils;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;

namespace ZenreTec.Plugin.Services
{
    public class EventOrderObserver : IObserver<EntityChangedEventArgs<IOrder>>
    {
        private readonly PremiumBonusService premiumBonusService = new PremiumBonusService();

        public void OnNext(EntityChangedEventArgs<IOrder> args)
        {
            LogUtils.LogTrace("EventOrderObserver event: " + args.SerializeObject(Newtonsoft.Json.Formatting.None));

            var order = args.Entity;
            try
            {
                if (ZenreTecPlugin.PremiumBonusAutoCheckinEnabled && order.Status == Resto.Front.Api.Data.Orders.OrderStatus.New)
                {
                    premiumBonusService.TryPremiumBonusCheckin(order);
                }

                ReserveOrderHandler.OnOrderChanged(order);
            }
            catch (Exception e)
            {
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
