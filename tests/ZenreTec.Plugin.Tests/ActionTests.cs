using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Com.Zenretec.Platform.Protobuf.Dto.Output;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Host;
using Xunit;
using ZenreTec.Plugin.Action.Handlers;
using ZenreTec.Plugin.Api.Window;
using ZenreTec.Plugin.Http;
using ZenreTec.Plugin.Services;
using ZenreTec.Plugin.Utils;
using static ZenreTec.Plugin.Tests.Harness;

namespace ZenreTec.Plugin.Tests
{
    /// <summary>The platform's actions, sent from the platform to the started plugin.</summary>
    public class ActionTests : IDisposable
    {
        public void Dispose() => Stop();

        private static void Send(PlatformActionOutDtoV1 action) => Server.SendAction(action);

        /// <summary>The plugin handles actions one by one: once this one is answered, those sent before it are handled.</summary>
        private static void AfterTheOthers(long id)
        {
            Send(new PlatformActionOutDtoV1 { PatchBooking = new BookingPatchOutDtoV1 { Id = id, Guid = Guid.NewGuid().ToString() } });
            Update(id);
        }

        private static PlatformActionOutDtoV1 Create(long id, Guid table, int startInMinutes, Action<BookingCreateOutDtoV1> edit = null)
        {
            var booking = new BookingCreateOutDtoV1
            {
                Id = id, ExternalId = Guid.NewGuid().ToString(), Persons = 3, Duration = 90, Phone = "+79005556677",
                FirstName = "Пётр", LastName = "Смирнов", Comment = "У окна",
                Date = DateTimeUtil.GetSecondsFromDateTime(DateTime.Now.AddMinutes(startInMinutes)),
                Tables = { new TableOutDtoV1 { Id = table.ToString() } }
            };
            edit?.Invoke(booking);
            return new PlatformActionOutDtoV1 { CreateBooking = booking };
        }

        private static IReserve ByExternalId(FrontHost front, string externalId) =>
            front.GetReserves().SingleOrDefault(r => r.ExternalId.ToString() == externalId);

        private static string Update(long id) => WaitFor("BookingService/UpdateBookingV1", $"\"id\": \"{id}\"");

        [Fact]
        public void CreateBooking_on_free_tables_makes_the_reserve_and_answers_Accepted()
        {
            var front = Started();
            var action = Create(101, Table10, 240);

            Send(action);

            var update = Update(101);
            var reserve = ByExternalId(front, action.CreateBooking.ExternalId);
            Assert.NotNull(reserve);
            Assert.Equal(action.CreateBooking.Date, DateTimeUtil.GetSecondsFromDateTime(reserve.EstimatedStartTime));
            Assert.Equal((90, 3, "У окна"), ((int)reserve.Duration.TotalMinutes, reserve.GuestsCount, reserve.Comment));
            Assert.Equal(new[] { Table10 }, reserve.Tables.Select(t => t.Id));
            Assert.Equal(("Пётр Смирнов", "+79005556677"), (reserve.Client.Name, reserve.Client.Phones.Single().Value));
            Assert.Null(reserve.Order);
            Assert.Contains("BOOKING_STATE_ACCEPTED", update);
            Assert.Contains(reserve.Id.ToString(), update);
            Assert.Contains(Table10.ToString(), update);
        }

        [Fact]
        public void CreateBooking_banquet_gets_its_order_with_a_guest_a_person_and_the_client_found_by_phone()
        {
            var front = Started();
            var action = Create(102, Table10, 240, b => { b.IsBanquet = true; b.Phone = "+7 916 123-45-67"; });

            Send(action);

            Assert.Contains("BOOKING_STATE_ACCEPTED", Update(102));
            var reserve = ByExternalId(front, action.CreateBooking.ExternalId);
            Assert.Equal("Анна", reserve.Client.Name);
            Assert.True(reserve.IsBanquet);
            Assert.Equal(3, reserve.Order.EstimatedGuestsCount);
            Assert.Equal(new[] { "Гость 1", "Гость 2", "Гость 3" }, front.Data.Orders.Single(o => o.Id == reserve.Order.Id).Guests.Select(g => g.Name));
        }

        [Fact]
        public void CreateBooking_refuses_unknown_and_busy_tables_unless_conflicts_are_allowed()
        {
            var front = Started();

            Send(Create(103, Guid.NewGuid(), 240));
            Send(Create(104, Table3, 150));
            var allowed = Create(105, Table3, 150, b => b.AllowConflicts = true);
            Send(allowed);

            Assert.Contains("BOOKING_ERROR_CODE_TABLE_NOT_FOUND", Update(103));
            Assert.Contains("BOOKING_ERROR_CODE_TABLE_BUSY", Update(104));
            Assert.Contains("BOOKING_STATE_ACCEPTED", Update(105));
            Assert.Equal(4, front.GetReserves().Count);
            Assert.NotNull(ByExternalId(front, allowed.CreateBooking.ExternalId));
        }

