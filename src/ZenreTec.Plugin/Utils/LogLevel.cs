/*
 * Plugin log levels, numbered upward from Error at 0 to All at 5.
 */
namespace ZenreTec.Plugin.Utils
{
    public enum LogLevel
    {
        Error = 0,
        Warn,
        Info,
        Debug,
        Trace,
        All
    }
}
