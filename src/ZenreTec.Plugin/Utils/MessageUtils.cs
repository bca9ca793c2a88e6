using Com.Zenretec.Platform.Protobuf.Dto.Input;
using ZenreTec.Plugin.Services;

namespace ZenreTec.Plugin.Utils
{
    public static class MessageUtils
    {
        /// <summary>
        /// Передаёт сообщение об ошибке на платформу
        /// </summary>
        public static void ErrorMessage(string code, string message)
        {
            EventReducerService.Put(new PluginEventInDtoV1
            {
                Error = new PluginErrorInDtoV1 { Code = code ?? "", Message = message ?? "" }
            });
        }
    }
}
