using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Com.Zenretec.Platform.Protobuf.Dto.Input;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using ZenreTec.Plugin.Action;
using ZenreTec.Plugin.Config;
using ZenreTec.Plugin.Services;
using ZenreTec.Plugin.Utils;
using static Com.Zenretec.Platform.Protobuf.Service.BookingService;

namespace ZenreTec.Plugin
{
    /// <summary>
    /// Плагин ZenreTec: его создаёт iikoFront. Читает конфиг и запускает все части плагина; Dispose их останавливает.
    /// </summary>
    public sealed class ZenreTecPlugin : IFrontPlugin
    {
        private const string ConfigFileName = "ZenreTec.Plugin.config.json";
        private const string DefaultConfigFileName = "default-config.json";
        private static readonly TimeSpan RevisionShadowPeriod = TimeSpan.FromMinutes(1);

        public static string HwId { get; set; }
        public static volatile bool CanRun;
        public static volatile bool TelemetrySenderRun;
        public static bool TelemetryEnabled { get; set; } = true;
        public static LogLevel LocalLogLevel { get; set; } = LogLevel.Info;
        public static LogLevel RemoteLogLevel { get; set; } = LogLevel.Warn;
        public static string PluginConfigFilePath { get; set; }
        public static string DefaultConfigFilePath { get; set; }
        public static string CoreAddress { get; set; }
        public static bool IsSslActive { get; set; }
        public static bool PremiumBonusAutoCheckinEnabled { get; set; }
        public static string VtbTipsBaseUrl { get; set; } = "";
        public static string VtbTipsCollectingId { get; set; } = "";
        public static bool VtbTipsEnabled => !string.IsNullOrEmpty(VtbTipsBaseUrl) && !string.IsNullOrEmpty(VtbTipsCollectingId);
        public static int ReserveRevisionDebugPeriodSec { get; set; }

        /// <summary>Одна служба меню и для проверок по расписанию, и для запросов платформы.</summary>
        public static MenuUploadService MenuUpload { get; set; }

        private readonly CancellationTokenSource _subscription = new CancellationTokenSource();
        private readonly List<IDisposable> _notifications = new List<IDisposable>();
        private readonly Thread _telemetry;
        private readonly Timer _revisionShadow;

        public ZenreTecPlugin()
        {
            PluginConfigFilePath = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), ConfigFileName);
            DefaultConfigFilePath = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", DefaultConfigFileName);

            var config = ConfigUtils.GetPluginOrCreateDefaultConfig();
            LocalLogLevel = config.LogLevel;
            RemoteLogLevel = config.RemoteLogLevel;
            CoreAddress = $"{config.Host}:{config.Port}";
            IsSslActive = config.TlsEnabled;
            if (config.NativeDnsResolution)
            {
                Environment.SetEnvironmentVariable("GRPC_DNS_RESOLVER", "native");
            }
            PremiumBonusAutoCheckinEnabled = config.PremiumBonusAutoCheckinEnabled;
            VtbTipsBaseUrl = config.VtbTipsBaseUrl ?? "";
            VtbTipsCollectingId = config.VtbTipsCollectingId ?? "";
            ReserveRevisionDebugPeriodSec = config.ReserveRevisionDebugPeriodSec;
            HwId = PluginContext.Operations.GetHostTerminal().Id.ToString();
            CanRun = true;
            TelemetrySenderRun = true;
            LogUtils.LogInfo($"ZenreTec plugin starting: hwId {HwId}, platform {CoreAddress}");

            Run("reserve-order links", ReserveOrderCachePersistence.Restore);
            MenuUpload = MenuUploadService.CreateDefault();

            var revisionSync = new RevisionSyncService(HwId);
            Task.Run(() => new ActionSubscriber(HwId).SubscribeAsync(_subscription.Token));
            StartThread("events", EventReducerService.Run);

            _notifications.Add(PluginContext.Notifications.OrderChanged.Subscribe(new EventOrderObserver()));
            _notifications.Add(PluginContext.Notifications.ReserveChanged.Subscribe(
                new Observer<EntityChangedEventArgs<IReserve>>(args => ReserveOrderHandler.OnReserveChanged(args.Entity))));
            var vtbTips = new VtbTipsService();
            _notifications.Add(PluginContext.Notifications.SubscribeOnBillChequePrinting(vtbTips.BuildBillCheque));
            _notifications.Add(PluginContext.Notifications.SubscribeOnCashChequePrinting(vtbTips.BuildCashCheque));

