/*
 * Builds an immutable metric key from a name and a flat list of alternating label names and
 * values, and computes its hash once. Equality first compares the cached hashes and then ordinally
 * compares the name and every label in position. LabelPairs regroups the flat list into name/value
 * pairs for output.
 */
using System;
using System.Collections.Generic;

namespace ZenreTec.Plugin.Telemetry
{
    /// <summary>
    /// Канонический ключ метрики: имя + плоский список пар в том порядке, в котором их передало вызывающее место.
    /// Нормализация порядка лейблов НЕ делается. _hash считается один раз (иммутабельность) и кэшируется:
    /// ключ используется в ConcurrentDictionary на каждом событии.
    /// </summary>
    public sealed class MetricKey : IEquatable<MetricKey>
    {
        private static readonly string[] NoLabels = new string[0];

        private readonly int _hash;

        public string Name { get; }

        public IReadOnlyList<string> Labels { get; }

        public MetricKey(string name, string[] labels)
        {
            Name = name ?? string.Empty;
            // Null or fewer than two items gives the shared empty list; otherwise Even drops an
            // unpaired trailing item, so Labels always has an even count.
            Labels = labels != null && labels.Length >= 2 ? Even(labels) : NoLabels;

            // Base-31 polynomial over the name and then each label in order; unchecked lets the
            // product wrap rather than throw in a checked build.
            int hash = Name.GetHashCode();
            for (int i = 0; i < Labels.Count; i++)
            {
                hash = unchecked(hash * 31 + Labels[i].GetHashCode());
            }
            _hash = hash;
        }

        public bool Equals(MetricKey other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // Different cached hashes already prove the keys differ, so most mismatches exit here;
            // equal hashes still need the full ordinal comparison below.
            if (other == null || _hash != other._hash)
            {
                return false;
            }
            if (!string.Equals(Name, other.Name, StringComparison.Ordinal))
            {
                return false;
            }
            if (Labels.Count != other.Labels.Count)
            {
                return false;
            }
            for (int i = 0; i < Labels.Count; i++)
            {
                if (!string.Equals(Labels[i], other.Labels[i], StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as MetricKey);
        }

        public override int GetHashCode()
        {
            return _hash;
        }

        /// <summary>Пары (логическое имя лейбла, значение) в исходном порядке — для сериализации.</summary>
        public IEnumerable<KeyValuePair<string, string>> LabelPairs()
        {
            for (int i = 0; i + 1 < Labels.Count; i += 2)
            {
                yield return new KeyValuePair<string, string>(Labels[i], Labels[i + 1]);
            }
        }

        private static string[] Even(string[] labels)
        {
            // Rounds the length down to even, e.g. 5 items give 4 and 4 items stay 4.
            int len = labels.Length - (labels.Length % 2);
            string[] copy = new string[len];
            for (int i = 0; i < len; i++)
            {
                // Null items become empty strings, so the hash loop and Equals never meet a null
                // label.
                copy[i] = labels[i] ?? string.Empty;
            }
            return copy;
        }
    }
}