        [Fact]
        public void CreateBooking_resent_answers_the_existing_reserve_again()
        {
            var front = Started();
            var action = Create(106, Table10, 240);
            Send(action);
            Update(106);
            var reserve = ByExternalId(front, action.CreateBooking.ExternalId);
            Since();

            action.Params = new PlatformActionParamsOutDtoV1 { IsResending = true };
            Send(action);

            Assert.Contains(reserve.Id.ToString(), Update(106));
            Assert.Single(front.GetReserves(), r => r.ExternalId == reserve.ExternalId);
        }

        [Fact]
        public void CreateBooking_for_manual_processing_asks_the_cashier_and_follows_the_answer()
        {
            var front = Front();
            WindowData asked = null;
            var declined = Create(107, Table10, 240, b => b.IsRequiredManualProcessing = true);
            var accepted = Create(108, Table10, 240, b => b.IsRequiredManualProcessing = true);

            new CreateReserveHandler(new GrpcUtils(HwId), data => { asked = data; return null; }).Handle(declined);
            Assert.Contains("BOOKING_STATE_DECLINED", Update(107));
            Assert.Null(ByExternalId(front, declined.CreateBooking.ExternalId));
            Assert.Equal((107L, "Пётр"), (asked.ReserveInfoDto.Id, asked.ReserveInfoDto.FirstName));
            Assert.Equal(new[] { Table10 }, asked.SelectedTables.Select(t => t.Id));
            Assert.Contains(asked.Tables, t => t.Id == Table1 && t.Hall == "Основной зал");

            new CreateReserveHandler(new GrpcUtils(HwId), data => data.Tables.Where(t => t.Id == Table1).ToList()).Handle(accepted);
            Assert.Contains("BOOKING_STATE_ACCEPTED", Update(108));
            Assert.Equal(new[] { Table1 }, ByExternalId(front, accepted.CreateBooking.ExternalId).Tables.Select(t => t.Id));
        }

        [Fact]
        public void CancelBooking_cancels_the_reserve_after_unprocessing_a_banquet_prepayment()
        {
            var front = Started();

            Send(new PlatformActionOutDtoV1 { CancelBooking = new BookingCancelOutDtoV1 { Id = 109, Guid = Banquet2.ToString() } });
            Send(new PlatformActionOutDtoV1 { CancelBooking = new BookingCancelOutDtoV1 { Id = 110, Guid = Guid.NewGuid().ToString() } });
            AfterTheOthers(116);

            Assert.Equal(ReserveStatus.Canceled, front.TryGetReserveById(Banquet2).Status);
            Assert.All(front.TryGetOrderById(BanquetOrder2).Payments.Where(p => p.IsPrepay), p => Assert.Equal(PaymentStatus.Deleted, p.Status));
            Assert.All(front.GetReserves().Where(r => r.Id != Banquet2), r => Assert.NotEqual(ReserveStatus.Canceled, r.Status));
            Assert.Single(Calls("BookingService/UpdateBookingV1"));
        }

        [Fact]
        public void PatchBooking_changes_each_field_set_and_sends_the_changed_client()
        {
            var front = Started();
            var start = DateTime.Now.AddMinutes(400);

            Send(new PlatformActionOutDtoV1
            {
                PatchBooking = new BookingPatchOutDtoV1
                {
                    Id = 111, Guid = Reserve1.ToString(), Date = DateTimeUtil.GetSecondsFromDateTime(start), Persons = 5,
                    Duration = 45, Comment = "Без лука", Phone = "+79991112233", FirstName = "Анна", LastName = "Иванова",
                    Tables = { new TableOutDtoV1 { Id = Table10.ToString() } }
                }
            });

            WaitFor("PluginEventService/PushEventV1", "bookingChanged", Reserve1.ToString(), "+79991112233");
            var reserve = front.TryGetReserveById(Reserve1);
            Assert.Equal(DateTimeUtil.GetSecondsFromDateTime(start), DateTimeUtil.GetSecondsFromDateTime(reserve.EstimatedStartTime));
            Assert.Equal((5, 45, "Без лука"), (reserve.GuestsCount, (int)reserve.Duration.TotalMinutes, reserve.Comment));
            Assert.Equal(new[] { Table10 }, reserve.Tables.Select(t => t.Id));
            Assert.Equal(("Анна Иванова", "+79991112233"), (reserve.Client.Name, reserve.Client.Phones.Single().Value));
        }

