using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Com.Zenretec.Platform.Protobuf.Dto.Input;
using Grpc.Core;
using ZenreTec.Plugin.Telemetry;
using ZenreTec.Plugin.Utils;
using static Com.Zenretec.Platform.Protobuf.Service.PluginEventService;

namespace ZenreTec.Plugin.Services
{
    /// <summary>
    /// События для платформы: по каждой брони и каждому заказу ждёт отправки только последнее событие.
    /// Событие остаётся в очереди, пока платформа его не приняла.
    /// </summary>
    public static class EventReducerService
    {
        private const int GrpcTimeoutSeconds = 15;
        private static readonly TimeSpan CollectDelay = TimeSpan.FromMilliseconds(500);
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(10);

        private static readonly object SyncLock = new object();
        private static readonly Dictionary<string, PluginEventInDtoV1> Pending = new Dictionary<string, PluginEventInDtoV1>();
        private static readonly AutoResetEvent Signal = new AutoResetEvent(false);

        public static void Put(PluginEventInDtoV1 dto)
        {
            lock (SyncLock)
            {
                Pending[KeyOf(dto)] = dto;
            }

            Signal.Set();
        }

        public static void Run()
        {
            LogUtils.LogTrace("EventReducer start");
            while (ZenreTecPlugin.CanRun)
            {
                Signal.WaitOne(RetryDelay);
                Thread.Sleep(CollectDelay);
                Flush();
            }

            LogUtils.LogTrace("EventReducer end");
        }

        /// <summary>
        /// Отправляет всё, что ждёт отправки; неотправленное остаётся до следующего раза
        /// </summary>
        public static void Flush()
        {
            List<KeyValuePair<string, PluginEventInDtoV1>> pending;
            lock (SyncLock)
            {
                pending = Pending.ToList();
            }

            foreach (var item in pending)
            {
                try
                {
                    PushViaGrpc(item.Value);
                }
                catch (Exception e)
                {
                    PluginTelemetry.Count("grpc_error", "call", "push_event",
                        "status", (e as RpcException)?.StatusCode.ToString() ?? "internal");
                    LogUtils.LogWarn($"Event {item.Key} push failed, will retry: {e.GetType().Name}: {e.Message}");
                    continue;
                }

                lock (SyncLock)
                {
                    if (Pending.TryGetValue(item.Key, out var current) && ReferenceEquals(current, item.Value))
                        Pending.Remove(item.Key);
                }

                PluginTelemetry.Count("sender_sent", "type", item.Value.EventCase.ToString());
                OrderStatusTracker.MarkDelivered(item.Value);
            }
        }

        private static string KeyOf(PluginEventInDtoV1 dto)
        {
            switch (dto.EventCase)
            {
                case PluginEventInDtoV1.EventOneofCase.BookingChanged:
                    return "booking:" + dto.BookingChanged.Guid;
                case PluginEventInDtoV1.EventOneofCase.OrderChanged:
                    return "order:" + dto.OrderChanged.Id;
                case PluginEventInDtoV1.EventOneofCase.Error:
                    return "error:" + dto.Error.Code;
                default:
                    return dto.EventCase.ToString();
            }
        }

        private static void PushViaGrpc(PluginEventInDtoV1 dto)
        {
            LogUtils.LogDebug($"Pushing event {dto.EventCase}");
            GrpcUtil.GetGrpcClient(c => new PluginEventServiceClient(c))
                .PushEventV1(dto, MetaDataUtil.GetHwIdMetadata(ZenreTecPlugin.HwId),
                    DateTime.UtcNow.AddSeconds(GrpcTimeoutSeconds));
        }
    }
}
