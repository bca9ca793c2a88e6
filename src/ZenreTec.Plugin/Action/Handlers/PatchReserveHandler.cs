/*
 * Applies a booking patch from the platform to an existing reserve in the front-office system.
 * Handle finds the non-deleted reserve by its Guid, gathers each field the patch carries into one
 * edit session, and submits it once. A change to date, duration or tables first goes through
 * ReportIfBusy. On a clash, a missing reserve or tables that cannot be resolved, SendError reports
 * an error over gRPC and Handle returns without submitting. After a submit, a phone or name change
 * sends a BookingChanged event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenreTec.Plugin.Action.Handlers.Interfaces;
using ZenreTec.Plugin.Api.Http.Reserve;
using ZenreTec.Plugin.Http;
using ZenreTec.Plugin.Services;
using ZenreTec.Plugin.Statuses;
using ZenreTec.Plugin.Utils;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Com.Zenretec.Platform.Protobuf.Dto.Input;
using Com.Zenretec.Platform.Protobuf.Dto.Output;

namespace ZenreTec.Plugin.Action.Handlers
{
    public class PatchReserveHandler : IActionHandler
    {
        private readonly GrpcUtils _grpcUtils;

        public PatchReserveHandler(GrpcUtils grpcUtils)
        {
            _grpcUtils = grpcUtils;
        }
        
        public void Handle(PlatformActionOutDtoV1 action)
        {
            LogUtils.LogTrace("Start UpdateReserve");
            // body.Guid identifies the front reserve, while body.Id is the platform's numeric
            // booking id used in error reports; a malformed Guid makes Guid.Parse throw.
            var body = action.PatchBooking;
            var reserve = PluginContext.Operations.GetReserves()
                .Where(r => r.Status != ReserveStatus.Deleted)
                .FirstOrDefault(x => x.Id.Equals(Guid.Parse(body.Guid)));

            if (reserve == null)
            {
                LogUtils.LogError("PatchReserveHandler Cant find reserve by id " + body.Guid);
                SendError(body.Id, ErrorCode.BookingNotFound);
                return;
            }

            LogUtils.LogTrace("reserve to update: " + JsonUtils.SerializeObject(reserve));
            
            // All edits collect in this one session; any early return below leaves it unsubmitted,
            // so none of the patch's earlier changes are applied.
            var editSession = PluginContext.Operations.CreateEditSession();
            
            if (body.Date.HasValue)
            {
                LogUtils.LogTrace("Check Date");
                // The clash check uses the patch's date, duration and tables where given and the
                // reserve's own values otherwise, so it can run up to three times for one patch.
                if (ReportIfBusy(body, reserve))
                {
                    return;
                }
                
                editSession.ChangeReserveEstimatedStartTime(DateTimeUtil.GetDateTimeFromTimestampUniversalUtc(body.Date.Value), reserve);
            }

            if (body.Persons.HasValue)
            {
                LogUtils.LogTrace("Patch field Persons");
                editSession.ChangeReserveGuestsCount(body.Persons.Value, reserve);

                // If the reserve is already bound to an order, that order's estimated guest count
                // is changed as well.
                if (reserve.Order != null)
                {
                    editSession.ChangeEstimatedOrderGuestsCount(body.Persons.Value, reserve.Order);
                }
            }
            
            if (body.Duration.HasValue)
            {
                LogUtils.LogTrace("Check Duration");
                if (ReportIfBusy(body, reserve))
                {
                    return;
                }
                editSession.ChangeReserveDuration(TimeSpan.FromMinutes(body.Duration.Value), reserve);
            }
            
            if (!string.IsNullOrWhiteSpace(body.Comment))
            {
                LogUtils.LogTrace("Patch field Comment");
                editSession.ChangeReserveComment(body.Comment, reserve);
            }
            
            var client = reserve.Client;
            var phoneChanged = !string.IsNullOrWhiteSpace(body.Phone);
            if (phoneChanged)
            {
                var phone = new PhoneDto
                {
                    PhoneValue = body.Phone,
                    IsMain = true
                };
                LogUtils.LogTrace("Change client phone to " + body.Phone);
                editSession.ChangeClientPhones(new List<PhoneDto> { phone }, client);
            }
            var nameChanged = !string.IsNullOrWhiteSpace(body.FirstName) ||
                              !string.IsNullOrWhiteSpace(body.LastName);
            if (nameChanged)
            {
                // A missing part becomes empty and Trim removes the leftover space: a first name
                // "A" alone gives "A " and then "A".
                var newName = body.FirstName + " " + body.LastName;
                LogUtils.LogTrace("Change client name to " + newName);
                editSession.ChangeClientName(newName.Trim(), client);
            }

            if (body.Tables != null && body.Tables.Any())
            {
                LogUtils.LogTrace("Check Tables");
                var tablesToSetInReserve = TableService.GetTables(body.Tables);
                // Every requested table must resolve: if three ids are sent and only two are
                // found, the counts differ and the patch fails with TableNotFound.
                if (tablesToSetInReserve == null || !tablesToSetInReserve.Count.Equals(body.Tables.Count))
                {
                    LogUtils.LogError($"{nameof(PatchReserveHandler)} Cant find tables for booking ID: {body.Id}");
                    SendError(body.Id, ErrorCode.TableNotFound);
                    return;
                }
                
                if (ReportIfBusy(body, reserve))
                {
                    return;
                }
                    
                editSession.ChangeReserveTables(tablesToSetInReserve, reserve);
            }

            // A banquet order is created only when no order is bound yet; the guest count and
            // tables come from the patch if given, otherwise from the reserve.
            if (body.IsBanquet == true && reserve.Order == null)
            {
                var guestsCount = body.Persons ?? reserve.GuestsCount;
                var tables = body.Tables != null && body.Tables.Any()
                    ? TableService.GetTables(body.Tables)
                    : reserve.Tables;
                var order = editSession.CreateOrder(tables, createClient: false);
                editSession.ChangeEstimatedOrderGuestsCount(guestsCount, order);
                // Adds one numbered guest per person: 3 persons give guests 1, 2 and 3, and a
                // count of zero adds none.
                for (var i = 1; i <= guestsCount; i++)
                {
                    editSession.AddOrderGuest($@"Гость {i}", order);
                }

                editSession.BindReserveToOrder(reserve, order);
            }

            LogUtils.LogTrace("Submit changes");
            ZenreTecPlugin.SubmitChanges(editSession);
            
            if (!phoneChanged && !nameChanged) return;
            NotifyBookingChange(reserve);
        }
        
        /// <summary>
        /// Returns true and reports TableBusy when another live reserve on any target table
        /// overlaps the target time span.
        /// </summary>
        private bool ReportIfBusy(BookingPatchOutDtoV1 data, IReserve reserve)
        {
            var tables = data.Tables != null && data.Tables.Any()
                ? new HashSet<Guid>(data.Tables.Select(t => Guid.Parse(t.Id)))
                : new HashSet<Guid>(reserve.Tables.Select(t => t.Id));
            // Start time and duration in minutes fall back to the reserve's own values, and the
            // end is the start plus the duration.
            var date = DateTimeUtil.GetDateTimeFromTimestampUniversalUtc(data.Date) ?? reserve.EstimatedStartTime;
            var duration = data.Duration ?? reserve.Duration.TotalMinutes;
            var end = date.AddMinutes(duration);
            // Comparisons are strict. For a span of 18:00–20:00, a reserve from 20:00 to 21:00
            // does not clash, but one from 19:30 to 20:30 does. The reserve being patched, and
            // deleted or canceled reserves, are left out.
            var intersectReserve = PluginContext
                .Operations.GetReserves()
                .Where(res => res.Id != reserve.Id)
                .Where(res => res.Tables.Any(t => tables.Contains(t.Id)))
                .Where(res => res.EstimatedStartTime < end && res.EstimatedStartTime + res.Duration > date)
                .Where(res => res.Status != ReserveStatus.Deleted && res.Status != ReserveStatus.Canceled)
                .ToList();
            if (!intersectReserve.Any()) return false;
            LogUtils.LogTrace("Intersect reserves: " + JsonUtils.SerializeObject(intersectReserve));
            SendError(data.Id, ErrorCode.TableBusy);
            return true;
        }
        
        /// <summary>
        /// Reports the booking to the core over gRPC as Error with the given code, keyed by the
        /// platform booking id.
        /// </summary>
        private void SendError(long id, ErrorCode code)
        {
            var req = new CoreReserveChangeStatusRequestDto
            {
                Id = id,
                State = BookingState.Error,
                ErrorCode = code
            };
            LogUtils.LogTrace($"Set status to Core for id {id} state = {req.State}");
            _grpcUtils.ChangeReserveStatus(req);
        }
        
        private static void NotifyBookingChange(IReserve reserve)
        {
            // The event is built from the reserve as read again after SubmitChanges.
            var r = PluginContext.Operations.TryGetReserveById(reserve.Id);
            EventReducerService.Put(new PluginEventInDtoV1
            {
                BookingChanged = MapUtils.ToDto(r),
            });
        }
    }
}
