using System.Linq;
using System.Threading;
using Xunit;
using ZenreTec.Plugin.Telemetry;

namespace ZenreTec.Plugin.Tests
{
    public class TelemetryTests
    {
        [Fact]
        public void Drain_takes_counters_and_peaks_once_and_keeps_gauges()
        {
            PluginTelemetry.Reset();
            PluginTelemetry.Count("grpc_error", "call", "menu", "status", "Unavailable");
            PluginTelemetry.Add("grpc_error", 2, "call", "menu", "status", "Unavailable");
            PluginTelemetry.Count("grpc_error", "status", "Unavailable", "call", "menu");
            PluginTelemetry.SetGauge("queue", 5);
            PluginTelemetry.Peak("latency", 10);
            PluginTelemetry.Peak("latency", 7);

            var first = PluginTelemetry.Drain();
            var second = PluginTelemetry.Drain();

            // Labels keep the caller's order: the same labels in another order are another key.
            Assert.Equal(new[] { 3d, 1d }, first.Counters.Select(c => c.Value).OrderByDescending(v => v));
            Assert.Equal(new[] { "call", "menu", "status", "Unavailable" },
                first.Counters.Single(c => c.Value == 3).Key.LabelPairs().SelectMany(p => new[] { p.Key, p.Value }));
            Assert.Equal(10, first.Peaks.Single().Value);
            Assert.Empty(second.Counters);
            Assert.Equal(5, second.Gauges.Single().Value);
            Assert.Equal(0, second.Peaks.Single().Value);
        }

        [Fact]
        public void Restore_gives_a_failed_snapshot_back_to_the_next_drain()
        {
            PluginTelemetry.Reset();
            PluginTelemetry.Add("menu_upload", 4, "outcome", "accepted");
            PluginTelemetry.Peak("latency", 10);
            var failed = PluginTelemetry.Drain();
            Thread.Sleep(300);
            PluginTelemetry.Count("menu_upload", "outcome", "accepted");
            PluginTelemetry.Peak("latency", 3);

            PluginTelemetry.Restore(failed);
            var next = PluginTelemetry.Drain();

            Assert.Equal(5, next.Counters.Single().Value);
            Assert.Equal(10, next.Peaks.Single().Value);
            // The next window runs from the failed one's start: the time the send took is not lost.
            Assert.True(next.WindowSeconds >= failed.WindowSeconds + 0.25);
        }
    }
}
