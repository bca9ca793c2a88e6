/*
 * Adds a QR code that links to a cashless tips page to printed cheques. Bill cheques carry the
 * markup in AfterFooter and cash cheques in AfterCheque. Both builders return an empty cheque when
 * the feature flag is off, and on any exception they log it and return an empty cheque. The URL
 * holds a shortened staff ID, the table number and the order total in hundredths, appended to the
 * configured base URL and collecting ID.
 */
using System;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using ZenreTec.Plugin.Utils;
using Resto.Front.Api;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;

namespace ZenreTec.Plugin.Services
{
    public class VtbTipsService
    {
        /// <summary>
        /// A static, settable logger shared by all instances.
        /// </summary>
        public static IPluginLogger Logger { get; set; } = new PluginLogger();

        public BillCheque BuildBillCheque(Guid orderId)
        {
            try
            {
                // When disabled, no order lookup or URL building takes place.
                if (!ZenreTecPlugin.VtbTipsEnabled)
                {
                    return new BillCheque();
                }

                Logger.LogDebug($"VTB Tips: bill cheque printing triggered for order {orderId}");

                var order = PluginContext.Operations.GetOrderById(orderId);
                var tipsUrl = GenerateTipsUrl(order);

                return new BillCheque
                {
                    AfterFooter = BuildQrElement(tipsUrl)
                };
            }
            catch (Exception ex)
            {
                // This also covers failures in the order lookup or URL generation, so the cheque
                // prints without the QR block.
                Logger.LogError($"VTB Tips: bill QR build failed for order {orderId}: {ex}");
                return new BillCheque();
            }
        }

        public CashCheque BuildCashCheque(Guid orderId)
        {
            try
            {
                if (!ZenreTecPlugin.VtbTipsEnabled)
                {
                    return new CashCheque();
                }

                Logger.LogDebug($"VTB Tips: cash cheque printing triggered for order {orderId}");

                var order = PluginContext.Operations.GetOrderById(orderId);
                var tipsUrl = GenerateTipsUrl(order);

                return new CashCheque
                {
                    AfterCheque = BuildQrElement(tipsUrl)
                };
            }
            catch (Exception ex)
            {
                Logger.LogError($"VTB Tips: cash QR build failed for order {orderId}: {ex}");
                return new CashCheque();
            }
        }

        private Uri GenerateTipsUrl(IOrder order)
        {
            var waiter = ResolveWaiter(order);
            Logger.LogDebug($"VTB Tips: resolved waiter {waiter?.Name} (ID: {waiter?.Id})");

            // With no staff member resolved, the m parameter is still sent, but empty.
            var waiterHash = waiter != null ? TipsService.ShortenGuid(waiter.Id) : "";
            // Only the first table is used. An order with no tables sends an empty t.
            var tableNumber = order.Tables.FirstOrDefault()?.Number.ToString() ?? "";
            // The cast truncates. For example, a ResultSum of 1234.567 becomes 123456.7, then
            // 123456.
            var amount = (int)(order.ResultSum * 100);

            // The collection returned for an empty string URL-encodes its values in ToString.
            var query = HttpUtility.ParseQueryString(string.Empty);
            query["m"] = waiterHash;
            query["t"] = tableNumber;
            query["q"] = "pi";
            query["a"] = amount.ToString();

            var baseUrl = ZenreTecPlugin.VtbTipsBaseUrl;
            var collectingId = ZenreTecPlugin.VtbTipsCollectingId;

            // TrimEnd keeps a base URL that ends in a slash from producing a double slash before
            // the collecting ID.
            var tipsUrl = new UriBuilder(baseUrl.TrimEnd('/') + "/" + collectingId)
            {
                Query = query.ToString()
            }.Uri;

            Logger.LogDebug($"VTB Tips: generated URL ({tipsUrl.AbsoluteUri.Length} chars): {tipsUrl.AbsoluteUri}");

            return tipsUrl;
        }

        private static XElement BuildQrElement(Uri url)
        {
            // Builds four centered lines: a prompt, the QR of the absolute URI, the service name
            // and a caption.
            return new XElement("doc",
                new XElement("center",
                    new XElement("f1", "Понравился наш сервис?")),
                new XElement("center",
                    new XElement("qrcode", url.AbsoluteUri)),
                new XElement("center",
                    new XElement("f2", "ВТБ.Чаевые+")),
                new XElement("center", "сервис безналичных чаевых"));
        }

        /// <summary>
        /// Falls back from waiter to courier, for delivery orders only, then to cashier. The result
        /// can still be null if the cashier is null.
        /// </summary>
        private static Resto.Front.Api.Data.Security.IUser ResolveWaiter(IOrder order)
        {
            if (order.Waiter != null)
            {
                return order.Waiter;
            }

            if (order is IDeliveryOrder deliveryOrder && deliveryOrder.Courier != null)
            {
                return deliveryOrder.Courier;
            }

            return order.Cashier;
        }
    }
}
