/*
 * Keeps a two-way gRPC subscription open that receives platform actions for one hardware id and
 * queues them for handling, reconnecting after failures. SubscribeAsync calls ProcessMessagesAsync
 * repeatedly while the plugin can run and the token is live: Unavailable, Unknown and Internal
 * statuses shut down the channel and wait 20 seconds, other errors wait 3 seconds, and
 * cancellation ends the loop. ProcessMessagesAsync runs a receive task and a keep-alive task over
 * one linked cancellation source. Whichever task ends first cancels that source, so the other task
 * stops. The call is then disposed before the next attempt.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Com.Zenretec.Platform.Protobuf.Dto.Input;
using Com.Zenretec.Platform.Protobuf.Dto.Output;
using static Com.Zenretec.Platform.Protobuf.Service.PlatformActionService;
using Grpc.Core;
using ZenreTec.Plugin.Action.Handlers;
using ZenreTec.Plugin.Utils;

namespace ZenreTec.Plugin.Action
{
    public class ActionSubscriber
    {
        private readonly string _hwId;
        /// <summary>
        /// Every action read from the stream is added here, and the queue passes it to a handler
        /// built for the same hardware id.
        /// </summary>
        private readonly GenericActionQueue _actionQueue;

        public ActionSubscriber(string hwId)
        {
            _hwId = hwId;
            _actionQueue = new GenericActionQueue(new GenericActionHandler(hwId));
        }
        
        public async Task SubscribeAsync(CancellationToken token)
        {
            LogUtils.LogInfo("Start gRPC subscription");

            while (ZenreTecPlugin.CanRun && !token.IsCancellationRequested)
            {
                try
                {
                    await ProcessMessagesAsync(token);
                }
                catch (RpcException ex) when (
                    ex.StatusCode == StatusCode.Unavailable ||
                    ex.StatusCode == StatusCode.Unknown ||
                    ex.StatusCode == StatusCode.Internal)
                {
                    GrpcUtil.ShutdownChannel();
                    LogUtils.LogWarn($"gRPC connection lost. Will retry. Status: {ex.StatusCode}, Detail: {ex.Status.Detail}");
                    // If the token is cancelled during this delay, the OperationCanceledException
                    // is raised inside a catch block, so the sibling catch does not handle it and
                    // it leaves SubscribeAsync without the final log line.
                    await Task.Delay(TimeSpan.FromSeconds(20), token);
                }
                catch (RpcException ex)
                {
                    LogUtils.LogError($"gRPC error: {ex.StatusCode}, Detail: {ex.Status.Detail}");
                    await Task.Delay(TimeSpan.FromSeconds(3), token);
                }
                catch (OperationCanceledException)
                {
                    // An RpcException with status Cancelled does not reach this branch; it goes to
                    // the general RpcException branch, and the loop condition then checks the
                    // token again.
                    LogUtils.LogInfo("Cancellation requested");
                    break;
                }
                catch (Exception ex)
                {
                    LogUtils.LogInternalError(ex);
                    await Task.Delay(TimeSpan.FromSeconds(3), token);
                }
            }
            
            LogUtils.LogInfo("Stopped gRPC subscription");
        }
        
        private async Task ProcessMessagesAsync(CancellationToken outerToken)
        {
            // The linked source lets either task stop its sibling without cancelling the caller's
            // token, while cancellation of the caller's token still reaches both tasks.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(outerToken);
            var token = cts.Token;
    
            LogUtils.LogInfo("Connecting to gRPC...");

            var streaming = GrpcUtil.GetGrpcClient(c => new PlatformActionServiceClient(c))
                                    .SubscribeV2(MetaDataUtil.GetHwIdMetadata(_hwId), cancellationToken: token);

            try
            {
                LogUtils.LogInfo("Subscribed to gRPC stream");

                var receiveTask = Task.Run(async () =>
                {
                    try
                    {
                        // MoveNext returns false when the server closes the stream normally, which
                        // ends the loop and leads to a reconnect.
                        while (ZenreTecPlugin.CanRun && await streaming.ResponseStream.MoveNext(token))
                        {
                            var response = streaming.ResponseStream.Current;
                            LogUtils.LogInfo($"Received action: {response.ActionCase}");
                            LogUtils.LogDebug($"Action body: {response}");
                            _actionQueue.Add(response);
                        }

                        LogUtils.LogWarn("Response stream ended");
                    }
                    catch (Exception ex)
                    {
                        LogUtils.LogWarn($"Receive task failed: {ex.Message}");
                        // Rethrowing faults this task, so Task.WhenAll rethrows the error into
                        // SubscribeAsync's catch blocks.
                        throw;
                    }
                    finally
                    {
                        // Cancelling here wakes the keep-alive task from its 30-second delay, so
                        // it completes the request stream and exits.
                        TryCancel(cts);
                    }
                }, token);

                var keepAliveTask = Task.Run(async () =>
                {
                    try
                    {
                        while (ZenreTecPlugin.CanRun && !token.IsCancellationRequested)
                        {
                            // The first keep-alive goes out right after subscribing, then one
                            // every 30 seconds, each with a new GUID as its id.
                            await streaming.RequestStream.WriteAsync(new PlatformActionInDtoV1
                            {
                                Id = Guid.NewGuid().ToString(),
                                KeepAlive = new ActionKeepAliveInDtoV1()
                            });

                            await Task.Delay(TimeSpan.FromSeconds(30), token);
                        }

                    }
                    catch (Exception ex)
                    {
                        // Every exception is swallowed here, including cancellation, so this task
                        // ends normally and only receive-side failures reach SubscribeAsync.
                        LogUtils.LogWarn($"KeepAlive failed or cancelled: {ex.Message}");
                    }
                    finally
                    {
                        try
                        {
                            // CompleteAsync tells the server that the client will send no more
                            // messages. It fails harmlessly if the call is already closed.
                            await streaming.RequestStream.CompleteAsync();
                        }
                        catch (Exception ex)
                        {
                            LogUtils.LogDebug($"Stream already closed or failed to complete: {ex.Message}");
                        }

                        TryCancel(cts);
                    }
                }, token);

                // If the linked token is already cancelled before a Task.Run delegate starts, that
                // task ends as Cancelled, and WhenAll then throws a cancellation exception that
                // stops the outer loop.
                await Task.WhenAll(receiveTask, keepAliveTask);

                LogUtils.LogWarn("Streaming ended; will reconnect");
            }
            finally
            {
                streaming?.Dispose();
            }
        }

        /// <summary>
        /// Any exception from Cancel, such as one thrown by a registered callback, is logged at
        /// debug level and not rethrown, so the finally blocks that call this cannot fail because
        /// of it.
        /// </summary>
        private static void TryCancel(CancellationTokenSource cts)
        {
            try
            {
                if (!cts.IsCancellationRequested)
                    cts.Cancel();
            }
            catch (Exception ex)
            {
                LogUtils.LogDebug($"CTS already canceled or failed to cancel: {ex.Message}");
            }
        }
    }
}
