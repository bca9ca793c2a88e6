/*
 * Reads the cashbox menu, fingerprints it with a hash that does not depend on element order, and
 * streams it to the platform over gRPC in size-limited parts. Upload and check requests are merged
 * so that only one run happens at a time, and any request that arrives during a run causes one
 * more pass afterwards. A check compares the platform's checksum with the local one and uploads
 * only when they differ, while an upload request always sends. Each run makes up to three
 * attempts; some gRPC statuses end the run at once and pause scheduled checks until registration
 * or a successful upload turns them back on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using ZenreTec.Plugin.Telemetry;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.WellKnownTypes;
using ZenreTec.Plugin.Utils;
using Grpc.Core;
using Resto.Front.Api;
using Com.Zenretec.Platform.Protobuf.Dto.Input;
using Com.Zenretec.Platform.Protobuf.Dto.Output;
using Com.Zenretec.Platform.Protobuf.Service;

namespace ZenreTec.Plugin.Services
{
    public class MenuUploadService
    {
        /// <summary>
        /// Total tries per run, including the first. With three tries there are at most two
        /// RetryDelay waits.
        /// </summary>
        public const int Attempts = 3;
        public static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Both the first timer tick and every later tick come this long after StartSchedule.
        /// </summary>
        public static readonly TimeSpan CheckPeriod = TimeSpan.FromHours(2);

        /// <summary>
        /// Default per-part budget of 1 MiB, counted in serialized bytes of the elements added to a
        /// part.
        /// </summary>
        private const int PartBudgetBytes = 1024 * 1024;

        private readonly Func<IikoMenuReader.Result> _readMenu;
        private readonly IClient _client;
        private readonly Func<bool> _canRun;
        private readonly Func<TimeSpan, Task> _delay;
        private readonly IPluginLogger _logger;
        private readonly Action<string, string[]> _countTelemetry;
        private readonly int _partBudgetBytes;
        /// <summary>
        /// The task of the run in progress, or null when idle. It is read and written only under
        /// _sync, and Request hands it back to callers who join a run already going.
        /// </summary>
        private Task _running;
        /// <summary>
        /// Set when a request arrives during a run. _pendingUpload records whether any of those
        /// merged requests asked for an upload.
        /// </summary>
        private bool _pending;
        private bool _pendingUpload;

        private readonly object _sync = new object();
        /// <summary>
        /// When set, scheduled checks are skipped, but explicit RequestCheck and RequestUpload
        /// calls still run. It is volatile because it is written outside _sync from run threads.
        /// </summary>
        private volatile bool _checksStopped;
        private Timer _schedule;

        public MenuUploadService(
            Func<IikoMenuReader.Result> readMenu,
            IClient client,
            Func<bool> canRun,
            Func<TimeSpan, Task> delay,
            IPluginLogger logger,
            Action<string, string[]> countTelemetry,
            int partBudgetBytes)
        {
            _readMenu = readMenu;
            _client = client;
            _canRun = canRun;
            _delay = delay;
            _logger = logger;
            _countTelemetry = countTelemetry;
            _partBudgetBytes = partBudgetBytes;
        }

        /// <summary>
        /// Wires the service to the live plugin context. canRun reads ZenreTecPlugin.CanRun on
        /// every call, so a plugin that stops partway through makes the run stop at its next check.
        /// </summary>
        public static MenuUploadService CreateDefault()
        {
            var logger = new PluginLogger();

            Func<IikoMenuReader.Result> readMenu = () =>
                new IikoMenuReader(
                    PluginContext.Operations,
                    () => DateTime.Now,
                    logger).Read();

            IClient client = new GrpcClient();
            Func<bool> canRun = () => ZenreTecPlugin.CanRun;
            Func<TimeSpan, Task> delay = Task.Delay;
            var telemetry = new Action<string, string[]>(PluginTelemetry.Count);

            return new MenuUploadService(readMenu, client, canRun, delay, logger, telemetry,
                PartBudgetBytes);
        }

        public Task RequestUpload(string reason)
        {
            _logger.LogInfo("Menu upload requested: " + reason);

            return Request(true);
        }

        public Task RequestCheck(string reason)
        {
            _logger.LogInfo("Menu check requested: " + reason);

            return Request(false);
        }

        /// <summary>
        /// Clearing the flag before the check lets scheduled checks resume after they were stopped
        /// by a final status or an Ignored result.
        /// </summary>
        public void OnRegistered()
        {
            _checksStopped = false;
            RequestCheck("registered");
        }

        public Task CheckOnSchedule()
            => _checksStopped ? Task.CompletedTask : RequestCheck("schedule");

        /// <summary>
        /// Any timer already running is disposed first, so calling this twice leaves only one
        /// schedule.
        /// </summary>
        public void StartSchedule()
        {
            lock (_sync)
            {
                _schedule?.Dispose();
                // The returned task is discarded. Failures inside the run are logged by RunAsync,
                // and this callback only catches exceptions thrown while the request is being
                // started.
                _schedule = new Timer(_ => OnScheduleTick(), null, CheckPeriod, CheckPeriod);
            }
        }

        public void StopSchedule()
        {
            lock (_sync)
            {
                _schedule?.Dispose();
                _schedule = null;
            }
        }

        private void OnScheduleTick()
        {
            try
            {
                CheckOnSchedule();
            }
            catch (Exception e)
            {
                // The logger is guarded as well, because an exception escaping a timer callback on
                // the thread pool would end the process.
                try
                {
                    _logger.LogError(string.Format("Scheduled menu check failed: {0}", e));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// When a run is already going, this request is folded into it and the caller gets that
        /// run's task back. Because RunAsync loops over pending work, that task finishes only after
        /// the extra pass. An upload request wins over a check, so a check followed by an upload
        /// during one run produces one more upload pass.
        /// </summary>
        private Task Request(bool upload)
        {
            lock (_sync)
            {
                if (_running != null)
                {
                    _pending = true;
                    _pendingUpload |= upload;
                    return _running;
                }

                _running = Task.Run(() => RunAsync(upload));
                return _running;
            }
        }

        /// <summary>
        /// Loops until no request has come in during the last pass. Every exception is logged here,
        /// so the task it returns never faults.
        /// </summary>
        private async Task RunAsync(bool upload)
        {
            while (true)
            {
                var again = false;
                try
                {
                    await RunWithRetriesAsync(upload);
                }
                catch (Exception e)
                {
                    try
                    {
                        _logger.LogError(string.Format("Menu upload failed: {0}", e));
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    // Reading and clearing the pending flags and releasing _running all happen
                    // under one lock. Without it, a request landing between those steps could be
                    // lost or could start a second run alongside this one.
                    lock (_sync)
                    {
                        again = _pending;
                        upload = _pendingUpload;
                        _pending = false;
                        _pendingUpload = false;
                        if (!again)
                            _running = null;
                    }
                }

                if (!again)
                    break;
            }
        }

        /// <summary>
        /// A return while _canRun is false ends the run quietly, with no outcome counted. Reaching
        /// the end of the loop means every attempt threw a retryable error.
        /// </summary>
        private async Task RunWithRetriesAsync(bool upload)
        {
            string failure = null;

            for (var attempt = 1; attempt <= Attempts; attempt++)
            {
                if (!_canRun())
                    return;

                try
                {
                    await RunOnceAsync(upload);
                    return;
                }
                catch (RpcException e) when (Failures.IsFinal(e.StatusCode))
                {
                    CountGrpcError(e);
                    CountOutcome(Failures.Outcome(e.StatusCode));
                    _logger.LogWarn(string.Format("Menu upload stopped without retrying: {0} ({1})", Failures.Describe(e.StatusCode), e.Status));
                    StopChecks(Failures.Describe(e.StatusCode));
                    return;
                }
                catch (RpcException e)
                {
                    CountGrpcError(e);
                    failure = e.Status.ToString();
                    _logger.LogError(string.Format("Menu upload attempt {0} failed: {1}", attempt, failure));
                }
                catch (Exception e)
                {
                    failure = e.GetType().Name + ": " + e.Message;
                    _logger.LogError(string.Format("Menu upload attempt {0} failed: {1}", attempt, e));
                }

                if (!_canRun())
                    return;

                // There is no wait after the last attempt; the run logs that it gave up straight
                // away.
                if (attempt < Attempts)
                    await _delay(RetryDelay);
            }

            _logger.LogError(string.Format("Menu upload gave up after {0} attempts: {1}", Attempts, failure));
            CountOutcome("gave_up");
        }

        private async Task RunOnceAsync(bool upload)
        {
            var readClock = Stopwatch.StartNew();
            var read = _readMenu();
            readClock.Stop();

            // A menu read can take long enough for the plugin to stop in the meantime, so this is
            // checked again before any network call.
            if (!_canRun())
                return;

            // The hash is taken from the menu as read, before its Checksum field is set, and
            // Checksum.Of blanks that field anyway.
            var checksum = Checksum.Of(read.Menu);
            var readLog = string.Format("read {0} products, {1} groups ", read.Menu.Products.Count, read.Menu.Groups.Count)
                + string.Format("({0} skipped products, {1} failed lookups) in {2} ms", read.SkippedProducts, read.FailedLookups, readClock.ElapsedMilliseconds);

            if (!upload)
            {
                var askClock = Stopwatch.StartNew();
                var platform = await _client.GetChecksumAsync();
                askClock.Stop();

                // An ordinal string match of the two hex hashes. When they are equal, nothing is
                // sent and the result counts as "same".
                if (platform == checksum)
                {
                    CountOutcome("same");
                    _logger.LogInfo("Menu check: the platform has this menu, checksum " + Short(checksum) + "; " + readLog + "; "
                        + string.Format("asked in {0} ms", askClock.ElapsedMilliseconds));
                    return;
                }

                if (!_canRun())
                    return;
            }

            // The clone keeps read.Menu unchanged. The checksum set here travels only in the first
            // part, because Split copies header fields into that part alone.
            var menu = read.Menu.Clone();
            menu.Checksum = checksum;

            var parts = Parts.Split(menu, _partBudgetBytes);
            // Sizes are gathered only for the log. Split always returns at least one part, so Max
            // has values to work on.
            var partBytes = parts.Select(p => p.CalculateSize()).ToList();

            var sendClock = Stopwatch.StartNew();
            // The awaited value is the response message, and Result here is its enum field, not a
            // task result.
            var result = (await _client.SendAsync(parts)).Result;
            sendClock.Stop();

            Remember(result);

            // The telemetry outcome is the enum name in lower case, for example Accepted becomes
            // "accepted".
            CountOutcome(result.ToString().ToLowerInvariant());
            _logger.LogInfo("Menu upload result: " + result.ToString().ToUpperInvariant() + "; checksum " + Short(checksum) + "; " + readLog + "; "
                + string.Format("sent {0} parts, {1} bytes, largest {2} bytes, in {3} ms", parts.Count, partBytes.Sum(), partBytes.Max(), sendClock.ElapsedMilliseconds));
        }

        /// <summary>
        /// An Ignored result stops scheduled checks. Accepted or Unchanged turns them back on, and
        /// any other result leaves the flag as it is.
        /// </summary>
        private void Remember(MenuUploadResultOutDtoV1.Types.Result result)
        {
            if (result == MenuUploadResultOutDtoV1.Types.Result.Ignored)
            {
                StopChecks("the platform ignores the menu of this cashbox");
                return;
            }

            if (result == MenuUploadResultOutDtoV1.Types.Result.Accepted || result == MenuUploadResultOutDtoV1.Types.Result.Unchanged)
                _checksStopped = false;
        }

        private void StopChecks(string reason)
        {
            // Logs only when checks go from running to stopped, so repeated final failures do not
            // repeat the message.
            if (_checksStopped)
                return;

            _checksStopped = true;

            _logger.LogInfo("Menu checks stopped until the plugin registers again: " + reason);
        }

        /// <summary>
        /// The first 8 of the 64 hex characters, used only to keep log lines short.
        /// </summary>
        private static string Short(string checksum) => checksum.Substring(0, 8);

        private void CountGrpcError(RpcException e)
            => _countTelemetry("grpc_error", new[] { "call", "upload_menu", "status", e.StatusCode.ToString() });

        private void CountOutcome(string outcome)
            => _countTelemetry("menu_upload", new[] { "outcome", outcome });

        public static class Parts
        {
            /// <summary>
            /// The first part carries the header fields (price category, terminal group, checksum)
            /// and counts their size. Later parts hold only elements and start counting from zero.
            /// Elements are added in a fixed order: price categories, sections, groups, quick
            /// menus, then products. The last part is always added, so an empty menu still yields
            /// one header-only part.
            /// </summary>
            public static IReadOnlyList<IikoMenuPartInDtoV1> Split(IikoMenuPartInDtoV1 menu, int budgetBytes)
            {
                if (budgetBytes <= 0)
                    throw new ArgumentOutOfRangeException("budgetBytes", budgetBytes, "The part budget must be positive");

                var parts = new List<IikoMenuPartInDtoV1>();
                var part = new IikoMenuPartInDtoV1
                {
                    PriceCategoryId = menu.PriceCategoryId,
                    HostTerminalsGroupId = menu.HostTerminalsGroupId,
                    Checksum = menu.Checksum
                };
                int partBytes = part.CalculateSize();
                var partElements = 0;

                AddElements(menu.PriceCategories, IikoMenuPartInDtoV1.PriceCategoriesFieldNumber, p => p.PriceCategories, budgetBytes, ref partBytes, ref partElements, ref part, parts);
                AddElements(menu.Sections, IikoMenuPartInDtoV1.SectionsFieldNumber, p => p.Sections, budgetBytes, ref partBytes, ref partElements, ref part, parts);
                AddElements(menu.Groups, IikoMenuPartInDtoV1.GroupsFieldNumber, p => p.Groups, budgetBytes, ref partBytes, ref partElements, ref part, parts);
                AddElements(menu.QuickMenus, IikoMenuPartInDtoV1.QuickMenusFieldNumber, p => p.QuickMenus, budgetBytes, ref partBytes, ref partElements, ref part, parts);
                AddElements(menu.Products, IikoMenuPartInDtoV1.ProductsFieldNumber, p => p.Products, budgetBytes, ref partBytes, ref partElements, ref part, parts);

                parts.Add(part);

                return parts;
            }

            /// <summary>
            /// The current part is passed by ref because this method may replace it with a new
            /// part, and the next call must keep filling that new part.
            /// </summary>
            internal static void AddElements<T>(
                IEnumerable<T> elements,
                int fieldNumber,
                Func<IikoMenuPartInDtoV1, RepeatedField<T>> field,
                int budgetBytes,
                ref int partBytes,
                ref int partElements,
                ref IikoMenuPartInDtoV1 part,
                IList<IikoMenuPartInDtoV1> parts) where T : IMessage
            {
                foreach (var element in elements)
                {
                    // This is the element's size as an entry in the repeated field: the tag plus
                    // the length-prefixed message. For example, with a 1,048,576-byte budget, a
                    // 100-byte header and elements of 400,000 bytes, two elements fit (800,100
                    // bytes), and the third would reach 1,200,100, so it starts a new part.
                    var size = CodedOutputStream.ComputeTagSize(fieldNumber) + CodedOutputStream.ComputeMessageSize(element);

                    // The partElements > 0 test puts an element larger than the budget alone in
                    // its own part instead of adding an empty part before it.
                    if (partElements > 0 && partBytes + size > budgetBytes)
                    {
                        parts.Add(part);
                        part = new IikoMenuPartInDtoV1();
                        partBytes = 0;
                        partElements = 0;
                    }

                    field(part).Add(element);
                    partBytes += size;
                    partElements++;
                }
            }
        }

        public static class Checksum
        {
            /// <summary>
            /// Works on a clone, so the caller's menu keeps its order. The stored checksum is
            /// blanked so it does not feed into its own hash. Every repeated field, nested ones
            /// included, is sorted before serializing. The result is SHA-256 as 64 lowercase hex
            /// characters.
            /// </summary>
            public static string Of(IikoMenuPartInDtoV1 menu)
            {
                var clone = menu.Clone();
                clone.Checksum = "";
                Order(clone.Groups, g => g.Id);
                Order(clone.Products, p => p.Id);
                Order(clone.PriceCategories, c => c.Id);
                Order(clone.Sections, s => s.Id);
                // Quick menus and cells have no Id, so composite keys joined with "|" are used to
                // give them a stable order.
                Order(clone.QuickMenus, q => q.SectionId + "|" + q.DayOfWeek.ToString());
                foreach (var page in clone.QuickMenus.SelectMany(q => q.Pages))
                    Order(page.Cells, c => c.Row.ToString() + "|" + c.Column.ToString());
                foreach (var product in clone.Products)
                {
                    Order(product.Sizes, s => s.Id);
                    Order(product.SimpleModifiers, m => m.ProductId);
                    Order(product.GroupModifiers, g => g.GroupId);
                    foreach (var group in product.GroupModifiers)
                        Order(group.Items, i => i.ProductId);
                    Order(product.SectionIds, id => id);
                    Order(product.Prices, p => p.PriceCategoryId + "|" + p.SizeId);
                    Order(product.Barcodes, b => b);
                    Order(product.Allergens, a => a);
                }

                using (var sha = SHA256.Create())
                {
                    var bytes = sha.ComputeHash(clone.ToByteArray());

                    var result = bytes.Select(b => b.ToString("x2"));
                    return string.Concat(result);
                }
            }

            /// <summary>
            /// iiko does not promise an order for what it returns, and the same menu could otherwise
            /// be seen as changed by the platform.
            /// </summary>
            private static void Order<T>(RepeatedField<T> field, Func<T, string> key)
            {
                // The ordinal comparer keeps the order the same whatever the culture. OrderBy is
                // stable, so elements with equal keys keep their relative order.
                var sorted = field.OrderBy(key, StringComparer.Ordinal).ToList();
                field.Clear();
                field.AddRange(sorted);
            }
        }

        private sealed class GrpcClient : IClient
        {
            private const int DeadlineSeconds = 120;

            public async Task<string> GetChecksumAsync()
            {
                var response = await GrpcUtil
                    .GetGrpcClient(c => new MenuService.MenuServiceClient(c))
                    .GetMenuChecksumV1Async(new Empty(),
                        MetaDataUtil.GetHwIdMetadata(ZenreTecPlugin.HwId),
                        DateTime.UtcNow.AddSeconds(ChecksumDeadlineSeconds));

                return response.Checksum;
            }

            public async Task<MenuUploadResultOutDtoV1> SendAsync(IReadOnlyList<IikoMenuPartInDtoV1> parts)
            {
                var menuService = GrpcUtil
                    .GetGrpcClient(c => new MenuService.MenuServiceClient(c));

                // One client-streaming call sends every part and gets back a single result. The
                // 120-second deadline covers the whole stream.
                using (var call = menuService.UploadMenuV1(
                    MetaDataUtil.GetHwIdMetadata(ZenreTecPlugin.HwId),
                    DateTime.UtcNow.AddSeconds(DeadlineSeconds)))
                {
                    try
                    {
                        foreach (var part in parts)
                            await call.RequestStream.WriteAsync(part);

                        await call.RequestStream.CompleteAsync();
                    }
                    catch (Exception)
                    {
                        // After a write fails, waiting for the response surfaces the server's
                        // status as an RpcException, which the retry loop then classifies. The
                        // original write error is rethrown only if the response completes
                        // normally.
                        await call.ResponseAsync;
                        throw;
                    }

                    return await call.ResponseAsync;
                }
            }

            private const int ChecksumDeadlineSeconds = 30;
        }

        private static class Failures
        {
            /// <summary>
            /// Statuses treated as final: retrying would not change the answer, so the run stops
            /// and scheduled checks pause.
            /// </summary>
            private static readonly HashSet<StatusCode> Final = new HashSet<StatusCode>
            {
                StatusCode.Unauthenticated,
                StatusCode.Unimplemented,
                StatusCode.ResourceExhausted,
                StatusCode.InvalidArgument,
                StatusCode.PermissionDenied,
                StatusCode.NotFound
            };

            public static bool IsFinal(StatusCode status) => Final.Contains(status);

            /// <summary>
            /// Only Unimplemented gets its own outcome label; every other final status counts as
            /// "failed".
            /// </summary>
            public static string Outcome(StatusCode status) => status == StatusCode.Unimplemented ? "unsupported" : "failed";

            public static string Describe(StatusCode status)
            {
                switch (status)
                {
                    case StatusCode.Unauthenticated:
                        return "the plugin is not registered";
                    case StatusCode.Unimplemented:
                        return "the platform does not support menu upload yet";
                    default:
                        return "the platform rejected the menu";
                }
            }
        }

        /// <summary>
        /// The platform calls, kept behind an interface so the service can be built with a
        /// different client through its constructor.
        /// </summary>
        public interface IClient
        {
            Task<string> GetChecksumAsync();

            Task<MenuUploadResultOutDtoV1> SendAsync(IReadOnlyList<IikoMenuPartInDtoV1> parts);
        }
    }
}
