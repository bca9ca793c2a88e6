using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Host;
using Xunit;
using ZenreTec.Platform;
using ZenreTec.Plugin.Utils;

namespace ZenreTec.Plugin.Tests
{
    /// <summary>
    /// The two stand-ins the plugin runs between: one platform for the whole run (the plugin keeps one gRPC channel),
    /// and a fresh in-memory iikoFront per test, loaded from the example host's data file.
    /// </summary>
    public static class Harness
    {
        private static readonly List<string> Lines = new List<string>();
        public static readonly PlatformServer Server = StartPlatform();

        public const string HwId = "test-terminal";
        public static readonly Guid Table1 = Guid.Parse("00000000-0000-0000-0004-000000000001");
        public static readonly Guid Table3 = Guid.Parse("00000000-0000-0000-0004-000000000003");
        public static readonly Guid Table10 = Guid.Parse("00000000-0000-0000-0004-000000000010");
        public static readonly Guid Reserve1 = Guid.Parse("00000000-0000-0000-000b-000000000001");
        public static readonly Guid Banquet2 = Guid.Parse("00000000-0000-0000-000b-000000000002");
        public static readonly Guid Reserve3 = Guid.Parse("00000000-0000-0000-000b-000000000003");
        public static readonly Guid Order1 = Guid.Parse("00000000-0000-0000-000c-000000000001");
        public static readonly Guid BanquetOrder2 = Guid.Parse("00000000-0000-0000-000c-000000000002");

        private static PlatformServer StartPlatform()
        {
            var platform = new PlatformServer(0, line => { lock (Lines) Lines.Add(line); });
            platform.Start();
            return platform;
        }

        private const string ConfigFileName = "ZenreTec.Plugin.config.json";
        private static ZenreTecPlugin _plugin;

        /// <summary>
        /// A fresh iikoFront (the data file, changed by <paramref name="edit"/>) with the plugin's config file
        /// (changed by <paramref name="config"/>) pointing at the platform.
        /// </summary>
        private static FrontHost NewFront(Action<JObject> edit, Action<JObject> config)
        {
            var data = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "front-data.json")));
            edit?.Invoke(data);
            var configs = Path.Combine(Path.GetTempPath(), "zt-configs-" + Guid.NewGuid().ToString("N"));
            var front = FrontHost.FromJson(data.ToString(), configs);

            var settings = JObject.FromObject(new
            {
                Host = "127.0.0.1", Server.Port, TlsEnabled = false, NetworkCheckHosts = new[] { "127.0.0.1" }
            });
            config?.Invoke(settings);
            File.WriteAllText(Path.Combine(configs, ConfigFileName), settings.ToString());
            Services.EventReducerService.Flush();
            Since();
            return front;
        }

        /// <summary>The plugin started on a fresh iikoFront, as iikoFront starts it; <see cref="Stop"/> disposes it.</summary>
        public static FrontHost Started(Action<JObject> edit = null, Action<JObject> config = null)
        {
            var front = NewFront(edit, config);
            _plugin = new ZenreTecPlugin();
            return front;
        }

        /// <summary>Disposes the started plugin and waits for its loops to notice (the event push waits up to 10 s).</summary>
        public static void Stop()
        {
            if (_plugin == null) return;
            _plugin.Dispose();
            _plugin = null;
            Thread.Sleep(11000);
        }

        /// <summary>A fresh iikoFront for a part run on its own: the plugin's statics that part reads, set by hand.</summary>
        public static FrontHost Front(Action<JObject> edit = null, Action<JObject> config = null)
        {
            var front = NewFront(edit, config);
            ZenreTecPlugin.PluginConfigFilePath = Path.Combine(front.GetConfigsDirectoryPath(), ConfigFileName);
            ZenreTecPlugin.HwId = HwId;
            ZenreTecPlugin.CoreAddress = "127.0.0.1:" + Server.Port;
            ZenreTecPlugin.IsSslActive = false;
            ZenreTecPlugin.CanRun = true;
            return front;
        }

        private static int _mark;

        /// <summary>Forget the lines printed so far: what follows looks at newer ones.</summary>
        public static void Since()
        {
            lock (Lines) _mark = Lines.Count;
        }

        /// <summary>The platform's lines printed since the mark that start with the call name.</summary>
        public static List<string> Calls(string call)
        {
            lock (Lines) return Lines.Skip(_mark).Where(l => l.StartsWith(call + " ")).ToList();
        }

        /// <summary>Waits for a line (since the mark) that starts with the call name and contains every text.</summary>
        public static string WaitFor(string call, params string[] texts)
        {
            for (var waited = 0; waited < 15000; waited += 50)
            {
                var line = Calls(call).FirstOrDefault(l => texts.All(l.Contains));
                if (line != null) return line;
                Thread.Sleep(50);
            }

            lock (Lines) Assert.Fail($"No {call} with [{string.Join(", ", texts)}]; got:\n{string.Join("\n", Lines.Skip(_mark))}");
            return null;
        }

        /// <summary>The JSON body of a platform line.</summary>
        public static JObject Body(string line) => JObject.Parse(line.Substring(line.IndexOf('{')));

        public static void Until(Func<bool> condition)
        {
            for (var waited = 0; waited < 15000 && !condition(); waited += 50)
                Thread.Sleep(50);
            Assert.True(condition());
        }
    }
}
