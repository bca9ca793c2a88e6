/*
 * Contract for handlers that each act on one platform action.
 */
using Com.Zenretec.Platform.Protobuf.Dto.Output;

namespace ZenreTec.Plugin.Action.Handlers.Interfaces
{
    public interface IActionHandler
    {
        void Handle(PlatformActionOutDtoV1 action);
    }
}
