/*
 * Sends plugin log messages to two places: the host's PluginContext.Log and UdpLogger. Each sink
 * has its own threshold, ZenreTecPlugin.LocalLogLevel and RemoteLogLevel. A message goes to a sink
 * only when that sink's threshold is at least the message's level. Error methods skip both
 * thresholds. Setting IsTestMode makes every logging method return before touching either sink.
 */
using System;
using Resto.Front.Api;

namespace ZenreTec.Plugin.Utils
{
    public static class LogUtils
    {
        /// <summary>
        /// Public mutable static flag. When true, every logging method here returns at once;
        /// IsActive does not check it.
        /// </summary>
        public static bool IsTestMode = false;

        public static void LogInfo(string message)
        {
            if (IsTestMode) return;
            
            if (ZenreTecPlugin.LocalLogLevel >= LogLevel.Info)
            {
                PluginContext.Log.Info(message);
            }

            if (ZenreTecPlugin.RemoteLogLevel >= LogLevel.Info)
            {
                UdpLogger.SendLog("INFO", message);
            }
        }

        public static void LogDebug(string message)
        {
            if (IsTestMode) return;
            
            if (ZenreTecPlugin.LocalLogLevel >= LogLevel.Debug)
            {
                // The local log has only Info, Warn and Error methods, so Debug, All and Trace
                // messages go through Info with a text prefix.
                PluginContext.Log.Info("DEBUG - " + message);
            }

            if (ZenreTecPlugin.RemoteLogLevel >= LogLevel.Debug)
            {
                UdpLogger.SendLog("DEBUG", message);
            }
        }

        public static void LogAll(string message)
        {
            if (IsTestMode) return;
            
            if (ZenreTecPlugin.LocalLogLevel >= LogLevel.All)
            {
                PluginContext.Log.Info("FULL - " + message);
            }

            if (ZenreTecPlugin.RemoteLogLevel >= LogLevel.All)
            {
                UdpLogger.SendLog("FULL", message);
            }
        }

        public static void LogTrace(string message)
        {
            if (IsTestMode) return;
            
            if (ZenreTecPlugin.LocalLogLevel >= LogLevel.Trace)
            {
                PluginContext.Log.Info("TRACE - " + message);
            }

            if (ZenreTecPlugin.RemoteLogLevel >= LogLevel.Trace)
            {
                UdpLogger.SendLog("TRACE", message);
            }
        }

        /// <summary>
        /// Always written to both sinks regardless of log levels. The error is recorded through
        /// Log.Info locally but tagged ERROR remotely.
        /// </summary>
        public static void LogInternalError(Exception exception)
        {
            if (IsTestMode) return;
            
            var errorMessage = $"Internal plugin error type = {exception.GetType()}, message = {exception.Message}, trace = {exception.StackTrace}";

            PluginContext.Log.Info(errorMessage);
            UdpLogger.SendLog("ERROR", errorMessage);
        }

        public static void LogConfigurationError(Exception exception)
        {
            if (IsTestMode) return;

            var errorMessage =
                $"Configuration error, please check plugin location path and verify that pin-code is valid and configuration files exists, " +
                $"type = {exception.GetType()}, message = {exception.Message}, trace = {exception.StackTrace}";

            PluginContext.Log.Info(errorMessage);
            // Unlike the other methods, this passes the stack trace as a separate third argument,
            // in addition to including it in the message.
            UdpLogger.SendLog("ERROR", errorMessage, exception.StackTrace);
        }

        public static void LogWarn(string message)
        {
            if (IsTestMode) return;
            
            if (ZenreTecPlugin.LocalLogLevel >= LogLevel.Warn)
            {
                PluginContext.Log.Warn(message);
            }

            if (ZenreTecPlugin.RemoteLogLevel >= LogLevel.Warn)
            {
                UdpLogger.SendLog("WARN", message);
            }
        }

        /// <summary>
        /// Errors bypass both level thresholds and are always sent to both sinks unless in test
        /// mode.
        /// </summary>
        public static void LogError(string message)
        {
            if (IsTestMode) return;
            
            PluginContext.Log.Error(message);
            UdpLogger.SendLog("ERROR", message);
        }

        /// <summary>
        /// Returns true if either sink would accept the level, so callers can skip building costly
        /// messages that no sink would record.
        /// </summary>
        public static bool IsActive(LogLevel logLevel)
        {
            return ZenreTecPlugin.LocalLogLevel >= logLevel || ZenreTecPlugin.RemoteLogLevel >= logLevel;
        }
    }
}
