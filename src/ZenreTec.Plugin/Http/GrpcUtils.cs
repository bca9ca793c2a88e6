/*
 * Sends booking status updates to the platform booking service over gRPC, attaching the hardware
 * id as call metadata. SendAccepted reports the reserve GUID and its tables, SendWindowDeclined
 * sends only the id with the Declined state, and ChangeReserveStatus translates the plugin's own
 * state and error enums into the protobuf ones. Each call blocks until the server replies, and RPC
 * errors pass to the caller.
 */
using System;
using System.Collections.Generic;
using Com.Zenretec.Platform.Protobuf.Dto.Input;
using static Com.Zenretec.Platform.Protobuf.Service.BookingService;
using ZenreTec.Plugin.Action.Handlers;
using ZenreTec.Plugin.Api.Http.Reserve;
using ZenreTec.Plugin.Exceptions;
using ZenreTec.Plugin.Services;
using ZenreTec.Plugin.Utils;
using Resto.Front.Api.Data.Organization.Sections;

namespace ZenreTec.Plugin.Http
{
    public class GrpcUtils
    {
        private readonly string _hwId;

        public GrpcUtils(string hwId)
        {
            _hwId = hwId;
        }

        public void SendAccepted(long id, Guid reserveId, IEnumerable<ITable> tables)
        {
            var dto = new BookingUpdateInDtoV1
            {
                Id = id,
                Guid = reserveId.ToString()
            };
            // Conversion of the front system's tables into the message's table entries is
            // delegated to TableService.
            dto.Tables.Add(TableService.ToDto(tables));
            dto.State = BookingUpdateInDtoV1.Types.BookingState.Accepted;
            LogUtils.LogInfo($"Set accepted status for booking id: {id}");
            GrpcUtil.GetGrpcClient(c => new BookingServiceClient(c))
                .UpdateBookingV1(dto, MetaDataUtil.GetHwIdMetadata(_hwId));
        }
        
        public void SendWindowDeclined(long id)
        {
            var dto = new BookingUpdateInDtoV1
            {
                Id = id,
                State = BookingUpdateInDtoV1.Types.BookingState.Declined
            };
            LogUtils.LogInfo($"Set declined status for booking id: {id}");
            GrpcUtil.GetGrpcClient(c => new BookingServiceClient(c))
                .UpdateBookingV1(dto, MetaDataUtil.GetHwIdMetadata(_hwId));
        }

        public void ChangeReserveStatus(CoreReserveChangeStatusRequestDto data)
        {
            var client = GrpcUtil.GetGrpcClient(c => new BookingServiceClient(c));
            // ExternalId is always sent empty, and the error code and state pass through the Map
            // overloads below.
            var dto = new BookingUpdateInDtoV1
            {
                Id = data.Id,
                ExternalId = string.Empty,
                Guid = data.Guid?.ToString(),
                ErrorCode = Map(data.ErrorCode),
                State = Map(data.State)
            };
            LogUtils.LogInfo($"Change booking status. " +
                             $"ID: {data.Id}, GUID: {data.Guid}, " +
                             $"State: {data.State}, ErrorCode: {data.ErrorCode}");
            client.UpdateBookingV1(dto, MetaDataUtil.GetHwIdMetadata(_hwId));
        }

        /// <summary>
        /// Four error codes map one to one, for example TableBusy to TableBusy; any other value
        /// becomes None.
        /// </summary>
        private static BookingUpdateInDtoV1.Types.BookingErrorCode Map(Statuses.ErrorCode errorCode)
        {
            switch (errorCode)
            {
                case Statuses.ErrorCode.Internal: return BookingUpdateInDtoV1.Types.BookingErrorCode.Internal;
                case Statuses.ErrorCode.TableBusy: return BookingUpdateInDtoV1.Types.BookingErrorCode.TableBusy;
                case Statuses.ErrorCode.TableNotFound: return BookingUpdateInDtoV1.Types.BookingErrorCode.TableNotFound;
                case Statuses.ErrorCode.BookingNotFound: return BookingUpdateInDtoV1.Types.BookingErrorCode.BookingNotFound;

                default:
                    return BookingUpdateInDtoV1.Types.BookingErrorCode.None;
            }
        }
        
        /// <summary>
        /// Accepted, Declined and Error map directly; every other state is reported as Waiting.
        /// </summary>
        private static BookingUpdateInDtoV1.Types.BookingState Map(Statuses.BookingState state)
        {
            switch (state)
            {
                case Statuses.BookingState.Accepted: return BookingUpdateInDtoV1.Types.BookingState.Accepted;
                case Statuses.BookingState.Declined: return BookingUpdateInDtoV1.Types.BookingState.Declined;
                case Statuses.BookingState.Error: return BookingUpdateInDtoV1.Types.BookingState.Error;

                default:
                    return BookingUpdateInDtoV1.Types.BookingState.Waiting;
            }
        }
    }
}
