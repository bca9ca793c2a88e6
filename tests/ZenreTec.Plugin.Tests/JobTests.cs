using System;
using System.IO;
using System.Linq;
using System.Threading;
using Com.Zenretec.Platform.Protobuf.Dto.Input;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using Xunit;
using ZenreTec.Plugin.Services;
using ZenreTec.Plugin.Telemetry;
using ZenreTec.Plugin.Utils;
using static Com.Zenretec.Platform.Protobuf.Dto.Input.PluginRevisionSyncTriggerV1;
using static ZenreTec.Plugin.Tests.Harness;

namespace ZenreTec.Plugin.Tests
{
    /// <summary>What happens in iikoFront reaching the platform.</summary>
    public class JobTests : IDisposable
    {
        public void Dispose() => Stop();

        private static JObject Booking(Guid reserveId) =>
            Calls("PluginEventService/PushEventV1").Select(Body).Last(b => (string)b["bookingChanged"]?["guid"] == reserveId.ToString())["bookingChanged"] as JObject;

        [Fact]
        public void Orders_and_reserves_changes_reach_the_platform_as_booking_or_order_changes_with_their_state()
        {
            var front = Started();

            var onReserve = front.OpenOrder(1, Reserve1);
            var alone = front.OpenOrder(10);
            front.Bill(onReserve.Id);
            front.Arrive(Banquet2);
            front.CancelReserve(front.TryGetReserveById(Reserve3), ReserveCancelReason.ClientRefused, front.GetCredentials());
            EventReducerService.Flush();

            var booking = Booking(Reserve1);
            Assert.Equal((onReserve.Id.ToString(), "B_I_L_L"), ((string)booking["order"]["id"], (string)booking["order"]["state"]));
            Assert.Equal("BOOKING_STATE_GUESTS_COMING", (string)Booking(Banquet2)["state"]);
            Assert.Equal(("BOOKING_STATE_CANCELED", "CANCEL_REASON_CLIENT"), ((string)Booking(Reserve3)["state"], (string)Booking(Reserve3)["cancelReason"]));
            WaitFor("PluginEventService/PushEventV1", "orderChanged", alone.Id.ToString());
            Assert.DoesNotContain(Calls("PluginEventService/PushEventV1"), l => l.Contains("orderChanged") && l.Contains(onReserve.Id.ToString()));
        }

        [Fact]
        public void An_order_split_off_a_reserve_order_stays_joined_and_leaves_when_deleted()
        {
            var front = Started();
            front.Bill(Order1);
            var byItems = front.SplitOrder(Order1);
            var byParent = front.AddOrder(new Order { Id = Guid.NewGuid(), ParentOrderId = Order1, TableIds = { Guid.Parse("00000000-0000-0000-0004-000000000002") } });
            EventReducerService.Flush();

            Assert.Equal(new[] { Order1, byItems.Id, byParent.Id }, ReserveOrderCache.GetOrderIds(Reserve3));
            Assert.Equal(Reserve3.ToString(), front.TryGetOrderExternalDataByKey(byItems, ReserveOrderCachePersistence.ReserveIdKey));
            Assert.Equal(2 * 1300, (double)Booking(Reserve3)["order"]["fullSum"]);

            front.DeleteOrder(byItems.Id);
            EventReducerService.Flush();

            Assert.Equal(new[] { Order1, byParent.Id }, ReserveOrderCache.GetOrderIds(Reserve3));
            Assert.Equal(1300, (double)Booking(Reserve3)["order"]["fullSum"]);
        }

        [Fact]
        public void Events_push_the_latest_state_once_and_keep_a_failed_push_for_the_next()
        {
            Front();
            var id = Guid.NewGuid().ToString();
            EventReducerService.Put(new PluginEventInDtoV1 { OrderChanged = new OrderInDtoV1 { Id = id, State = OrderInDtoV1.Types.OrderState.NEW } });
            EventReducerService.Put(new PluginEventInDtoV1 { OrderChanged = new OrderInDtoV1 { Id = id, State = OrderInDtoV1.Types.OrderState.BILL } });

            GrpcUtil.ShutdownChannel();
            ZenreTecPlugin.CoreAddress = "127.0.0.1:1";
            EventReducerService.Flush();
            Assert.Empty(Calls("PluginEventService/PushEventV1"));
            GrpcUtil.ShutdownChannel();
            ZenreTecPlugin.CoreAddress = "127.0.0.1:" + Server.Port;
            EventReducerService.Flush();
            EventReducerService.Flush();

            Assert.Contains("B_I_L_L", Assert.Single(Calls("PluginEventService/PushEventV1"), l => l.Contains(id)));
        }