        [Fact]
        public void PatchBooking_answers_unknown_reserves_and_busy_tables_and_makes_a_banquet_order_not_counting_cancelled_reserves()
        {
            var front = Started();

            Send(new PlatformActionOutDtoV1 { PatchBooking = new BookingPatchOutDtoV1 { Id = 112, Guid = Guid.NewGuid().ToString(), Persons = 2 } });
            Send(new PlatformActionOutDtoV1
            {
                PatchBooking = new BookingPatchOutDtoV1 { Id = 113, Guid = Reserve1.ToString(), Tables = { new TableOutDtoV1 { Id = Table3.ToString() } }, Duration = 600 }
            });

            Assert.Contains("BOOKING_ERROR_CODE_BOOKING_NOT_FOUND", Update(112));
            Assert.Contains("BOOKING_ERROR_CODE_TABLE_BUSY", Update(113));
            EventReducerService.Flush();
            Assert.DoesNotContain(Calls("PluginEventService/PushEventV1"), l => l.Contains(Reserve1.ToString()));

            Send(new PlatformActionOutDtoV1 { PatchBooking = new BookingPatchOutDtoV1 { Id = 114, Guid = Reserve1.ToString(), IsBanquet = true } });

            Until(() => front.TryGetReserveById(Reserve1).Order != null);
            var reserve = front.TryGetReserveById(Reserve1);
            Assert.Equal(new[] { Table1 }, reserve.Tables.Select(t => t.Id));
            Assert.Equal(2, reserve.Order.EstimatedGuestsCount);
            Assert.True(reserve.IsBanquet);

            front.CancelReserve(front.TryGetReserveById(Banquet2), ReserveCancelReason.ClientRefused, front.GetCredentials());
            Send(new PlatformActionOutDtoV1
            {
                PatchBooking = new BookingPatchOutDtoV1 { Id = 119, Guid = Reserve1.ToString(), Tables = { new TableOutDtoV1 { Id = Table3.ToString() } }, Duration = 600 }
            });
            AfterTheOthers(120);
            Assert.Equal(new[] { Table3 }, front.TryGetReserveById(Reserve1).Tables.Select(t => t.Id));
        }

        [Fact]
        public void PatchSettings_changes_the_settings_at_once_and_writes_changes_only()
        {
            Started();
            var settings = new PlatformActionOutDtoV1
            {
                PatchSettings = new PluginSettingsOutDtoV1
                {
                    Logging = new PluginLoggingSettingsOutDtoV1
                    {
                        LocalLogLevel = PluginLoggingSettingsOutDtoV1.Types.PluginLogLevel.Debug,
                        RemoteLogLevel = PluginLoggingSettingsOutDtoV1.Types.PluginLogLevel.Error
                    },
                    PremiumBonus = new PluginPremiumBonusSettingsOutDtoV1 { AutoCheckinEnabled = true },
                    VtbTips = new PluginVtbTipsSettingsOutDtoV1 { BaseUrl = "https://tips.example/pay", CollectingId = "C1" }
                }
            };

            Send(settings);
            AfterTheOthers(117);

            Assert.Equal((LogLevel.Debug, LogLevel.Error, true, true), (ZenreTecPlugin.LocalLogLevel, ZenreTecPlugin.RemoteLogLevel,
                ZenreTecPlugin.PremiumBonusAutoCheckinEnabled, ZenreTecPlugin.VtbTipsEnabled));
            var config = ConfigUtils.GetPluginConfig();
            Assert.Equal((LogLevel.Debug, LogLevel.Error, true, "https://tips.example/pay", "C1"), (config.LogLevel, config.RemoteLogLevel,
                config.PremiumBonusAutoCheckinEnabled, config.VtbTipsBaseUrl, config.VtbTipsCollectingId));

            var written = File.ReadAllText(ZenreTecPlugin.PluginConfigFilePath);
            File.WriteAllText(ZenreTecPlugin.PluginConfigFilePath, JObject.Parse(written).ToString(Newtonsoft.Json.Formatting.None));
            var compact = File.ReadAllText(ZenreTecPlugin.PluginConfigFilePath);
            Send(settings);
            AfterTheOthers(118);
            Assert.Equal(compact, File.ReadAllText(ZenreTecPlugin.PluginConfigFilePath));
            ZenreTecPlugin.LocalLogLevel = LogLevel.Info;
            ZenreTecPlugin.RemoteLogLevel = LogLevel.Warn;
        }

