/*
 * Loads the plugin's PluginConfiguration from JSON files and saves it back. ReadConfig turns a
 * missing file into null and any read or parse error into a logged rethrow, while
 * UpdatePluginConfig logs write errors and swallows them. GetPluginOrCreateDefaultConfig prefers
 * the plugin config path. Otherwise it reads the default config file, copies it to the plugin path
 * and returns it, so later calls find the copied file.
 */
using System;
using System.IO;
using ZenreTec.Plugin.Config;
using Newtonsoft.Json;

namespace ZenreTec.Plugin.Utils
{
    public static class ConfigUtils
    {
        /// <summary>
        /// Checks that the file exists before reading, so a missing file gives null and an error
        /// log rather than an exception. Errors from reading or deserializing are logged and then
        /// rethrown with their original stack trace.
        /// </summary>
        public static PluginConfiguration ReadConfig(string path)
        {
            try
            {
                LogUtils.LogTrace($"GetPluginConfig Try get config from {path}");
                if (File.Exists(path))
                {
                    return JsonConvert.DeserializeObject<PluginConfiguration>(File.ReadAllText(path));
                }

                LogUtils.LogError("GetPluginConfig Can't get current config");
                return null;
            }
            catch (Exception exception)
            {
                LogUtils.LogInternalError(exception);
                throw;
            }
        }

        public static PluginConfiguration GetPluginConfig()
        {
            return ReadConfig(ZenreTecPlugin.PluginConfigFilePath);
        }

        /// <summary>
        /// FileMode.Create truncates an existing file or creates a new one, so the whole config is
        /// replaced and never merged. Any exception is logged and not rethrown, so callers cannot
        /// tell whether the write succeeded.
        /// </summary>
        public static void UpdatePluginConfig(PluginConfiguration config)
        {
            try
            {
                var path = ZenreTecPlugin.PluginConfigFilePath;
                LogUtils.LogTrace($"GetPluginConfig Try write updated config to {path}");

                // Write file, overwrite file
                using (var file = new StreamWriter(File.Open(path, FileMode.Create)))
                {
                    file.WriteLine(JsonUtils.SerializeObject(config, Formatting.Indented));
                }
            }
            catch (Exception ex)
            {
                LogUtils.LogInternalError(ex);
            }
        }

        public static PluginConfiguration GetPluginOrCreateDefaultConfig()
        {
            LogUtils.LogInfo($"Reading plugin params from config: {ZenreTecPlugin.PluginConfigFilePath}");

            if (File.Exists(ZenreTecPlugin.PluginConfigFilePath))
            {
                var pluginConfiguration = GetPluginConfig();
                LogUtils.LogInfo($"Config file has been successfully read from {ZenreTecPlugin.PluginConfigFilePath}");
                return pluginConfiguration;
            }

            LogUtils.LogInfo($"Config file not found on {ZenreTecPlugin.PluginConfigFilePath}, try get params from default config");

            if (!File.Exists(ZenreTecPlugin.DefaultConfigFilePath))
            {
                // The message embeds the JSON of a freshly constructed PluginConfiguration as a
                // template the user can copy into a new file.
                var configurationError = new FileNotFoundException($"Config file not found on {ZenreTecPlugin.DefaultConfigFilePath}, Example to create {JsonConvert.SerializeObject(new PluginConfiguration())}");
                LogUtils.LogConfigurationError(configurationError);
                LogUtils.LogInfo("Error during reading config file.");
                throw configurationError;
            }

            var defaultPackedConfig = ReadConfig(ZenreTecPlugin.DefaultConfigFilePath);

            LogUtils.LogInfo($"Writing default config to {ZenreTecPlugin.PluginConfigFilePath}");
            // The default config is returned even if this write fails, because UpdatePluginConfig
            // swallows its errors; the next start would then read the default file again.
            UpdatePluginConfig(defaultPackedConfig);

            return defaultPackedConfig;
        }
    }
}
