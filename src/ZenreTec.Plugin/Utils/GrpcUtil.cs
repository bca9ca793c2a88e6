/*
 * Keeps one gRPC channel to ZenreTecPlugin.CoreAddress and shares it between all clients built
 * through GetGrpcClient. SyncLock guards every read and write of the channel and of the failure
 * timer. When the channel is Ready or Idle, it is reused. A Shutdown channel is replaced at once.
 * Any other state starts a timer, and the channel is replaced only if it is still not ready
 * ChannelResetTimeoutMinutes later.
 */
using System;
using System.Collections.Generic;
using Grpc.Core;

namespace ZenreTec.Plugin.Utils
{
    public static class GrpcUtil
    {
        private static readonly object SyncLock = new object();
        private static Channel _channel;
        /// <summary>
        /// Time of the first call that saw the channel in a state other than Ready, Idle or
        /// Shutdown. It is null while the channel is healthy or newly created.
        /// </summary>
        private static DateTime? _firstFailureTime;
        private const int ChannelResetTimeoutMinutes = 5;

        /// <summary>
        /// Keepalive settings: ping every 30 seconds, treat the connection as dead after 10 seconds
        /// without an ack, and allow pings even when no call is active.
        /// </summary>
        private static readonly List<ChannelOption> Opts = new List<ChannelOption>
        {
            new ChannelOption("grpc.keepalive_time_ms", 30000),
            new ChannelOption("grpc.keepalive_timeout_ms", 10000),
            new ChannelOption("grpc.keepalive_permit_without_calls", 1),
        };

        /// <summary>
        /// Создание клиента с использованием единого канала
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="clientFunction"></param>
        /// <returns></returns>
        public static T GetGrpcClient<T>(Func<Channel, T> clientFunction) where T : ClientBase
        {
            var channel = GetOrCreateGrpcChannel();
            // The client wraps the shared channel, so callers must not shut it down themselves;
            // use ShutdownChannel instead.
            return clientFunction(channel);
        }

        /// <summary>
        /// Создаем или получаем существующий канал
        /// </summary>
        /// <returns></returns>
        private static Channel GetOrCreateGrpcChannel()
        {
            lock (SyncLock)
            {
                // Создаем, если не был проинициализирован
                if (_channel == null)
                {
                    _channel = CreateChannel();
                    return _channel;
                }

                // A Shutdown channel can never be reused, so it is replaced without waiting for
                // the timeout.
                if (_channel.State == ChannelState.Shutdown)
                {
                    _channel = CreateChannel();
                    return _channel;
                }

                // Если канал работает штатно, возвращаем его
                if (_channel.State == ChannelState.Ready ||
                    _channel.State == ChannelState.Idle)
                {
                    _firstFailureTime = null; // Сбрасываем таймер
                    return _channel;
                }

                // Если канал переходит в состояние TransientFailure, выжидаем указанное время
                if (_firstFailureTime.HasValue)
                {
                    if (DateTime.Now >= _firstFailureTime?.AddMinutes(ChannelResetTimeoutMinutes))
                    {
                        LogUtils.LogInfo("gRPC channel is not ready, try to reset it");
                        // ShutdownChannel takes SyncLock again, which works because C# locks are
                        // reentrant on the same thread.
                        ShutdownChannel();
                        _channel = CreateChannel();
                    }
                }
                else
                {
                    _firstFailureTime = DateTime.Now;
                }

                return _channel;
            }
        }

        /// <summary>
        /// Останавливает работающий в данный момент канал
        /// </summary>
        public static void ShutdownChannel()
        {
            lock (SyncLock)
            {
                try
                {
                    LogUtils.LogInfo("Shutdown gRPC channel");
                    // Wait returns false after 30 seconds without throwing, and the channel
                    // reference is cleared whether or not shutdown completed.
                    _channel?.ShutdownAsync().Wait(TimeSpan.FromSeconds(30));
                    _channel = null;
                    _firstFailureTime = null;
                    LogUtils.LogInfo("gRPC channel has been shutdown");
                }
                catch (Exception ex)
                {
                    LogUtils.LogError($"Error during shutting down channel: {ex.Message}, stacktrace: {ex.StackTrace}");
                }
            }
        }

        /// <summary>
        /// Создает соединение
        /// </summary>
        /// <returns></returns>
        private static Channel CreateChannel()
        {
            LogUtils.LogInfo($"Obtain new gRPC channel. URI: {ZenreTecPlugin.CoreAddress} {(ZenreTecPlugin.IsSslActive ? "with ssl" : "without ssl")}");
            // Clears the failure timer so a new channel gets a full timeout before it can be
            // reset.
            _firstFailureTime = null;
            return new Channel(ZenreTecPlugin.CoreAddress, ZenreTecPlugin.IsSslActive ? new SslCredentials() : ChannelCredentials.Insecure, Opts);
        }
    }
}
