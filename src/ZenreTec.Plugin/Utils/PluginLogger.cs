namespace ZenreTec.Plugin.Utils
{
    public interface IPluginLogger
    {
        void LogDebug(string message);
        void LogInfo(string message);
        void LogWarn(string message);
        void LogError(string message);
    }

    /// <summary>
    /// Логгер, пишущий через <see cref="LogUtils"/>
    /// </summary>
    public class PluginLogger : IPluginLogger
    {
        public void LogDebug(string message) => LogUtils.LogDebug(message);
        public void LogInfo(string message) => LogUtils.LogInfo(message);
        public void LogWarn(string message) => LogUtils.LogWarn(message);
        public void LogError(string message) => LogUtils.LogError(message);
    }

    public class NullLogger : IPluginLogger
    {
        public static readonly NullLogger Instance = new NullLogger();

        public void LogDebug(string message) { }
        public void LogInfo(string message) { }
        public void LogWarn(string message) { }
        public void LogError(string message) { }
    }
}
