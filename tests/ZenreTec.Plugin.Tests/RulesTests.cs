using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Com.Zenretec.Platform.Protobuf.Dto.Input;
using Com.Zenretec.Platform.Protobuf.Dto.Output;
using Grpc.Core;
using Resto.Front.Api.Data.Orders;
using Xunit;
using ZenreTec.Plugin.Services;
using ZenreTec.Plugin.Utils;
using static ZenreTec.Plugin.Tests.Harness;

namespace ZenreTec.Plugin.Tests
{
    /// <summary>The rules of GetMeBack and of the menu checks, with their iiko and platform ends replaced.</summary>
    public class RulesTests
    {
        private const int GetMeBack = 108073418;

        private static GetMeBackService Discovery(string token, params (int, string, string)[] operations) => new GetMeBackService
        {
            GetExternalOperations = () => operations,
            CallExternalOperation = (module, service, operation, request) => token ?? throw new TimeoutException()
        };

        [Fact]
        public void GetMeBack_discovery_tells_absent_refused_and_failed_apart()
        {
            var auth = (GetMeBack, "AuthService", "GetToken");
            var other = (GetMeBack, "GetMeBackCheckinService", "Checkin");

            Assert.Equal(GetMeBackDiscoveryStatus.Absent, Discovery("{}", (1, "AuthService", "GetToken")).DiscoverCredentials().Status);
            Assert.Equal(GetMeBackDiscoveryStatus.ConsentRefused, Discovery("{}", other).DiscoverCredentials().Status);
            Assert.Equal(GetMeBackDiscoveryStatus.ConsentRefused,
                Discovery("{\"success\":false,\"message\":\"Согласие гостя не получено\"}", auth).DiscoverCredentials().Status);
            Assert.Equal(GetMeBackDiscoveryStatus.DiscoveryFailed, Discovery("{\"success\":false,\"message\":\"boom\"}", auth).DiscoverCredentials().Status);
            Assert.Equal(GetMeBackDiscoveryStatus.DiscoveryFailed, Discovery("{\"success\":true,\"url\":\"u\"}", auth).DiscoverCredentials().Status);
            Assert.Equal(GetMeBackDiscoveryStatus.DiscoveryFailed, Discovery(null, auth).DiscoverCredentials().Status);
            var ok = Discovery("{\"success\":true,\"apiKey\":\"k\",\"url\":\"u\"}", auth).DiscoverCredentials();
            Assert.Equal((GetMeBackDiscoveryStatus.Ok, "k", "u", ""), (ok.Status, ok.ApiKey, ok.Url, ok.BranchId));
        }

        [Fact]
        public void GetMeBack_checkin_retries_while_the_order_is_locked_and_again_only_after_the_order_closed()
        {
            var front = Front();
            var order = front.TryGetOrderById(Order1);
            var answers = new Queue<string>(new[]
            {
                "{\"success\":false,\"message\":\"Order edit session are already in use\"}",
                "{\"success\":false,\"message\":\"Order edit session are already in use\"}",
                "{\"success\":true}",
                "{\"success\":false,\"errorCode\":\"GuestNotFound\"}"
            });
            var calls = 0;
            var service = new GetMeBackService
            {
                Sleep = _ => { },
                CallExternalOperation = (module, service, operation, request) => { calls++; return answers.Dequeue(); }
            };

            service.TryCheckinAsync(order).Wait();
            service.TryCheckinAsync(order).Wait();
            Assert.Equal(3, calls);

            service.OnOrderClosed(order.Id);
            service.TryCheckinAsync(order).Wait();
            Assert.Equal(4, calls);
            Assert.Same(Task.CompletedTask, service.TryCheckinAsync(front.OpenOrder(10)));
        }

        private sealed class Platform : MenuUploadService.IClient
        {
            public readonly Queue<Func<object>> Answers = new Queue<Func<object>>();
            public int Asked, Sent;

            public Task<string> GetChecksumAsync()
            {
                Asked++;
                return Task.FromResult((string)Answers.Dequeue()());
            }

            public Task<MenuUploadResultOutDtoV1> SendAsync(IReadOnlyList<IikoMenuPartInDtoV1> parts)
            {
                Sent++;
                return Task.FromResult((MenuUploadResultOutDtoV1)Answers.Dequeue()());
            }
        }

        [Fact]
        public void Menu_checks_retry_a_transient_failure_and_stop_at_a_final_refusal_until_registered()
        {
            var menu = new IikoMenuPartInDtoV1 { Groups = { new IikoProductGroupInDtoV1 { Id = "g" } } };
            var platform = new Platform();
            var service = new MenuUploadService(() => new IikoMenuReader.Result(menu, 0, 0), platform, () => true,
                _ => Task.CompletedTask, NullLogger.Instance, (name, labels) => { }, 1024);
            Func<object> refuse(StatusCode code) => () => throw new RpcException(new Status(code, ""));

            platform.Answers.Enqueue(refuse(StatusCode.Unavailable));
            platform.Answers.Enqueue(() => "old");
            platform.Answers.Enqueue(() => new MenuUploadResultOutDtoV1 { Result = MenuUploadResultOutDtoV1.Types.Result.Accepted });
            service.CheckOnSchedule().Wait();
            Assert.Equal((2, 1), (platform.Asked, platform.Sent));

            platform.Answers.Enqueue(refuse(StatusCode.Unauthenticated));
            service.CheckOnSchedule().Wait();
            service.CheckOnSchedule().Wait();
            Assert.Equal((3, 1), (platform.Asked, platform.Sent));

            platform.Answers.Enqueue(() => MenuUploadService.Checksum.Of(menu));
            platform.Answers.Enqueue(() => MenuUploadService.Checksum.Of(menu));
            service.OnRegistered();
            service.CheckOnSchedule().Wait();
            Assert.Equal((5, 1), (platform.Asked, platform.Sent));
        }
    }
}
