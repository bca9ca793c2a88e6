/*
 * Sends incremental order and reserve changes to a remote booking service over gRPC, using
 * per-entity-type revision cursors that are read back from that service. After a full sync,
 * InitializeRevisionCursorsAfterFullSync sends the highest revision found among the synced orders
 * and reserves in an initialize request. Later, RunShadow fetches the stored cursors, asks the
 * front API for entities changed since each cursor, keeps only recent or still-open ones, and
 * sends them in one batch together with the from/to revision ranges. TryRunShadow wraps that path
 * so failures are logged, counted and turned into a return value of zero. Unavailable,
 * DeadlineExceeded and Internal gRPC errors also shut down the shared channel through GrpcUtil.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Com.Zenretec.Platform.Protobuf.Dto.Input;
using static Com.Zenretec.Platform.Protobuf.Service.BookingService;
using ZenreTec.Plugin.Telemetry;
using ZenreTec.Plugin.Utils;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;

// ReSharper disable CoVariantArrayConversion

#pragma warning disable 693

namespace ZenreTec.Plugin.Services
{
    /// <summary>
    /// Reports which cursors were included in a successful initialize call; Empty (both false) is
    /// returned both when there is nothing to send and when the call fails, so callers cannot tell
    /// those two cases apart.
    /// </summary>
    public sealed class RevisionCursorInitializationResult
    {
        public RevisionCursorInitializationResult(bool ordersRevisionSent, bool reservesRevisionSent)
        {
            OrdersRevisionSent = ordersRevisionSent;
            ReservesRevisionSent = reservesRevisionSent;
        }

        public bool OrdersRevisionSent { get; }

        public bool ReservesRevisionSent { get; }

        public static RevisionCursorInitializationResult Empty()
        {
            return new RevisionCursorInitializationResult(false, false);
        }
    }

    public class RevisionSyncService
    {
        /// <summary>
        /// Each gRPC call gets its own deadline of UtcNow plus this many seconds, computed just
        /// before the call.
        /// </summary>
        private const int GrpcTimeoutSeconds = 30;

        private readonly string _hwId;
        /// <summary>
        /// Invoked once per public operation; the shadow run reuses that one client for both the
        /// state read and the synchronize call.
        /// </summary>
        private readonly Func<BookingServiceClient> _clientFactory;
        /// <summary>
        /// Given a cursor revision, returns the orders changed after it along with the revision the
        /// result reaches (RevisionTo).
        /// </summary>
        private readonly Func<int, ChangedEntities<IOrder>> _getChangedOrders;
        private readonly Func<int, ChangedEntities<IReserve>> _getChangedReserves;

        /// <summary>
        /// Default wiring takes the client from GrpcUtil and the change queries from
        /// PluginContext.Operations; the orders query passes true as its second argument.
        /// </summary>
        public RevisionSyncService(string hwId)
            : this(
                  hwId,
                  () => GrpcUtil.GetGrpcClient(channel => new BookingServiceClient(channel)),
                  revision => PluginContext.Operations.GetChangedOrders(revision, true),
                  revision => PluginContext.Operations.GetChangedReserves(revision))
        {
        }

        public RevisionSyncService(
            string hwId,
            Func<BookingServiceClient> clientFactory,
            Func<int, ChangedEntities<IOrder>> getChangedOrders,
            Func<int, ChangedEntities<IReserve>> getChangedReserves)
        {
            // Every dependency is required; a null argument throws ArgumentNullException naming
            // that parameter.
            _hwId = hwId ?? throw new ArgumentNullException("hwId");
            _clientFactory = clientFactory ?? throw new ArgumentNullException("clientFactory");
            _getChangedOrders = getChangedOrders ?? throw new ArgumentNullException("getChangedOrders");
            _getChangedReserves = getChangedReserves ?? throw new ArgumentNullException("getChangedReserves");
        }

        /// <summary>
        /// Does not throw: gRPC and other exceptions are logged and counted, and the method returns
        /// Empty.
        /// </summary>
        public RevisionCursorInitializationResult InitializeRevisionCursorsAfterFullSync(
            IEnumerable<IReserve> reserves,
            IEnumerable<IOrder> orders)
        {
            try
            {
                // MaxRevision returns null for a null or empty sequence, so each cursor is null
                // when nothing of that type was synced.
                var ordersRevision = MaxRevision(orders);
                var reservesRevision = MaxRevision(reserves);
                // With no orders and no reserves there is no cursor to send, so no gRPC call is
                // made.
                if (!ordersRevision.HasValue && !reservesRevision.HasValue)
                {
                    LogUtils.LogDebug("Revision sync initialization skipped: no revision cursor candidates");
                    return RevisionCursorInitializationResult.Empty();
                }

                var request = new PluginRevisionSyncInitializeInDtoV1
                {
                    RunId = NewRunId(),
                    Trigger = PluginRevisionSyncTriggerV1.AfterFullSync,
                };
                // Only revisions that exist are set on the request; for example, orders at
                // revisions 4, 9 and 7 with no reserves sets OrdersRevision to 9 and leaves
                // ReservesRevision unset.
                if (ordersRevision.HasValue)
                {
                    request.OrdersRevision = ordersRevision.Value;
                }

                if (reservesRevision.HasValue)
                {
                    request.ReservesRevision = reservesRevision.Value;
                }

                // The deadline is computed before the log line, so time spent logging counts
                // against the 30 seconds.
                var client = _clientFactory();
                var deadline = DateTime.UtcNow.AddSeconds(GrpcTimeoutSeconds);
                LogUtils.LogInfo("Initializing revision sync state after full sync: " +
                                 "runId " + request.RunId +
                                 ", ordersRevision " + ValueOrNull(ordersRevision) +
                                 ", reservesRevision " + ValueOrNull(reservesRevision));
                // The response is not read; success is inferred from the absence of an exception,
                // and the result flags mirror which revisions were put on the request.
                client.InitializeRevisionSyncV1(request, MetaDataUtil.GetHwIdMetadata(_hwId), deadline);
                return new RevisionCursorInitializationResult(ordersRevision.HasValue, reservesRevision.HasValue);
            }
            catch (RpcException ex)
            {
                // The call name tags the grpc_error counter and may trigger a channel shutdown for
                // transient status codes.
                RecordGrpcError("revision_initialize", ex);
                LogUtils.LogWarn("Revision sync initialization failed: " +
                                 string.Format("StatusCode={0}, Detail={1}",
                                               ex.StatusCode,
                                               ex.Status.Detail));
                return RevisionCursorInitializationResult.Empty();
            }
            catch (Exception ex)
            {
                // Non-gRPC failures are counted by exception type name and logged with the stack
                // trace.
                PluginTelemetry.Count("revision_sync_error", "type", ex.GetType().Name);
                LogUtils.LogError("Revision sync initialization error: " +
                                  string.Format("type {0}, message {1}, trace = {2}",
                                                ex.GetType(),
                                                ex.Message,
                                                ex.StackTrace));
                return RevisionCursorInitializationResult.Empty();
            }
        }

        /// <summary>
        /// Unlike TryRunShadow, this overload lets exceptions from the state read, the change
        /// queries or the synchronize call reach the caller.
        /// </summary>
        public int RunShadow(PluginRevisionSyncTriggerV1 trigger)
        {
            var client = _clientFactory();
            var deadline = DateTime.UtcNow.AddSeconds(GrpcTimeoutSeconds);
            // The server-side cursors decide where the change queries start; RunShadow does not
            // keep any cursor locally.
            var state = client.GetRevisionSyncStateV1(new Empty(), MetaDataUtil.GetHwIdMetadata(_hwId), deadline);
            // A null state response leaves both cursors null, which leads to the not_initialized
            // skip below.
            var ordersRevision = state?.OrdersRevision;
            var reservesRevision = state?.ReservesRevision;

            if (!ordersRevision.HasValue && !reservesRevision.HasValue)
            {
                PluginTelemetry.Count("revision_sync_skipped", "reason", "not_initialized");
                LogUtils.LogInfo("Revision sync shadow skipped: state is not initialized");
                // Zero here means nothing was sent because initialization has not happened yet.
                return 0;
            }

            // The same client that read the state is passed on for the synchronize call.
            return RunShadow(client, trigger, ordersRevision, reservesRevision);
        }

        /// <summary>
        /// Returns the number of full order and booking DTOs sent, or zero when the run is skipped
        /// or fails with any exception.
        /// </summary>
        public int TryRunShadow(PluginRevisionSyncTriggerV1 trigger)
        {
            try
            {
                return RunShadow(trigger);
            }
            catch (RpcException ex)
            {
                // Tagged revision_sync, separately from revision_initialize, in the grpc_error
                // counter.
                RecordGrpcError("revision_sync", ex);
                LogUtils.LogWarn("Revision sync shadow failed: " +
                                 string.Format("StatusCode={0}, Detail={1}",
                                               ex.StatusCode,
                                               ex.Status.Detail));
                return 0;
            }
            catch (Exception ex)
            {
                PluginTelemetry.Count("revision_sync_error", "type", ex.GetType().Name);
                LogUtils.LogError("Revision sync shadow error: " +
                                  string.Format("type {0}, message {1}, trace = {2}",
                                                ex.GetType(),
                                                ex.Message,
                                                ex.StackTrace));
                return 0;
            }
        }

        /// <summary>
        /// Builds one synchronize request from both change sets; a null cursor means that entity
        /// type is neither queried nor given a range.
        /// </summary>
        private int RunShadow(
            BookingServiceClient client,
            PluginRevisionSyncTriggerV1 trigger,
            int? ordersRevision,
            int? reservesRevision)
        {
            var runId = NewRunId();
            var request = new PluginRevisionSyncInDtoV1
            {
                RunId = runId,
                Trigger = trigger,
                Diagnostics = new PluginRevisionSyncDiagnosticsV1(),
            };

            ChangedEntities<IOrder> changedOrders = null;
            ChangedEntities<IReserve> changedReserves = null;
            // Local time 24 hours before now is the single cutoff shared by the order and reserve
            // filters.
            var previousDay = DateTime.Now.AddDays(-1);
            if (ordersRevision.HasValue)
            {
                changedOrders = _getChangedOrders(ordersRevision.Value);
                FillOrders(request, changedOrders, ordersRevision.Value, previousDay);
            }
            if (reservesRevision.HasValue)
            {
                changedReserves = _getChangedReserves(reservesRevision.Value);
                FillBookings(request, changedReserves, reservesRevision.Value, previousDay);
            }

            // A run with no entities and no cursor move is skipped. For example, an orders range
            // of 10 to 10 with no changes is skipped, but a range of 10 to 12 whose entities are
            // all filtered out is still sent so the advance is reported.
            if (!HasPayload(request) && !HasRevisionAdvance(request))
            {
                PluginTelemetry.Count("revision_sync_skipped", "reason", "empty");
                LogUtils.LogInfo("Revision sync shadow skipped: no changes, " +
                                 string.Format("runId {0}, ordersRevision {1}, reservesRevision {2}",
                                               runId,
                                               ordersRevision,
                                               reservesRevision));
                return 0;
            }

            var deadline = DateTime.UtcNow.AddSeconds(GrpcTimeoutSeconds);
            LogUtils.LogInfo("Sending revision sync shadow batch: " +
                             string.Format("runId {0}, trigger {1}, orders {2}, ",
                                           runId,
                                           trigger,
                                           request.Orders.Count) +
                             string.Format("bookings {0}, idOnlyOrders {1}, ",
                                           request.Bookings.Count,
                                           request.Diagnostics.IdOnlyOrdersCount) +
                             string.Format("idOnlyReserves {0}, ",
                                           request.Diagnostics.IdOnlyReservesCount) +
                             string.Format("ordersRevision {0} -> {1}, ",
                                           ordersRevision,
                                           changedOrders?.RevisionTo) +
                             string.Format("reservesRevision {0} -> {1}",
                                           reservesRevision,
                                           changedReserves?.RevisionTo));
            // The response is ignored; telemetry and the success log below run only if this call
            // does not throw.
            client.SynchronizeRevisionV1(request, MetaDataUtil.GetHwIdMetadata(_hwId), deadline);
            PluginTelemetry.Count("revision_sync_run", "trigger", trigger.ToString());
            PluginTelemetry.Add("revision_sync_entity", request.Orders.Count, "entity", "order");
            PluginTelemetry.Add("revision_sync_entity", request.Bookings.Count, "entity", "reserve");
            LogUtils.LogInfo("Revision sync shadow batch sent: " +
                             string.Format("runId {0}, orders {1}, bookings {2}",
                                           runId,
                                           request.Orders.Count,
                                           request.Bookings.Count));
            // Id-only entities count toward deciding whether to send, but are not part of this
            // return value.
            return request.Orders.Count + request.Bookings.Count;
        }

        /// <summary>
        /// Id-only counts make a request worth sending even when no full DTO was added.
        /// </summary>
        private static bool HasPayload(PluginRevisionSyncInDtoV1 request)
        {
            return request.Orders.Count > 0 ||
                   request.Bookings.Count > 0 ||
                   request.Diagnostics.IdOnlyOrdersCount > 0 ||
                   request.Diagnostics.IdOnlyReservesCount > 0;
        }

        private static bool HasRevisionAdvance(PluginRevisionSyncInDtoV1 request)
        {
            return HasRevisionAdvance(request.OrdersRange) || HasRevisionAdvance(request.ReservesRange);
        }

        /// <summary>
        /// A range is null when its cursor was not queried; a range only advances when ToRevision
        /// is strictly greater than FromRevision.
        /// </summary>
        private static bool HasRevisionAdvance(PluginRevisionSyncRangeV1 range)
        {
            return range != null && range.ToRevision > range.FromRevision;
        }

        private static void FillOrders(
            PluginRevisionSyncInDtoV1 request,
            ChangedEntities<IOrder> changedOrders,
            int revisionFrom,
            DateTime previousDay)
        {
            // When the query returns null, the range becomes From to From, which counts as no
            // advance.
            var revisionTo = changedOrders?.RevisionTo ?? revisionFrom;
            request.OrdersRange = new PluginRevisionSyncRangeV1
            {
                FromRevision = revisionFrom,
                ToRevision = revisionTo,
            };

            // Materialized to a list because it is enumerated twice: once in Any and once in the
            // loop.
            var changedEntities = changedOrders?.Entities?.ToList() ?? new List<ChangedEntity<IOrder>>();
            // The customer index over all current orders is built only when at least one included
            // order is Closed; otherwise an empty dictionary is passed to the DTO mapping. Null
            // entities fail the inclusion check before Status is read.
            var customerIndex = changedEntities.Any(changedEntity =>
                ShouldIncludeOrderInRevisionPayload(changedEntity.Entity, previousDay) &&
                changedEntity.Entity.Status == OrderStatus.Closed)
                ? MapUtils.BuildCustomerIndexForOrders(PluginContext.Operations.GetOrders(false, false))
                : new Dictionary<Guid, List<IOrder>>();
            foreach (var changedEntity in changedEntities)
            {
                var order = changedEntity.Entity;
                // A change with no entity carries only its identity; it is counted in diagnostics
                // but not sent as a DTO.
                if (order == null)
                {
                    request.Diagnostics.IdOnlyOrdersCount += 1;
                    continue;
                }

                if (!ShouldIncludeOrderInRevisionPayload(order, previousDay))
                {
                    continue;
                }

                request.Orders.Add(order.ToDtoPrepaidWithBillOrClosedItems(customerIndex));
            }
        }

        private static void FillBookings(
            PluginRevisionSyncInDtoV1 request,
            ChangedEntities<IReserve> changedReserves,
            int revisionFrom,
            DateTime previousDay)
        {
            var revisionTo = changedReserves?.RevisionTo ?? revisionFrom;
            request.ReservesRange = new PluginRevisionSyncRangeV1
            {
                FromRevision = revisionFrom,
                ToRevision = revisionTo,
            };

            // Unlike orders, reserves are enumerated only once, so the sequence is not copied to a
            // list.
            var changedEntities = changedReserves?.Entities ?? new List<ChangedEntity<IReserve>>();
            foreach (var changedEntity in changedEntities)
            {
                var reserve = changedEntity.Entity;
                if (reserve == null)
                {
                    request.Diagnostics.IdOnlyReservesCount += 1;
                    continue;
                }

                if (!ShouldIncludeReserveInRevisionPayload(reserve, previousDay))
                {
                    continue;
                }

                request.Bookings.Add(reserve.ToDto());
            }
        }

        /// <summary>
        /// An order is included if it was opened after the cutoff, is still New or Bill, or was
        /// closed recently; a New order opened a week ago is included because of its status.
        /// </summary>
        private static bool ShouldIncludeOrderInRevisionPayload(IOrder order, DateTime previousDay)
        {
            return order != null &&
                   (order.OpenTime > previousDay ||
                    order.Status == OrderStatus.New ||
                    order.Status == OrderStatus.Bill ||
                    IsRecentlyClosed(order, previousDay));
        }

        private static bool ShouldIncludeReserveInRevisionPayload(IReserve reserve, DateTime previousDay)
        {
            // Reserves are kept only if their estimated start is after the cutoff, so a booking
            // that started two days ago is dropped even if it just changed.
            return reserve != null && reserve.EstimatedStartTime > previousDay;
        }

        /// <summary>
        /// Either timestamp can qualify; for example, a Closed order opened three days ago with a
        /// close time two hours ago counts as recently closed, even if its bill time is older.
        /// </summary>
        private static bool IsRecentlyClosed(IOrder order, DateTime previousDay)
        {
            return order.Status == OrderStatus.Closed &&
                   (
                       (order.CloseTime.HasValue && order.CloseTime.Value > previousDay) ||
                       (order.BillTime.HasValue && order.BillTime.Value > previousDay)
                   );
        }

        /// <summary>
        /// Reads Revision from each entity; the result is null for a null or empty sequence.
        /// </summary>
        private static int? MaxRevision<T>(IEnumerable<T> entities)
            where T : IVersionedEntity
        {
            if (entities == null)
            {
                return null;
            }

            var revisions = entities
                .Select(entity => entity.Revision)
                .ToList();
            // Checking Any first avoids the exception that Max throws on an empty sequence of
            // non-nullable ints.
            return revisions.Any() ? revisions.Max() : (int?)null;
        }

        private static string NewRunId()
        {
            // The "N" format gives 32 hex digits with no hyphens, used to match log lines and
            // requests for one run.
            return Guid.NewGuid().ToString("N");
        }

        private static string ValueOrNull(int? value)
        {
            // Lets log lines show the literal text null for a missing cursor instead of an empty
            // string.
            return value.HasValue ? value.Value.ToString() : "null";
        }

        /// <summary>
        /// Every gRPC failure is counted by call name and status code before any channel shutdown
        /// is decided.
        /// </summary>
        private static void RecordGrpcError(string call, RpcException e)
        {
            PluginTelemetry.Count(
                "grpc_error",
                "call", call,
                "status", e.StatusCode.ToString());

            // Only these three status codes close the shared channel; other codes, such as
            // InvalidArgument or Unauthenticated, leave it open.
            if (e.StatusCode == StatusCode.Unavailable ||
                e.StatusCode == StatusCode.DeadlineExceeded ||
                e.StatusCode == StatusCode.Internal)
            {
                GrpcUtil.ShutdownChannel();
            }
        }
    }
}
