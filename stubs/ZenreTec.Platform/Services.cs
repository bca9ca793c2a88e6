// Stands in for the ZenreTec platform server: the gRPC services the plugin calls, answering from
// what they were sent; every request message is printed, a call without hwid is refused.
using System.Security.Cryptography;
using Com.Zenretec.Platform.Protobuf.Dto.Input;
using Com.Zenretec.Platform.Protobuf.Dto.Output;
using Com.Zenretec.Platform.Protobuf.Service;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace ZenreTec.Platform
{
    internal class PlatformActionImpl(PlatformServer s) : PlatformActionService.PlatformActionServiceBase
    {
        public override async Task SubscribeV2(IAsyncStreamReader<PlatformActionInDtoV1> requestStream,
            IServerStreamWriter<PlatformActionOutDtoV1> responseStream, ServerCallContext context)
        {
            var hwid = s.Authenticate(context);
            var actions = s.Subscribe();
            var sending = Task.Run(async () =>
            {
                await foreach (var action in actions.Reader.ReadAllAsync(context.CancellationToken))
                    await responseStream.WriteAsync(action);
            });
            try
            {
                while (await requestStream.MoveNext())
                    s.Received(context, hwid, requestStream.Current);
            }
            finally
            {
                s.Unsubscribe(actions);
            }
            await sending;
        }
    }

    internal class BookingImpl(PlatformServer s) : BookingService.BookingServiceBase
    {
        public override Task<Empty> UpdateBookingV1(BookingUpdateInDtoV1 request, ServerCallContext context) =>
            Acknowledge(request, context);

        public override Task<Empty> SynchronizeV1(PluginSyncInDtoV1 request, ServerCallContext context) =>
            Acknowledge(request, context);

        public override Task<Empty> InitializeRevisionSyncV1(PluginRevisionSyncInitializeInDtoV1 request,
            ServerCallContext context)
        {
            s.Received(context, s.Authenticate(context), request);
            s.OrdersRevision = request.OrdersRevision;
            s.ReservesRevision = request.ReservesRevision;
            return Task.FromResult(new Empty());
        }

        public override Task<PluginRevisionSyncStateOutDtoV1> GetRevisionSyncStateV1(Empty request,
            ServerCallContext context)
        {
            s.Received(context, s.Authenticate(context), request);
            return Task.FromResult(new PluginRevisionSyncStateOutDtoV1
            {
                OrdersRevision = s.OrdersRevision,
                ReservesRevision = s.ReservesRevision
            });
        }

        public override Task<Empty> SynchronizeRevisionV1(PluginRevisionSyncInDtoV1 request, ServerCallContext context)
        {
            s.Received(context, s.Authenticate(context), request);
            if (request.OrdersRange != null)
                s.OrdersRevision = request.OrdersRange.ToRevision;
            if (request.ReservesRange != null)
                s.ReservesRevision = request.ReservesRange.ToRevision;
            return Task.FromResult(new Empty());
        }

        private Task<Empty> Acknowledge(Google.Protobuf.IMessage request, ServerCallContext context)
        {
            s.Received(context, s.Authenticate(context), request);
            return Task.FromResult(new Empty());
        }
    }

    internal class SectionImpl(PlatformServer s) : SectionService.SectionServiceBase
    {
        public override async Task<Empty> UpdateSectionsV2(IAsyncStreamReader<SectionInDtoV2> requestStream,
            ServerCallContext context)
        {
            await s.ReadAll(requestStream, context, s.Authenticate(context));
            return new Empty();
        }

        public override async Task<Empty> UploadSchemaFileV1(
            IAsyncStreamReader<SchemaFileUploadRequestInDtoV1> requestStream, ServerCallContext context)
        {
            var hwid = s.Authenticate(context);
            var name = PlatformServer.CallName(context);
            if (!await requestStream.MoveNext())
                throw Refuse(name, "no info message");
            s.Received(context, hwid, requestStream.Current);
            var info = requestStream.Current.Info ?? throw Refuse(name, "the first message is not info");

            if (s.HoldsImage(info.Checksum))
            {
                s.Print($"{name} image {info.Checksum} already held: call ended with OK");
                return new Empty();
            }

            var file = new MemoryStream();
            while (await requestStream.MoveNext())
            {
                s.Received(context, hwid, requestStream.Current);
                if (requestStream.Current.PayloadCase != SchemaFileUploadRequestInDtoV1.PayloadOneofCase.Chunk)
                    throw Refuse(name, "a message after info is not a chunk");
                requestStream.Current.Chunk.WriteTo(file);
            }

            var md5 = Convert.ToHexStringLower(MD5.HashData(file.ToArray()));
            if (file.Length != info.ContentLength || md5 != info.Checksum)
                throw Refuse(name, $"got {file.Length} bytes with MD5 {md5}; info says {info.ContentLength} bytes, {info.Checksum}");

            s.KeepImage(info.Checksum);
            s.Print($"{name} image {info.Checksum} kept ({file.Length} bytes)");
            return new Empty();
        }

        private RpcException Refuse(string name, string reason)
        {
            s.Print($"{name} refused: {reason} (InvalidArgument)");
            return new RpcException(new Status(StatusCode.InvalidArgument, reason));
        }
    }

    internal class MenuImpl(PlatformServer s) : MenuService.MenuServiceBase
    {
        public override Task<MenuChecksumOutDtoV1> GetMenuChecksumV1(Empty request, ServerCallContext context)
        {
            s.Received(context, s.Authenticate(context), request);
            return Task.FromResult(new MenuChecksumOutDtoV1 { Checksum = s.MenuChecksum });
        }

        public override async Task<MenuUploadResultOutDtoV1> UploadMenuV1(
            IAsyncStreamReader<IikoMenuPartInDtoV1> requestStream, ServerCallContext context)
        {
            var parts = await s.ReadAll(requestStream, context, s.Authenticate(context));
            var checksum = parts.FirstOrDefault()?.Checksum ?? "";
            if (checksum == "")
            {
                s.Print($"{PlatformServer.CallName(context)} refused: the first part carries no checksum (InvalidArgument)");
                throw new RpcException(new Status(StatusCode.InvalidArgument, "the first part carries no checksum"));
            }

            var result = s.AcceptMenu(checksum)
                ? MenuUploadResultOutDtoV1.Types.Result.Accepted
                : MenuUploadResultOutDtoV1.Types.Result.Unchanged;
            s.Print($"{PlatformServer.CallName(context)} {parts.Count} part(s), checksum {checksum}: {result}");
            return new MenuUploadResultOutDtoV1 { Result = result };
        }
    }

    internal class IikoEmployeeImpl(PlatformServer s) : IikoEmployeeService.IikoEmployeeServiceBase
    {
        public override Task<Empty> SynchronizeEmployeesV1(IikoEmployeeSyncInDtoV1 request, ServerCallContext context)
        {
            s.Received(context, s.Authenticate(context), request);
            return Task.FromResult(new Empty());
        }
    }

    internal class PluginEventImpl(PlatformServer s) : PluginEventService.PluginEventServiceBase
    {
        public override Task<Empty> PushEventV1(PluginEventInDtoV1 request, ServerCallContext context)
        {
            s.Received(context, s.Authenticate(context), request);
            return Task.FromResult(new Empty());
        }
    }

    internal class PluginManagementImpl(PlatformServer s) : PluginManagementService.PluginManagementServiceBase
    {
        public override Task<Empty> PushTelemetryV1(PluginTelemetryInDtoV1 request, ServerCallContext context)
        {
            s.Received(context, s.Authenticate(context), request);
            return Task.FromResult(new Empty());
        }
    }
}