        [Fact]
        public void Payment_stage_items_of_billed_and_closed_orders_are_sent_from_the_stored_revision_on()
        {
            var front = Front();
            var state = Path.Combine(Path.GetDirectoryName(ZenreTecPlugin.PluginConfigFilePath), "items.json");
            OrderPaymentStageItemsReconciliationService Reconciliation() =>
                new OrderPaymentStageItemsReconciliationService(new OrderPaymentStageItemsReconciliationStateStore(state), new OrderPaymentStageItemsEventSender());
            Reconciliation().RunOnce();
            WaitFor("PluginEventService/PushEventV1", "00000000-0000-0000-000c-000000000003", "items");

            front.Bill(Order1);
            Reconciliation().RunOnce();
            var items = Body(WaitFor("PluginEventService/PushEventV1", Order1.ToString(), "B_I_L_L"))["orderChanged"]["items"];
            Assert.Equal(new[] { "00000000-0000-0000-000d-000000000001", "00000000-0000-0000-000d-000000000002" }, items.Select(i => (string)i["id"]));
            Assert.Equal("Без лука", (string)items[0]["comment"]);

            front.OpenOrder(3);
            Since();
            Reconciliation().RunOnce();
            Assert.Empty(Calls("PluginEventService/PushEventV1"));
            Assert.Equal(front.Revision, new OrderPaymentStageItemsReconciliationStateStore(state).ReadOrdersRevision());
        }

        [Fact]
        public void Revision_shadow_runs_send_what_changed_since_the_stored_revisions_and_nothing_else()
        {
            var front = Front();
            var sync = new RevisionSyncService(HwId);
            sync.InitializeRevisionCursorsAfterFullSync(front.GetReserves(), front.GetOrders(false, false));
            Assert.Equal((1, 1), (Server.OrdersRevision, Server.ReservesRevision));

            front.Bill(Order1);

            Assert.Equal(1, sync.TryRunShadow(Periodic));
            Assert.Equal(0, sync.TryRunShadow(Periodic));
            var sent = Body(Assert.Single(Calls("BookingService/SynchronizeRevisionV1")));
            Assert.Equal(Order1.ToString(), (string)sent["orders"].Single()["id"]);
            Assert.Equal(front.Revision, Server.OrdersRevision);
        }

        [Fact]
        public void Sections_reach_the_platform_and_each_schema_image_is_uploaded_once()
        {
            var image = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            Front(data => data["sections"][0]["schema"]["images"][0]["image"] = image);
            var sections = new SectionService();

            sections.SynchronizeSectionsAsync(1).Wait();
            sections.UploadSchemaImagesAsync();
            var checksum = FileUtils.CalculateMd5FromBase64(image);
            WaitFor("SectionService/UploadSchemaFileV1", $"image {checksum} kept");
            sections.UploadSchemaImagesAsync();

            WaitFor("SectionService/UploadSchemaFileV1", $"image {checksum} already held");
            Assert.Equal(2, Calls("SectionService/UpdateSectionsV2").Count);
            Assert.Contains(checksum, WaitFor("SectionService/UpdateSectionsV2", "Основной зал", "\"images\""));
        }

        [Fact]
        public void Employees_reach_the_platform_with_their_roles_without_system_administrators_only()
        {
            Front();

            new IikoEmployeeSyncService(HwId).SyncEmployees();

            var employees = (JArray)Body(WaitFor("IikoEmployeeService/SynchronizeEmployeesV1"))["employees"];
            Assert.Equal(new[] { "Иван", "Мария" }, employees.Select(e => (string)e["firstName"]));
            Assert.Equal(new[] { "Кассир", "Официант" }, employees[1]["roles"].Select(r => (string)r["name"]).OrderBy(n => n));
        }

