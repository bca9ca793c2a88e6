using System;
using System.Collections.Generic;
using Com.Zenretec.Platform.Protobuf.Dto.Input;
using Com.Zenretec.Platform.Protobuf.Dto.Output;
using ZenreTec.Plugin.Action.Handlers;
using ZenreTec.Plugin.Action.Handlers.Interfaces;
using ZenreTec.Plugin.Http;
using ZenreTec.Plugin.Services;
using ZenreTec.Plugin.Utils;

namespace ZenreTec.Plugin.Action
{
    /// <summary>
    /// Передаёт действие платформы его обработчику
    /// </summary>
    public class GenericActionHandler
    {
        private readonly Dictionary<PlatformActionOutDtoV1.ActionOneofCase, IActionHandler> _handlers;

        public GenericActionHandler(string hwId)
        {
            var grpcUtils = new GrpcUtils(hwId);
            _handlers = new Dictionary<PlatformActionOutDtoV1.ActionOneofCase, IActionHandler>
            {
                { PlatformActionOutDtoV1.ActionOneofCase.CreateBooking, new CreateReserveHandler(grpcUtils) },
                { PlatformActionOutDtoV1.ActionOneofCase.CancelBooking, new CancelReserveHandler() },
                { PlatformActionOutDtoV1.ActionOneofCase.PatchBooking, new PatchReserveHandler(grpcUtils) },
                { PlatformActionOutDtoV1.ActionOneofCase.PatchSettings, new ChangeSettingsHandler() },
                { PlatformActionOutDtoV1.ActionOneofCase.UploadMenu, new UploadMenuHandler(ZenreTecPlugin.MenuUpload) },
                { PlatformActionOutDtoV1.ActionOneofCase.UploadDiagnosticData, new DelegateHandler(UploadDiagnosticData) },
                { PlatformActionOutDtoV1.ActionOneofCase.DiscoverGetMeBack, new DelegateHandler(DiscoverGetMeBack) }
            };
        }

        public void Handle(PlatformActionOutDtoV1 action)
        {
            if (!_handlers.TryGetValue(action.ActionCase, out var handler))
            {
                LogUtils.LogWarn($"No handler for action {action.ActionCase}");
                return;
            }

            try
            {
                handler.Handle(action);
            }
            catch (Exception e)
            {
                if (!PermissionUtils.ReportIfDenied(e, action.ActionCase.ToString()))
                {
                    LogUtils.LogError($"Action {action.ActionCase} failed: {e.GetType()}: {e.Message}, trace = {e.StackTrace}");
                }
            }
        }

        private static void UploadDiagnosticData(PlatformActionOutDtoV1 action)
        {
            var request = action.UploadDiagnosticData;
            DebugExportService.RunExport(request.Url, request.IncludeLogs, request.PluginLogsOnly);
        }

        private static void DiscoverGetMeBack(PlatformActionOutDtoV1 action)
        {
            var result = new GetMeBackService { Logger = new PluginLogger() }.DiscoverCredentials();
            LogUtils.LogInfo($"GetMeBack discovery: {result.Status} {result.ErrorMessage}");
            EventReducerService.Put(new PluginEventInDtoV1
            {
                GetMeBackDiscovery = new GetMeBackDiscoveryInDtoV1
                {
                    RequestId = action.DiscoverGetMeBack.RequestId,
                    Status = ToDto(result.Status),
                    ApiKey = result.ApiKey,
                    Url = result.Url,
                    BranchId = result.BranchId,
                    ErrorMessage = result.ErrorMessage
                }
            });
        }

        private static GetMeBackDiscoveryStatusV1 ToDto(GetMeBackDiscoveryStatus status)
        {
            switch (status)
            {
                case GetMeBackDiscoveryStatus.Ok: return GetMeBackDiscoveryStatusV1.Ok;
                case GetMeBackDiscoveryStatus.Absent: return GetMeBackDiscoveryStatusV1.Absent;
                case GetMeBackDiscoveryStatus.ConsentRefused: return GetMeBackDiscoveryStatusV1.ConsentRefused;
                default: return GetMeBackDiscoveryStatusV1.DiscoveryFailed;
            }
        }

        private class DelegateHandler : IActionHandler
        {
            private readonly Action<PlatformActionOutDtoV1> _handle;

            public DelegateHandler(Action<PlatformActionOutDtoV1> handle)
            {
                _handle = handle;
            }

            public void Handle(PlatformActionOutDtoV1 action) => _handle(action);
        }
    }
}
