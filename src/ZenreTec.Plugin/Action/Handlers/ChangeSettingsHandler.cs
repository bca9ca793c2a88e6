/*
 * Applies a settings patch from the platform to the running plugin and to its stored config.
 * Handle loads the plugin config once and checks each section the patch carries: logging levels,
 * premium bonus auto check-in and tip settings. For each one it updates the static fields on
 * ZenreTecPlugin and the config object, and records whether any stored value differed. The config
 * is written back once, at the end, and only if something changed.
 */
using ZenreTec.Plugin.Action.Handlers.Interfaces;
using ZenreTec.Plugin.Config;
using ZenreTec.Plugin.Utils;
using Com.Zenretec.Platform.Protobuf.Dto.Input;
using Com.Zenretec.Platform.Protobuf.Dto.Output;

namespace ZenreTec.Plugin.Action.Handlers
{
    public class ChangeSettingsHandler : IActionHandler
    {
        public void Handle(PlatformActionOutDtoV1 action)
        {
            LogUtils.LogInfo("Start ChangeSettingsHandler");
            
            // A null action and a null PatchSettings both end here, so nothing is read or written.
            var patchSettings = action?.PatchSettings;
            
            if (patchSettings == null)
            {
                LogUtils.LogTrace("ChangeSettingsHandler null PatchSettings");
                return;
            }
            
            LogUtils.LogInfo("Handle PatchSettings action");
            
            // The config object is changed in place and passed to UpdatePluginConfig at the end,
            // so changes from every section reach the file in a single write.
            var pluginConfig = ConfigUtils.GetPluginConfig();
            bool pluginConfigChanged = false;

            if (patchSettings.Logging != null)
            {
                var logSettings = patchSettings.Logging;

                // The runtime levels are set whenever a Logging section is present, even when they
                // match the stored ones; only the config write depends on a difference.
                ZenreTecPlugin.LocalLogLevel = ConvertLogLevel(logSettings.LocalLogLevel);
                LogUtils.LogTrace("ChangeSettingsHandler loglevel for local set to " + ZenreTecPlugin.LocalLogLevel);

                ZenreTecPlugin.RemoteLogLevel = ConvertLogLevel(logSettings.RemoteLogLevel);
                LogUtils.LogTrace("ChangeSettingsHandler loglevel for remote set to " + ZenreTecPlugin.RemoteLogLevel);

                // The comparison is made after conversion, so a patch that repeats the stored
                // level leaves pluginConfigChanged false and causes no write.
                if (pluginConfig.LogLevel != ZenreTecPlugin.LocalLogLevel)
                {
                    LogUtils.LogInfo($@"Change local LogLevel to {ZenreTecPlugin.LocalLogLevel}");
                    pluginConfig.LogLevel = ZenreTecPlugin.LocalLogLevel;
                    pluginConfigChanged = true;
                }

                if (pluginConfig.RemoteLogLevel != ZenreTecPlugin.RemoteLogLevel)
                {
                    LogUtils.LogInfo($@"Change remote LogLevel to {ZenreTecPlugin.RemoteLogLevel}");
                    pluginConfig.RemoteLogLevel = ZenreTecPlugin.RemoteLogLevel;
                    pluginConfigChanged = true;
                }
            }

            if (patchSettings.PremiumBonus != null)
            {
                var premiumBonusSettings = patchSettings.PremiumBonus;
                
                // Runtime and config flags change together and only on a difference; if the config
                // already matches, the static ZenreTecPlugin flag is not touched.
                if (pluginConfig.PremiumBonusAutoCheckinEnabled != premiumBonusSettings.AutoCheckinEnabled)
                {
                    pluginConfig.PremiumBonusAutoCheckinEnabled = premiumBonusSettings.AutoCheckinEnabled;
                    ZenreTecPlugin.PremiumBonusAutoCheckinEnabled = premiumBonusSettings.AutoCheckinEnabled;
                    pluginConfigChanged = true;
                    
                    LogUtils.LogInfo($@"Premium Bonus auto check-in {(premiumBonusSettings.AutoCheckinEnabled ? "enabled" : "disabled")}");
                }
            }

            if (patchSettings.VtbTips != null)
            {
                var vtbTipsSettings = patchSettings.VtbTips;
                
                // If either field differs, both are copied, so the base URL and collecting id are
                // always stored as a pair from the same patch.
                if (pluginConfig.VtbTipsBaseUrl != vtbTipsSettings.BaseUrl || 
                    pluginConfig.VtbTipsCollectingId != vtbTipsSettings.CollectingId)
                {
                    pluginConfig.VtbTipsBaseUrl = vtbTipsSettings.BaseUrl;
                    pluginConfig.VtbTipsCollectingId = vtbTipsSettings.CollectingId;
                    ZenreTecPlugin.VtbTipsBaseUrl = vtbTipsSettings.BaseUrl;
                    ZenreTecPlugin.VtbTipsCollectingId = vtbTipsSettings.CollectingId;
                    pluginConfigChanged = true;
                    
                    LogUtils.LogInfo($@"VTB Tips settings updated: baseUrl={vtbTipsSettings.BaseUrl}, collectingId={vtbTipsSettings.CollectingId}");
                }
            }


            // The file write is skipped when every section present matched the stored config.
            if (!pluginConfigChanged) return;
            
            LogUtils.LogTrace("Updating config file.");
            ConfigUtils.UpdatePluginConfig(pluginConfig);
        }

        /// <summary>
        /// Maps the platform's log level onto the plugin's LogLevel one to one; any other value,
        /// such as an unset or unknown level, falls back to Info.
        /// </summary>
        private static LogLevel ConvertLogLevel(PluginLoggingSettingsOutDtoV1.Types.PluginLogLevel logLevel)
        {
            switch (logLevel)
            {
                case PluginLoggingSettingsOutDtoV1.Types.PluginLogLevel.Error: return LogLevel.Error;
                case PluginLoggingSettingsOutDtoV1.Types.PluginLogLevel.Warn: return LogLevel.Warn;
                case PluginLoggingSettingsOutDtoV1.Types.PluginLogLevel.Info: return LogLevel.Info;
                case PluginLoggingSettingsOutDtoV1.Types.PluginLogLevel.Debug: return LogLevel.Debug;
                case PluginLoggingSettingsOutDtoV1.Types.PluginLogLevel.Trace: return LogLevel.Trace;
                case PluginLoggingSettingsOutDtoV1.Types.PluginLogLevel.All: return LogLevel.All;
                default: return LogLevel.Info;
            }
        }
    }
}
