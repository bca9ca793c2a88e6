/*
 * Handles a platform cancel-booking action. It closes any confirmation window for the booking's
 * numeric id, then looks up the matching non-cancelled reserve in the front system by GUID. For a
 * banquet order it first unprocesses each prepayment, then cancels the reserve with the site-side
 * reason using the current credentials. Errors from the front operations are not caught here.
 */
using System.Linq;
using Com.Zenretec.Platform.Protobuf.Dto.Output;
using ZenreTec.Plugin.Action.Handlers.Interfaces;
using ZenreTec.Plugin.MessageBox;
using ZenreTec.Plugin.Utils;

namespace ZenreTec.Plugin.Action.Handlers
{
    public class CancelReserveHandler: IActionHandler
    {
        public void Handle(PlatformActionOutDtoV1 action)
        {
            if (action.CancelBooking != null)
            {
                LogUtils.LogInfo($"Cancel reserve GUID: {action.CancelBooking.Guid}, ID: {action.CancelBooking.Id}");
                // The window is closed before the GUID check, so it closes even when the action
                // carries no GUID.
                WindowReserveConfirmationManager.Close(action.CancelBooking.Id);

                if (string.IsNullOrEmpty(action.CancelBooking.Guid))
                    return;
                
                // The match is an exact string comparison against Guid.ToString(), which is lower
                // case with hyphens, so an upper-case GUID such as "A1B2…" finds no reserve.
                var reserve = Resto.Front.Api.PluginContext.Operations.GetReserves()
                    .Where(r => r.Status != Resto.Front.Api.Data.Brd.ReserveStatus.Canceled)
                    .FirstOrDefault(x => action.CancelBooking.Guid.Equals(x.Id.ToString(), System.StringComparison.InvariantCulture));
                if (reserve != null)
                {
                    LogUtils.LogTrace($"Canceling internal reserve ID: {reserve.Id}, Status = {reserve.Status}");
                    
                    var credentials = Resto.Front.Api.PluginContext.Operations.GetCredentials();
                    // Отменяем оплату предоплаты
                    if (reserve.Order?.IsBanquetOrder == true)
                    {
                        var order = reserve.Order;
                        // Only prepay payments are reversed, one at a time, and all of them before
                        // the reserve itself is cancelled.
                        var payment = order.Payments.Where(p => p.IsPrepay);
                        foreach (var paymentItem in payment)
                        {
                            LogUtils.LogInfo($"Unprocess payment {paymentItem.Id} for order {order.Id}");
                            Resto.Front.Api.PluginContext.Operations.UnprocessPayment(
                                order,
                                paymentItem,
                                credentials,
                                null,
                                false
                            );
                        }
                    }
                    Resto.Front.Api.PluginContext.Operations.CancelReserve(reserve, 
                        Resto.Front.Api.Data.Brd.ReserveCancelReason.SiteSide, 
                        credentials);
                    LogUtils.LogInfo($"Canceled reserve {reserve.Id}");
                }
                else
                {
                    LogUtils.LogDebug($"Can't find reserve for GUID: {action.CancelBooking.Guid}");
                }
            }
            else
            {
                LogUtils.LogTrace("booking guid = null!");
            }
        }
    }
}
