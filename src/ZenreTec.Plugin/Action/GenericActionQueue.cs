using System;
using System.Collections.Concurrent;
using System.Threading;
using Com.Zenretec.Platform.Protobuf.Dto.Output;
using ZenreTec.Plugin.Utils;

namespace ZenreTec.Plugin.Action
{
    /// <summary>
    /// Очередь действий платформы: действия выполняются по одному в своём потоке, не задерживая приём из потока gRPC
    /// </summary>
    public class GenericActionQueue
    {
        private readonly BlockingCollection<PlatformActionOutDtoV1> _actions = new BlockingCollection<PlatformActionOutDtoV1>();
        private readonly GenericActionHandler _handler;

        public GenericActionQueue(GenericActionHandler handler)
        {
            _handler = handler;
            new Thread(Process) { IsBackground = true, Name = "ZenreTec actions" }.Start();
        }

        public void Add(PlatformActionOutDtoV1 action)
        {
            _actions.Add(action);
        }

        private void Process()
        {
            foreach (var action in _actions.GetConsumingEnumerable())
            {
                try
                {
                    LogUtils.LogInfo($"Handling action: {ActionDescription.Of(action)}");
                    _handler.Handle(action);
                }
                catch (Exception e)
                {
                    LogUtils.LogInternalError(e);
                }
            }
        }
    }
}
