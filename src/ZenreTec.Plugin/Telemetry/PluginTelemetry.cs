/*
 * Collects counters, gauges and peak values in process-wide concurrent maps keyed by MetricKey and
 * hands them out as snapshots covering a time window. The recording methods skip empty names, zero
 * deltas and NaN or infinite values, and they swallow exceptions. Drain moves the window start to
 * now, takes and zeroes each counter and peak, and copies gauges unchanged. Restore adds a
 * snapshot's counters and peaks back and pulls the window start back by the snapshot's length, so
 * data from a failed send rejoins the next Drain. Reset clears all maps and restarts the window.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace ZenreTec.Plugin.Telemetry
{
    public static class PluginTelemetry
    {
        private static readonly ConcurrentDictionary<MetricKey, Accumulator> Counters =
            new ConcurrentDictionary<MetricKey, Accumulator>();
        private static readonly ConcurrentDictionary<MetricKey, double> Gauges =
            new ConcurrentDictionary<MetricKey, double>();
        private static readonly ConcurrentDictionary<MetricKey, PeakValue> Peaks =
            new ConcurrentDictionary<MetricKey, PeakValue>();
        /// <summary>
        /// UTC ticks at which the current window began; Drain and Reset swap it atomically, and
        /// Restore moves it back.
        /// </summary>
        private static long _windowStartTicks = DateTime.UtcNow.Ticks;

        private sealed class PeakValue
        {
            // Потокобезопасное обновление максимума через compare-exchange: цикл повторяется,
            // только пока наблюдаемое значение растёт.
            private double _value;

            public void Offer(double value)
            {
                double observed;
                do
                {
                    // An entry starts at 0, so any value at or below 0 never replaces it; when
                    // another thread has already stored a larger value, the method returns without
                    // writing.
                    observed = Volatile.Read(ref _value);
                    if (value <= observed)
                    {
                        return;
                    }
                }
                while (Interlocked.CompareExchange(ref _value, value, observed) != observed);
            }

            public double Drain()
            {
                // An Offer racing with this exchange fails its compare and retries against 0, so
                // its value lands in the next window rather than being lost.
                return Interlocked.Exchange(ref _value, 0d);
            }
        }

        /// <summary>
        /// Потокобезопасный накопитель счётчика: Add через Interlocked, Drain забирает значение и обнуляет его.
        /// </summary>
        private sealed class Accumulator
        {
            private long _value;

            public void Add(long delta)
            {
                // Interlocked.Add wraps around on long overflow instead of throwing.
                Interlocked.Add(ref _value, delta);
            }

            public long Drain()
            {
                // Adds either complete before the exchange and are returned here, or arrive after
                // it and count toward the next window.
                return Interlocked.Exchange(ref _value, 0L);
            }
        }

        public static void Count(string name, params string[] labels)
        {
            Add(name, 1L, labels);
        }

        public static void Add(string name, long delta, params string[] labels)
        {
            if (string.IsNullOrEmpty(name) || delta == 0L)
            {
                return;
            }

            try
            {
                // Under contention GetOrAdd may run the factory more than once, but only one
                // Accumulator is stored and every caller gets that one.
                Accumulator accumulator = Counters.GetOrAdd(new MetricKey(name, labels), _ => new Accumulator());
                accumulator.Add(delta);
            }
            catch (Exception)
            {
                // Телеметрия не должна ломать основной поток.
            }
        }

        /// <summary>
        /// Актуальное значение без суммирования и без обнуления при Drain: последний set выигрывает.
        /// </summary>
        public static void SetGauge(string name, double value, params string[] labels)
        {
            if (string.IsNullOrEmpty(name) || double.IsNaN(value) || double.IsInfinity(value))
            {
                return;
            }

            try
            {
                // The indexer overwrites, so the latest SetGauge for a key wins.
                Gauges[new MetricKey(name, labels)] = value;
            }
            catch (Exception)
            {
                // Телеметрия не должна ломать основной поток.
            }
        }

        /// <summary>Максимум значения внутри окна по каждому ключу; сбрасывается при чтении (Drain), как у счётчиков.</summary>
        public static void Peak(string name, double value, params string[] labels)
        {
            if (string.IsNullOrEmpty(name) || double.IsNaN(value) || double.IsInfinity(value))
            {
                return;
            }

            try
            {
                Peaks.GetOrAdd(new MetricKey(name, labels), _ => new PeakValue()).Offer(value);
            }
            catch (Exception)
            {
                // Телеметрия не должна ломать основной поток.
            }
        }

        public static TelemetrySnapshot Drain()
        {
            long now = DateTime.UtcNow.Ticks;
            // The exchange returns the old start and installs now in one step. Math.Max clamps to
            // zero only if the clock went backwards. Example: a start at 10:00:00 and a Drain at
            // 10:00:30 give 30 seconds.
            long windowStart = Interlocked.Exchange(ref _windowStartTicks, now);
            double windowSeconds = TimeSpan.FromTicks(Math.Max(0L, now - windowStart)).TotalSeconds;

            var counterSamples = new List<MetricSample>(Counters.Count);
            foreach (KeyValuePair<MetricKey, Accumulator> kvp in Counters)
            {
                // Zero counters are left out of the snapshot, but their keys stay in the map.
                long value = kvp.Value.Drain();
                if (value != 0L)
                {
                    counterSamples.Add(new MetricSample(kvp.Key, value));
                }
            }

            var gaugeSamples = new List<MetricSample>(Gauges.Count);
            foreach (KeyValuePair<MetricKey, double> kvp in Gauges)
            {
                // Gauges are not cleared, so each snapshot repeats a value until it is overwritten
                // or Reset runs.
                gaugeSamples.Add(new MetricSample(kvp.Key, kvp.Value));
            }

            var peakSamples = new List<MetricSample>(Peaks.Count);
            foreach (KeyValuePair<MetricKey, PeakValue> kvp in Peaks)
            {
                // Every peak key is sampled even when its drained value is 0.
                peakSamples.Add(new MetricSample(kvp.Key, kvp.Value.Drain()));
            }

            return new TelemetrySnapshot(windowSeconds, counterSamples, gaugeSamples, peakSamples);
        }

        /// <summary>
        /// Возвращает дельты снимка в накопители, если отправка не удалась, чтобы они не были потеряны.
        /// </summary>
        public static void Restore(TelemetrySnapshot snapshot)
        {
            if (snapshot == null)
            {
                return;
            }

            // Example: restoring a 30-second snapshot and draining 20 seconds later reports about
            // 50 seconds. The cast truncates any fraction of a tick.
            Interlocked.Add(ref _windowStartTicks, -(long)(snapshot.WindowSeconds * TimeSpan.TicksPerSecond));

            // Gauges are not put back because Drain left them in place; counter values were longs
            // before the cast to double, so the cast back keeps them.
            foreach (MetricSample sample in snapshot.Counters)
            {
                Accumulator accumulator = Counters.GetOrAdd(sample.Key, _ => new Accumulator());
                accumulator.Add((long)sample.Value);
            }

            // Максимум снимка сравнивается с максимумом, накопленным после Drain.
            foreach (MetricSample sample in snapshot.Peaks)
            {
                Peaks.GetOrAdd(sample.Key, _ => new PeakValue()).Offer(sample.Value);
            }
        }

        public static void Reset()
        {
            // The three maps are cleared one after another, not as one atomic step.
            Counters.Clear();
            Gauges.Clear();
            Peaks.Clear();
            Interlocked.Exchange(ref _windowStartTicks, DateTime.UtcNow.Ticks);
        }
    }

    /// <summary>
    /// Один неизменяемый снимок накопленной телеметрии за окно.
    /// </summary>
    public sealed class TelemetrySnapshot
    {
        /// <summary>
        /// The snapshot keeps the caller's lists by reference.
        /// </summary>
        public TelemetrySnapshot(double windowSeconds, IReadOnlyList<MetricSample> counters, IReadOnlyList<MetricSample> gauges, IReadOnlyList<MetricSample> peaks)
        {
            WindowSeconds = windowSeconds;
            Counters = counters;
            Gauges = gauges;
            Peaks = peaks;
        }

        public double WindowSeconds { get; }

        public IReadOnlyList<MetricSample> Counters { get; }

        public IReadOnlyList<MetricSample> Gauges { get; }

        public IReadOnlyList<MetricSample> Peaks { get; }

        public bool IsEmpty
        {
            // Drain samples every peak key, so once any Peak has been recorded, IsEmpty stays
            // false until Reset.
            get { return Counters.Count == 0 && Gauges.Count == 0 && Peaks.Count == 0; }
        }
    }

    /// <summary>
    /// Pairs a key with one value; counter values are stored as double.
    /// </summary>
    public sealed class MetricSample
    {
        public MetricSample(MetricKey key, double value)
        {
            Key = key;
            Value = value;
        }

        public MetricKey Key { get; }

        public double Value { get; }
    }
}
