/*
 * Carries a booking status change: id, state, optional reserve GUID and error code.
 * GrpcUtils.ChangeReserveStatus maps it onto the gRPC booking update.
 */
using System;
using ZenreTec.Plugin.Statuses;

namespace ZenreTec.Plugin.Api.Http.Reserve
{
    public class CoreReserveChangeStatusRequestDto
    {
        public long Id { get; set; }
        public BookingState State { get; set; }
        public Guid? Guid { get; set; }
        public ErrorCode ErrorCode { get; set; }
    }
}
