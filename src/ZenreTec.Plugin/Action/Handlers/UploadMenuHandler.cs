using Com.Zenretec.Platform.Protobuf.Dto.Output;
using ZenreTec.Plugin.Action.Handlers.Interfaces;
using ZenreTec.Plugin.Services;

namespace ZenreTec.Plugin.Action.Handlers
{
    /// <summary>
    /// The platform asks the plugin to push the local menu again; the upload
    /// is handed over to the menu upload service.
    /// </summary>
    public class UploadMenuHandler : IActionHandler
    {
        private readonly MenuUploadService _menuUpload;

        public UploadMenuHandler(MenuUploadService menuUpload)
        {
            _menuUpload = menuUpload;
        }

        public void Handle(PlatformActionOutDtoV1 action)
        {
            // The request id goes into the reason text, so the upload can be traced back to this
            // platform request.
            _menuUpload.RequestUpload($"platform request {action.UploadMenu.RequestId}");
        }
    }
}
