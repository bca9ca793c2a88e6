// Stands in for the ZenreTec platform server: gRPC services, the UDP log receiver and the storage
// behind presigned upload URLs (HTTP PUT), all on 127.0.0.1, state kept in memory.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using Com.Zenretec.Platform.Protobuf.Dto.Input;
using Com.Zenretec.Platform.Protobuf.Dto.Output;
using Com.Zenretec.Platform.Protobuf.Service;
using Google.Protobuf;
using Grpc.Core;

namespace ZenreTec.Platform
{
    public class PlatformServer
    {
        private static readonly JsonFormatter Formatter = new JsonFormatter(JsonFormatter.Settings.Default);

        private readonly int _requestedPort;
        private readonly Action<string> _print;
        private readonly object _lock = new object();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly Queue<PlatformActionOutDtoV1> _pendingActions = new Queue<PlatformActionOutDtoV1>();
        private readonly List<Channel<PlatformActionOutDtoV1>> _subscribers = new List<Channel<PlatformActionOutDtoV1>>();
        private readonly HashSet<string> _imageChecksums = new HashSet<string>();
        private Server _server;
        private UdpClient _udp;
        private HttpListener _http;
        private string _storage;
        private int _uploads;

        public PlatformServer(int port, Action<string> print)
        {
            _requestedPort = port;
            _print = print;
        }

        /// <summary>The gRPC and UDP port (the HTTP storage listens on the next one).</summary>
        public int Port { get; private set; }

        /// <summary>Checksum of the last menu accepted, "" before any.</summary>
        public string MenuChecksum { get; private set; } = "";

        public int? OrdersRevision { get; internal set; }

        public int? ReservesRevision { get; internal set; }

        public void Start()
        {
            _server = new Server
            {
                Services =
                {
                    PlatformActionService.BindService(new PlatformActionImpl(this)),
                    BookingService.BindService(new BookingImpl(this)),
                    SectionService.BindService(new SectionImpl(this)),
                    MenuService.BindService(new MenuImpl(this)),
                    IikoEmployeeService.BindService(new IikoEmployeeImpl(this)),
                    PluginEventService.BindService(new PluginEventImpl(this)),
                    PluginManagementService.BindService(new PluginManagementImpl(this)),
                },
                Ports = { new ServerPort("127.0.0.1", _requestedPort, ServerCredentials.Insecure) }
            };
            _server.Start();
            Port = _server.Ports.Single().BoundPort;

            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, Port));
            _http = new HttpListener();
            _http.Prefixes.Add($"http://127.0.0.1:{Port + 1}/");
            _http.Start();
            _storage = Directory.CreateTempSubdirectory("zenretec-platform-").FullName;
            _ = ReceiveLogsAsync();
            _ = StoreUploadsAsync();

