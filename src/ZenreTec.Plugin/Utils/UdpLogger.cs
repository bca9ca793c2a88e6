using System;
using System.Net.Sockets;
using System.Text;

namespace ZenreTec.Plugin.Utils
{
    /// <summary>
    /// Удалённый лог: каждая запись уходит одной датаграммой на хост и порт платформы из конфига
    /// </summary>
    public static class UdpLogger
    {
        private static readonly object SyncLock = new object();
        private static UdpClient _client;

        public static void SendLog(string level, string message, string stackTrace = null)
        {
            try
            {
                var address = ZenreTecPlugin.CoreAddress;
                var separator = address?.LastIndexOf(':') ?? -1;
                if (separator <= 0)
                    return;

                var text = $"{DateTime.Now:O} {ZenreTecPlugin.HwId} {level} {message}" +
                           (string.IsNullOrEmpty(stackTrace) ? "" : Environment.NewLine + stackTrace);
                var bytes = Encoding.UTF8.GetBytes(text);

                lock (SyncLock)
                {
                    _client = _client ?? new UdpClient();
                    _client.Send(bytes, bytes.Length, address.Substring(0, separator),
                        int.Parse(address.Substring(separator + 1)));
                }
            }
            catch (Exception)
            {
                // Удалённый лог не должен ломать работу плагина
            }
        }
    }
}
