using System;
using System.Diagnostics;
using System.Threading;
using Com.Zenretec.Platform.Protobuf.Dto.Input;
using static Com.Zenretec.Platform.Protobuf.Service.PluginManagementService;
using Grpc.Core;
using ZenreTec.Plugin.Telemetry;
using ZenreTec.Plugin.Utils;

namespace ZenreTec.Plugin.Services
{
    /// <summary>
    /// Sends a batch of locally collected diagnostics to the platform every
    /// 300 s while <see cref="ZenreTecPlugin.TelemetrySenderRun"/> is set.
    /// One RPC per push; the packet holds counters plus gauges and peaks.
    /// </summary>
    public class TelemetrySenderService
    {
        private const int PushIntervalSeconds = 300;
        private const int TickMilliseconds = 1000;

        private const int DeadlineSeconds = 15;

        private readonly string _hwId;
        private readonly Stopwatch _uptime = Stopwatch.StartNew();

        private static readonly string Version =
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty;

        public TelemetrySenderService(string hwId)
        {
            _hwId = hwId;
        }

        public void Run()
        {
            LogUtils.LogTrace("TelemetrySender start");

            int elapsed = 0;
            while (ZenreTecPlugin.TelemetrySenderRun)
            {
                try
                {
                    // The interval is polled in 1 s steps so a stop request
                    // shows up on the next tick and not after the whole
                    // interval has elapsed.
                    Thread.Sleep(TickMilliseconds);

                    if (++elapsed < PushIntervalSeconds)
                    {
                        continue;
                    }

                    elapsed = 0;
                    Push();
                }
                catch (Exception e)
                {
                    LogUtils.LogError("Telemetry sender error: " + e.GetType().Name + ": " + e.Message);
                }
            }

            // Final flush so the tail of a session is not lost on shutdown.
            try
            {
                Push();
            }
            catch (Exception e)
            {
                LogUtils.LogError("Final telemetry push failed: " + e.GetType().Name + ": " + e.Message);
            }

            LogUtils.LogTrace("TelemetrySender end");
        }

        private void Push()
        {
            TelemetrySnapshot snapshot = null;

            try
            {
                snapshot = PluginTelemetry.Drain();
                if (!ZenreTecPlugin.TelemetryEnabled || snapshot.IsEmpty)
                {
                    return;
                }

                GrpcUtil.GetGrpcClient(c => new PluginManagementServiceClient(c))
                    .PushTelemetryV1(ToDto(snapshot), MetaDataUtil.GetHwIdMetadata(_hwId),
                        DateTime.UtcNow.AddSeconds(DeadlineSeconds));

                LogUtils.LogDebug($"Telemetry sent: {snapshot.Counters.Count} counters, " +
                                  $"{snapshot.Gauges.Count} gauges");
            }
            catch (Exception e)
            {
                // The failure itself is counted as a grpc_error.
                PluginTelemetry.Count("grpc_error", "call", "telemetry",
                    "status", (e as RpcException)?.StatusCode.ToString() ?? "internal");

                // Counters go back only for a failed send; a successful one
                // already delivered them, so that path never re-enters here.
                PluginTelemetry.Restore(snapshot);
                LogUtils.LogWarn($"Telemetry push failed, counters kept for the next attempt: " +
                                 $"{e.GetType().Name}: {e.Message}");
            }
        }

        private PluginTelemetryInDtoV1 ToDto(TelemetrySnapshot snapshot)
        {
            var dto = new PluginTelemetryInDtoV1
            {
                UptimeSeconds = (long)_uptime.Elapsed.TotalSeconds,
                WindowSeconds = (long)snapshot.WindowSeconds,
                PluginVersion = Version
            };

            foreach (MetricSample sample in snapshot.Counters)
            {
                var counter = new TelemetryCounterInDtoV1
                {
                    Name = sample.Key.Name,
                    Delta = (long)sample.Value
                };
                foreach (var label in sample.Key.LabelPairs())
                {
                    counter.Labels.Add(label.Key, label.Value);
                }

                dto.Counters.Add(counter);
            }

            // Peaks travel in the same list as current values.
            foreach (MetricSample sample in System.Linq.Enumerable.Concat(snapshot.Gauges, snapshot.Peaks))
            {
                var gauge = new TelemetryGaugeInDtoV1
                {
                    Name = sample.Key.Name,
                    Value = sample.Value
                };
                foreach (var label in sample.Key.LabelPairs())
                {
                    gauge.Labels.Add(label.Key, label.Value);
                }

                dto.Gauges.Add(gauge);
            }

            return dto;
        }
    }
}