            Task.Run(() => Run("sections synchronization", () =>
            {
                var sections = new SectionService();
                sections.SynchronizeSectionsAsync(3).Wait();
                sections.UploadSchemaImagesAsync();
            }));
            Task.Run(() => Run("employees synchronization", () => new IikoEmployeeSyncService(HwId).SyncEmployees()));
            Task.Run(() => Run("full synchronization", () => SynchronizeAll(revisionSync)));
            _revisionShadow = new Timer(_ => revisionSync.TryRunShadow(PluginRevisionSyncTriggerV1.Periodic),
                null, RevisionShadowPeriod, RevisionShadowPeriod);

            MenuUpload.StartSchedule();
            MenuUpload.OnRegistered();

            StartThread("network check", new NetworkCheckService(config.NetworkCheckHosts).Run);
            _telemetry = StartThread("telemetry", new TelemetrySenderService(HwId).Run);
            if (ReserveRevisionDebugPeriodSec > 0)
            {
                StartThread("reserve revision debug", new ReserveRevisionDebugService().Run);
            }
            StartThread("payment-stage items", new OrderPaymentStageItemsReconciliationService(
                new OrderPaymentStageItemsReconciliationStateStore(), new OrderPaymentStageItemsEventSender()).Run);
            Task.Run(() => Run("permission probes", CheckPermissions));
            if (config.ExportDataOnStartup)
            {
                DebugExportService.RunExport();
            }
        }

        public static void SubmitChanges(IEditSession editSession)
        {
            PluginContext.Operations.SubmitChanges(PluginContext.Operations.GetCredentials(), editSession);
        }

        public void Dispose()
        {
            LogUtils.LogInfo("ZenreTec plugin stopping");
            CanRun = false;
            TelemetrySenderRun = false;
            _subscription.Cancel();
            MenuUpload.StopSchedule();
            _revisionShadow.Dispose();
            _notifications.ForEach(n => n.Dispose());
            _telemetry.Join(TimeSpan.FromSeconds(30));
            GrpcUtil.ShutdownChannel();
        }

        private static void SynchronizeAll(RevisionSyncService revisionSync)
        {
            var reserves = PluginContext.Operations.GetReserves().ToList();
            var orders = PluginContext.Operations.GetOrders(false, false).ToList();
            LogUtils.LogInfo($"Full synchronization: {reserves.Count} reserves, {orders.Count} orders");
            GrpcUtil.GetGrpcClient(c => new BookingServiceClient(c))
                .SynchronizeV1(MapUtils.ToDto(reserves, orders), MetaDataUtil.GetHwIdMetadata(HwId),
                    DateTime.UtcNow.AddSeconds(60));
            revisionSync.InitializeRevisionCursorsAfterFullSync(reserves, orders);
        }

        private static void CheckPermissions()
        {
            var result = PermissionUtils.Run(PermissionUtils.BuildPluginProbes(PluginContext.Operations.GetCredentials()));
            if (result.IsSatisfied)
                return;

            LogUtils.LogWarn($"Missing iiko permissions: {string.Join(", ", result.LocalNames)}; codes: {string.Join(", ", result.Codes)}");
            PermissionUtils.Announce(PermissionUtils.InsufficientPermissionsMessage, isError: true);
        }

        private static void Run(string part, System.Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                LogUtils.LogError($"ZenreTec {part} failed: {e.GetType()}: {e.Message}, trace = {e.StackTrace}");
            }
        }

        private static Thread StartThread(string part, System.Action run)
        {
            var thread = new Thread(() => Run(part, run)) { IsBackground = true, Name = "ZenreTec " + part };
            thread.Start();
            return thread;
        }

        private sealed class Observer<T> : IObserver<T>
        {
            private readonly Action<T> _onNext;

            public Observer(Action<T> onNext)
            {
                _onNext = onNext;
            }

            public void OnNext(T value)
            {
                try
                {
                    _onNext(value);
                }
                catch (Exception e)
                {
                    LogUtils.LogError($"Notification handling failed: {e.GetType()}: {e.Message}, trace = {e.StackTrace}");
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
}
