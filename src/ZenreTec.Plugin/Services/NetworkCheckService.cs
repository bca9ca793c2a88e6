/*
 * Checks Internet reachability by pinging a list of hosts through one shared Ping instance. Run
 * loops while ZenreTecPlugin.CanRun is true, checking every 30 seconds. When no host replies, it
 * shows a 20-second warning on the terminal and logs it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using ZenreTec.Plugin.Utils;
using Resto.Front.Api;

namespace ZenreTec.Plugin.Services
{
    /// <summary>
    /// Сервис диагностики сети
    /// </summary>
    public class NetworkCheckService
    {
        private readonly Ping _ping;
        private readonly string[] _hosts;

        public NetworkCheckService(IEnumerable<string> hosts = null)
        {
            LogUtils.LogDebug($"Initializing Network Checking Service");

            _ping = new Ping();
            // A null argument selects the default hosts, and a given sequence is copied into an
            // array. An empty sequence makes every check report the network as unavailable.
            _hosts = hosts?.ToArray() ?? new[]
            {
                "ya.ru",
                "google.com",
                "8.8.8.8",
                "1.1.1.1",
            };

            LogUtils.LogDebug($"Hosts for network checking: [{string.Join(", ", _hosts)}]");
        }

        public void Run()
        {
            LogUtils.LogDebug($"Staring Network Checking Service");

            // CanRun is read only between sleeps, so stopping can take up to 30 seconds plus the
            // ping time.
            while (ZenreTecPlugin.CanRun)
            {
                if (!IsNetworkAvailable())
                {
                    PluginContext.Operations.AddWarningMessage("Нет доступа к сети Интернет. Проверьте подключение", "ZenreTec", TimeSpan.FromSeconds(20));
                    LogUtils.LogWarn("Network is not available");
                }
                Thread.Sleep(30_000);
            }

            LogUtils.LogDebug($"Checking registration is terminated");
        }

        /// <summary>
        /// Проверка доступности сети
        /// </summary>
        /// <returns>true - доступна, false - недоступна</returns>
        public bool IsNetworkAvailable()
        {
            // Any stops at the first host that replies, so one reachable first host costs a single
            // ping. In the worst case all hosts are pinged one after another.
            return _hosts.Any(IsHostAvailable);
        }

        private bool IsHostAvailable(string host)
        {
            try
            {
                // Exceptions such as an unresolvable host name are logged at trace level and count
                // as unavailable. A non-success reply status returns false without logging.
                var reply = _ping.Send(host);

                if (reply?.Status == IPStatus.Success)
                {
                    return true;
                }
            }
            catch (Exception)
            {
                LogUtils.LogTrace($"Network host {host} is not available");
            }

            return false;
        }
    }
}
