using System;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using ZenreTec.Plugin.Utils;

namespace ZenreTec.Plugin.Services {
  public static class TipsService {
    public static Uri GenerateTipsUrl(Guid orderId) {
      var baseUrl = ZenreTecPlugin.VtbTipsBaseUrl;
      var collectingId = ZenreTecPlugin.VtbTipsCollectingId;
      if (string.IsNullOrEmpty(baseUrl) || string.IsNullOrEmpty(collectingId)) {
        LogUtils.LogWarn("TipsService: VTB Tips not configured");
        return null;
      }
      var order = PluginContext.Operations.TryGetOrderById(orderId);
      if (order == null) {
        LogUtils.LogWarn($"TipsService: order not found for {orderId}");
        return null;
      }
      var waiter = ResolveWaiter(order);
      LogUtils.LogInfo($"Resolved waiter: {waiter?.Name} (ID: {waiter?.Id})");
      // m: 8-char waiter identifier (Base64-encoded MD5 hash, abbreviated). _NOT_ the waiter ID.
      var m = waiter != null ? ShortenGuid(waiter.Id) : "";
      // t: number of the first table of the order.
      var t = order.Tables.FirstOrDefault()?.Number.ToString() ?? "";
      // a: payment amount in kopecks (100 kopecks = 1 ₽). This is also actually the __requested__ payment amount.
      var a = (int)(order.ResultSum * 100);
      var query = HttpUtility.ParseQueryString("");
      query["m"] = m;
      query["t"] = t;
      query["q"] = "pi";
      query["a"] = a.ToString();
      var builder = new UriBuilder(baseUrl.TrimEnd('/') + '/' + collectingId) { Query = query.ToString() };
      var result = builder.Uri;
      LogUtils.LogInfo($"Generated tips URL ({result.AbsoluteUri.Length} chars): {result.AbsoluteUri}");
      return result;
    }
    public static XElement BuildQrElement(Uri url) {
      return url == null ? null : new XElement("center", new XElement("qrcode", url.AbsoluteUri));
    }
    public static string ShortenGuid(Guid guid) {
      var md5 = System.Security.Cryptography.MD5.Create().ComputeHash(guid.ToByteArray());
      var bytes = new byte[6];
      Array.Copy(md5, bytes, 6);
      return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }
    private static IUser ResolveWaiter(IOrder order) {
      if (order.Waiter != null) {
        return order.Waiter;
      }
      if (order is IDeliveryOrder deliveryOrder && deliveryOrder.Courier != null) {
        return deliveryOrder.Courier;
      }
      return order.Cashier;
    }
  }
}