        [Fact]
        public void UploadMenu_uploads_the_menu_and_a_following_check_uploads_nothing()
        {
            Started(data => data["products"][0]["name"] = "Борщ " + Guid.NewGuid().ToString("N"));
            WaitFor("MenuService/UploadMenuV1", "Accepted");
            WaitFor("MenuService/UploadMenuV1", "\"templateId\": \"00000000-0000-0000-000e-000000000001\"");
            Since();

            Send(new PlatformActionOutDtoV1 { UploadMenu = new MenuUploadRequestOutDtoV1 { RequestId = "r1" } });
            WaitFor("MenuService/UploadMenuV1", "Unchanged");
            ZenreTecPlugin.MenuUpload.CheckOnSchedule().Wait();

            WaitFor("MenuService/GetMenuChecksumV1");
            Assert.Single(Calls("MenuService/UploadMenuV1"), l => l.Contains("part(s)"));
        }

        [Fact]
        public void UploadDiagnosticData_puts_the_zip_of_the_iiko_data_to_the_url_and_deletes_it()
        {
            Started();

            Send(new PlatformActionOutDtoV1
            {
                UploadDiagnosticData = new DiagnosticDataUploadOutDtoV1 { Url = $"http://127.0.0.1:{Server.Port + 1}/bucket/diag.zip?sig=1" }
            });

            var file = WaitFor("PUT /bucket/diag.zip").Split(' ').Last();
            using (var zip = ZipFile.OpenRead(file))
                Assert.Equal(new[] { "menu", "orders", "reserves", "restaurant", "schemas", "sections", "terminal" },
                    zip.Entries.Select(e => e.Name.Split('-')[0]).OrderBy(n => n));
            Until(() => !Directory.GetFiles(AppContext.BaseDirectory, "export-*.zip").Any());
        }

        [Fact]
        public void UploadDiagnosticData_that_fails_stops_at_the_first_failure_and_keeps_a_zip_it_could_not_put()
        {
            var front = Started(data => data["deniedOperations"] = JObject.FromObject(new
            {
                GetHostRestaurant = new { codes = new[] { "VIEW_SETTINGS" }, localNames = new[] { "Настройки" } }
            }));
            DiagnosticDataUploadOutDtoV1 To(int port) => new DiagnosticDataUploadOutDtoV1 { Url = $"http://127.0.0.1:{port}/bucket/diag.zip" };

            LogUtils.IsTestMode = false; // the failures are seen in the remote log
            try
            {
                Send(new PlatformActionOutDtoV1 { UploadDiagnosticData = To(Server.Port + 1) });
                WaitFor("udp", "Exporting debug data failed", "GetHostRestaurant");
                front.Data.DeniedOperations.Clear();
                Send(new PlatformActionOutDtoV1 { UploadDiagnosticData = To(Server.Port + 2) });

                WaitFor("udp", "Export failed", $"127.0.0.1:{Server.Port + 2}");
                Assert.Single(Calls("udp"), l => l.Contains("Upload to S3 failed"));
            }
            finally
            {
                LogUtils.IsTestMode = true;
            }

            var kept = Directory.GetFiles(AppContext.BaseDirectory, "export-*.zip");
            Assert.Single(kept);
            File.Delete(kept[0]);
        }

        [Fact]
        public void DiscoverGetMeBack_sends_the_credentials_GetMeBack_gives()
        {
            Started();

            Send(new PlatformActionOutDtoV1 { DiscoverGetMeBack = new GetMeBackDiscoverOutDtoV1 { RequestId = "q1" } });

            var body = Body(WaitFor("PluginEventService/PushEventV1", "getMeBackDiscovery"))["getMeBackDiscovery"];
            Assert.Equal(("q1", "GET_ME_BACK_DISCOVERY_STATUS_V1_OK", "demo-api-key", "http://127.0.0.1/getmeback", "branch-1"),
                ((string)body["requestId"], (string)body["status"], (string)body["apiKey"], (string)body["url"], (string)body["branchId"]));
        }

        [Fact]
        public void An_operation_iiko_denies_is_shown_to_the_cashier_and_reported_to_the_platform()
        {
            var front = Started(data => data["deniedOperations"] = JObject.FromObject(new
            {
                CancelReserve = new { codes = new[] { "EDIT_RESERVES" }, localNames = new[] { "Резервы" } }
            }));

            Send(new PlatformActionOutDtoV1 { CancelBooking = new BookingCancelOutDtoV1 { Id = 115, Guid = Reserve1.ToString() } });

            WaitFor("PluginEventService/PushEventV1", PermissionUtils.PermissionDeniedCode);
            Assert.Equal(ReserveStatus.New, front.TryGetReserveById(Reserve1).Status);
            Assert.Contains(front.Shown, m => m.Contains(PermissionUtils.InsufficientPermissionsMessage));
        }
    }
}
