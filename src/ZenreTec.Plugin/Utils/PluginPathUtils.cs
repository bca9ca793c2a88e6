using System.IO;
using System.Linq;

namespace ZenreTec.Plugin.Utils
{
    public static class PluginPathUtils
    {
        /// <summary>
        /// Имя папки плагина, в которой лежит его сборка
        /// </summary>
        public static string GetPluginDirectoryName(string assemblyLocation)
        {
            var directory = Path.GetDirectoryName(assemblyLocation);
            return string.IsNullOrEmpty(directory) ? null : Path.GetFileName(directory);
        }

        /// <summary>
        /// Файлы логов iiko, в имени которых есть имя плагина
        /// </summary>
        public static string[] GetPluginLogFiles(string logsDirectory, string pluginName)
        {
            return Directory.GetFiles(logsDirectory, "*", SearchOption.AllDirectories)
                .Where(file => Path.GetFileName(file).IndexOf(pluginName, System.StringComparison.OrdinalIgnoreCase) >= 0)
                .ToArray();
        }
    }
}