        [Fact]
        public void Loyalty_checkin_runs_once_for_a_new_order_on_a_reserve_with_a_phone()
        {
            var front = Started(config: c => c["PremiumBonusAutoCheckinEnabled"] = true);

            var order = front.OpenOrder(1, Reserve1);
            var session = front.CreateEditSession();
            session.ChangeEstimatedOrderGuestsCount(3, order);
            front.SubmitChanges(null, session);
            front.OpenOrder(11);

            Until(() => front.ExternalCalls.Count > 0);
            Thread.Sleep(1500);
            Assert.Equal($"GetMeBackCheckinService/Checkin {{\"phone\":\"79161234567\",\"orderId\":\"{order.Id}\"}}", Assert.Single(front.ExternalCalls));
        }

        [Fact]
        public void VTB_tips_QR_goes_on_the_bill_and_cash_cheque_when_configured()
        {
            var front = Started(config: c => { c["VtbTipsBaseUrl"] = "https://tips.example/pay/"; c["VtbTipsCollectingId"] = "C123"; });

            var expected = $"https://tips.example/pay/C123?m={TipsService.ShortenGuid(front.TryGetOrderById(Order1).Waiter.Id)}&t=2&q=pi&a=130000";
            Assert.Equal(expected, front.PrintBill(Order1).Single().Descendants("qrcode").Single().Value);
            Assert.Equal(expected, front.PrintCash(Order1).Single().Descendants("qrcode").Single().Value);

            ZenreTecPlugin.VtbTipsCollectingId = "";
            Assert.Empty(front.PrintBill(Order1));
        }

        [Fact]
        public void Telemetry_counters_reach_the_platform_and_a_failed_push_keeps_them()
        {
            Front();
            PluginTelemetry.Reset();
            ZenreTecPlugin.TelemetrySenderRun = false;
            PluginTelemetry.Count("menu_upload", "outcome", "accepted");

            GrpcUtil.ShutdownChannel();
            ZenreTecPlugin.CoreAddress = "127.0.0.1:1";
            new TelemetrySenderService(HwId).Run();
            GrpcUtil.ShutdownChannel();
            ZenreTecPlugin.CoreAddress = "127.0.0.1:" + Server.Port;
            Assert.Empty(Calls("PluginManagementService/PushTelemetryV1"));
            new TelemetrySenderService(HwId).Run();

            var counters = Body(WaitFor("PluginManagementService/PushTelemetryV1"))["counters"];
            Assert.Contains(counters, c => (string)c["name"] == "menu_upload" && (string)c["labels"]["outcome"] == "accepted");
            Assert.Contains(counters, c => (string)c["name"] == "grpc_error" && (string)c["labels"]["call"] == "telemetry");
        }

        [Fact]
        public void Remote_log_sends_messages_at_or_above_the_remote_level_only()
        {
            Front();
            var mark = Guid.NewGuid().ToString("N");
            LogUtils.IsTestMode = false;
            try
            {
                LogUtils.LogInfo("info " + mark);
                LogUtils.LogWarn("warn " + mark);
                WaitFor("udp", "WARN warn " + mark);
            }
            finally
            {
                LogUtils.IsTestMode = true;
            }

            Assert.DoesNotContain(Calls("udp"), l => l.Contains("info " + mark));
        }

        [Fact]
        public void Network_check_warns_the_cashier_when_no_host_answers()
        {
            var front = Front();
            var check = new NetworkCheckService(new[] { "192.0.2.123" });
            var run = new Thread(() => { try { check.Run(); } catch (ThreadInterruptedException) { } }) { IsBackground = true };
            run.Start();

            Until(() => front.Shown.Any(m => m.Contains("Нет доступа к сети Интернет")));
            ZenreTecPlugin.CanRun = false;
            run.Interrupt();
            Assert.True(run.Join(10000));
        }

        [Fact]
        public void Reserve_revision_debug_logs_the_changed_reserves_and_moves_the_stored_revision_on()
        {
            var front = Front();
            var state = new ReserveRevisionDebugStateStore(Path.Combine(Path.GetDirectoryName(ZenreTecPlugin.PluginConfigFilePath), "reserve-revision-debug-state.json"));
            ZenreTecPlugin.ReserveRevisionDebugPeriodSec = 1;
            var run = new Thread(new ReserveRevisionDebugService().Run) { IsBackground = true };
            run.Start();

            Until(() => state.ReadReservesRevision() == 1);
            front.Arrive(Reserve1);
            Until(() => state.ReadReservesRevision() == front.Revision);
            ZenreTecPlugin.ReserveRevisionDebugPeriodSec = 0;
            Assert.True(run.Join(5000));
        }
    }
}