            Print($"listening on 127.0.0.1:{Port} (gRPC, UDP log), uploads on http://127.0.0.1:{Port + 1}/ kept in {_storage}");
        }

        public async Task StopAsync()
        {
            _stop.Cancel();
            lock (_lock)
                foreach (var subscriber in _subscribers)
                    subscriber.Writer.TryComplete();
            _udp?.Dispose();
            _http?.Close();
            if (_server != null)
                await _server.KillAsync();
        }

        public void SendAction(string jsonLine)
        {
            PlatformActionOutDtoV1 action;
            try
            {
                action = JsonParser.Default.Parse<PlatformActionOutDtoV1>(jsonLine);
            }
            catch (Exception e)
            {
                Print($"bad action: {e.Message}");
                return;
            }

            SendAction(action);
        }

        public void SendAction(PlatformActionOutDtoV1 action)
        {
            lock (_lock)
            {
                if (_subscribers.Count == 0)
                {
                    _pendingActions.Enqueue(action);
                    Print($"action {action.ActionCase} queued: no open SubscribeV2 stream");
                    return;
                }

                foreach (var subscriber in _subscribers)
                    subscriber.Writer.TryWrite(action);
                Print($"action {action.ActionCase} sent to {_subscribers.Count} SubscribeV2 stream(s)");
            }
        }

        internal Channel<PlatformActionOutDtoV1> Subscribe()
        {
            var channel = System.Threading.Channels.Channel.CreateUnbounded<PlatformActionOutDtoV1>();
            lock (_lock)
            {
                while (_pendingActions.Count > 0)
                    channel.Writer.TryWrite(_pendingActions.Dequeue());
                _subscribers.Add(channel);
            }
            return channel;
        }

        internal void Unsubscribe(Channel<PlatformActionOutDtoV1> channel)
        {
            lock (_lock)
                _subscribers.Remove(channel);
            channel.Writer.TryComplete();
        }

        /// <summary>Keeps the menu when its checksum is new; false when it is the one held.</summary>
        internal bool AcceptMenu(string checksum)
        {
            lock (_lock)
            {
                if (checksum == MenuChecksum)
                    return false;
                MenuChecksum = checksum;
                return true;
            }
        }

        internal bool HoldsImage(string checksum)
        {
            lock (_lock)
                return _imageChecksums.Contains(checksum);
        }

        internal void KeepImage(string checksum)
        {
            lock (_lock)
                _imageChecksums.Add(checksum);
        }

        internal void Print(string line) => _print(line);

        /// <summary>The call's hwid metadata entry; a call without one is refused.</summary>
        internal string Authenticate(ServerCallContext context)
        {
            var hwid = context.RequestHeaders.FirstOrDefault(e => e.Key == "hwid")?.Value;
            if (!string.IsNullOrEmpty(hwid))
                return hwid;

            Print($"{CallName(context)} refused: no hwid metadata (Unauthenticated)");
            throw new RpcException(new Status(StatusCode.Unauthenticated, "no hwid metadata"));
        }

        internal void Received(ServerCallContext context, string hwid, IMessage message) =>
            Print($"{CallName(context)} hwid={hwid} {Formatter.Format(message)}");

        internal async Task<List<T>> ReadAll<T>(IAsyncStreamReader<T> stream, ServerCallContext context, string hwid)
            where T : class, IMessage
        {
            var messages = new List<T>();
            while (await stream.MoveNext())
            {
                Received(context, hwid, stream.Current);
                messages.Add(stream.Current);
            }
            return messages;
        }

        /// <summary>"/com.zenretec.platform.protobuf.service.MenuService/UploadMenuV1" -> "MenuService/UploadMenuV1".</summary>
        internal static string CallName(ServerCallContext context)
        {
            var method = context.Method.TrimStart('/');
            var slash = method.IndexOf('/');
            var service = method.Substring(0, slash);
            return service.Substring(service.LastIndexOf('.') + 1) + method.Substring(slash);
        }

        private async Task ReceiveLogsAsync()
        {
            try
            {
                while (true)
                {
                    var datagram = await _udp.ReceiveAsync(_stop.Token);
                    Print("udp " + Encoding.UTF8.GetString(datagram.Buffer));
                }
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
            }
        }

        private async Task StoreUploadsAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _http.GetContextAsync();
                }
                catch (Exception) when (_stop.IsCancellationRequested)
                {
                    return;
                }

                var request = $"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath}";
                try
                {
                    if (context.Request.HttpMethod != "PUT")
                    {
                        Print($"{request} refused: only PUT is taken");
                        context.Response.StatusCode = 405;
                    }
                    else
                    {
                        var name = Path.GetFileName(context.Request.Url.AbsolutePath);
                        var file = Path.Combine(_storage,
                            $"{Interlocked.Increment(ref _uploads)}-{(name.Length > 0 ? name : "upload")}");
                        using (var stream = File.Create(file))
                            await context.Request.InputStream.CopyToAsync(stream);
                        Print($"{request} {new FileInfo(file).Length} {file}");
                    }
                    context.Response.Close();
                }
                catch (Exception e)
                {
                    Print($"{request} failed: {e.Message}");
                    context.Response.Abort();
                }
            }
        }
    }
}
