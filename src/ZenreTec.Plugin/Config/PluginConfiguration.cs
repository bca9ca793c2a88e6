/*
 * Holds plugin settings read through Newtonsoft.Json, covering the platform host and port, TLS,
 * log levels, feature switches and network check hosts. Any property missing from the input keeps
 * the default shown here.
 */
using System.Collections.Generic;
using ZenreTec.Plugin.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ZenreTec.Plugin.Config
{
    public class PluginConfiguration
    {
        public string Host { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// TLS stays on unless the settings explicitly set it to false.
        /// </summary>
        public bool TlsEnabled { get; set; } = true;
        
        public bool NativeDnsResolution { get; set; } = false;
        
        /// <summary>
        /// StringEnumConverter reads and writes level names such as "Info" instead of their numeric
        /// values.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public LogLevel LogLevel { get; set; } = LogLevel.Info;
        
        [JsonConverter(typeof(StringEnumConverter))]
        public LogLevel RemoteLogLevel { get; set; } = LogLevel.Warn;

        public bool ExportDataOnStartup { get; set; }

        public bool PremiumBonusAutoCheckinEnabled { get; set; }

        public string VtbTipsBaseUrl { get; set; } = "";
        public string VtbTipsCollectingId { get; set; } = "";

        /// <summary>
        /// This list has no default, so it is null when the settings omit it.
        /// </summary>
        public List<string> NetworkCheckHosts { get; set; }

        public int ReserveRevisionDebugPeriodSec { get; set; }
    }
}
