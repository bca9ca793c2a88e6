using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using ZenreTec.Plugin.Utils;
using static ZenreTec.Plugin.Tests.Harness;

namespace ZenreTec.Plugin.Tests
{
    public class StartTests : IDisposable
    {
        public void Dispose() => Stop();

        [Fact]
        public void Start_brings_every_part_to_the_platform_and_Dispose_ends_with_the_final_telemetry_push()
        {
            var linked = Guid.NewGuid();
            var front = Started(data => ((JArray)data["orders"]).Add(JObject.FromObject(new
            {
                id = linked, tableIds = new[] { Table1 },
                externalData = new Dictionary<string, string> { [ReserveOrderCachePersistence.ReserveIdKey] = Reserve1.ToString() }
            })), c => c["ExportDataOnStartup"] = true);

            Assert.Equal("00000000-0000-0000-0001-000000000001", ZenreTecPlugin.HwId);
            Assert.Contains(linked, ReserveOrderCache.GetOrderIds(Reserve1));
            WaitFor("PlatformActionService/SubscribeV2", "keepAlive");
            WaitFor("SectionService/UpdateSectionsV2", "Основной зал", "\"number\": 3");
            WaitFor("SectionService/UploadSchemaFileV1", "\"info\"");
            WaitFor("IikoEmployeeService/SynchronizeEmployeesV1", "Иван");
            WaitFor("BookingService/SynchronizeV1", Reserve1.ToString(), Order1.ToString());
            WaitFor("BookingService/InitializeRevisionSyncV1", "\"ordersRevision\": 1");
            WaitFor("MenuService/GetMenuChecksumV1");
            Until(() => Server.MenuChecksum == Services.MenuUploadService.Checksum.Of(
                new Services.IikoMenuReader(front, () => DateTime.Now, NullLogger.Instance).Read().Menu));
            Until(() => Directory.GetFiles(AppContext.BaseDirectory, "export-*.zip").Any());

            Stop();

            Assert.False(ZenreTecPlugin.CanRun);
            WaitFor("PluginManagementService/PushTelemetryV1", "sender_sent");
            Array.ForEach(Directory.GetFiles(AppContext.BaseDirectory, "export-*.zip"), File.Delete);
            ReserveOrderCache.RemoveOrder(Reserve1, linked);
        }

        [Fact]
        public void A_config_file_that_is_not_JSON_stops_the_start_with_its_parse_error()
        {
            Front();
            File.WriteAllText(ZenreTecPlugin.PluginConfigFilePath, "{ \"Host\": ");

            Assert.ThrowsAny<JsonException>(() => new ZenreTecPlugin());
        }

        [Fact]
        public void Permission_probe_denied_at_start_is_shown_to_the_cashier_and_reported_to_the_platform()
        {
            var front = Started(data => data["deniedOperations"] = JObject.FromObject(new
            {
                TryGetClientByPhone = new { codes = new[] { "EDIT_CLIENTS" }, localNames = new[] { "Гости" } }
            }));

            WaitFor("PluginEventService/PushEventV1", PermissionUtils.PermissionDeniedCode);
            Assert.Contains(front.Shown, m => m.Contains(PermissionUtils.InsufficientPermissionsMessage));
        }
    }
}
