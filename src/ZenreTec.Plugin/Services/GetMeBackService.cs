using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Com.Zenretec.Platform.Protobuf.Dto.Input;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using ZenreTec.Plugin.Utils;

namespace ZenreTec.Plugin.Services
{
    public class GetMeBackService
    {
        // GetMeBack plugin module id on the terminal
        private const int GetMeBackPluginModuleId = 108073418;

        // External operation that returns the GetMeBack API credentials.
        private const string AuthServiceName = "AuthService";
        private const string GetTokenOperationName = "GetToken";

        // External operation GetMeBack actually registered for us.
        private const string CheckinServiceName = "GetMeBackCheckinService";
        private const string CheckinOperationName = "Checkin";

        // Marker we use to detect that GetMeBack refused GetToken because no
        // consent has been recorded yet. Matched case-insensitively.
        private const string ConsentRefusalMarker = "Согласие";

        // Marker in the Checkin message when the order's edit session is still
        // held by another operation. Matched case-insensitively.
        private const string OrderLockedMarker = "edit session are already in use";

        // Scheduling constants
        private const int MaxLockRetries = 3;

        // Error code Checkin returns when the phone has no linked GetMeBack account.
        private const string GuestNotFoundErrorCode = "GuestNotFound";

        // Discovers the GetMeBack API credentials without triggering a Checkin.
        public DiscoveryResult DiscoverCredentials() {
            List<(int ModuleId, string ServiceName, string OperationName)> operations;
            string response;
            GetTokenResult getTokenResult;

            try
            {
                operations = GetExternalOperations()
                    .Where(op => op.ModuleId == GetMeBackPluginModuleId)
                    .ToList();
            }
            catch (Exception ex)
            {
                return DiscoveryResult.Error(GetMeBackDiscoveryStatus.DiscoveryFailed,
                    $"GetExternalOperations failed: {ex.GetType().Name}: {ex.Message}");
            }

            if (operations.Count == 0) {
                return DiscoveryResult.Error(GetMeBackDiscoveryStatus.Absent, "GetMeBack plugin not loaded on this terminal");
            }

            if (!operations.Any(op => op.ServiceName == AuthServiceName && op.OperationName == GetTokenOperationName)) {
                return DiscoveryResult.Error(GetMeBackDiscoveryStatus.ConsentRefused,
                    "AuthService/GetToken not registered — consent likely not granted in GetMeBack settings");
            }

            try {
                response = CallExternalOperation(GetMeBackPluginModuleId, AuthServiceName, GetTokenOperationName, "{}");
            } catch (Exception ex) {
                return DiscoveryResult.Error(GetMeBackDiscoveryStatus.DiscoveryFailed,
                    $"AuthService/GetToken call failed: {ex.GetType().Name}: {ex.Message}");
            }

            if (string.IsNullOrWhiteSpace(response)) {
                return DiscoveryResult.Error(GetMeBackDiscoveryStatus.DiscoveryFailed, "AuthService/GetToken returned empty response");
            }

            try {
                getTokenResult = JsonConvert.DeserializeObject<GetTokenResult>(response);
            } catch (Exception ex) {
                return DiscoveryResult.Error(GetMeBackDiscoveryStatus.DiscoveryFailed,
                    $"AuthService/GetToken response parse failed: {ex.GetType().Name}: {ex.Message}");
            }

            if (getTokenResult == null) {
                return DiscoveryResult.Error(GetMeBackDiscoveryStatus.DiscoveryFailed, "AuthService/GetToken returned unparseable response: " + response);
            }

            if (!getTokenResult.Success) {
                string opMessage = getTokenResult.Message ?? "AuthService/GetToken returned success:false without message";
                // A consent refusal is reported apart from a technical failure.
                if (!string.IsNullOrEmpty(getTokenResult.Message)
                    && getTokenResult.Message.IndexOf(ConsentRefusalMarker, StringComparison.OrdinalIgnoreCase) >= 0) {
                    return DiscoveryResult.Error(GetMeBackDiscoveryStatus.ConsentRefused, opMessage);
                }
                return DiscoveryResult.Error(GetMeBackDiscoveryStatus.DiscoveryFailed, opMessage);
            }

            if (string.IsNullOrWhiteSpace(getTokenResult.ApiKey)) {
                return DiscoveryResult.Error(GetMeBackDiscoveryStatus.DiscoveryFailed,
                    "AuthService/GetToken returned success:true but apiKey is missing");
            }

            if (string.IsNullOrWhiteSpace(getTokenResult.Url)) {
                return DiscoveryResult.Error(GetMeBackDiscoveryStatus.DiscoveryFailed,
                    "AuthService/GetToken returned success:true but url is missing");
            }

            return DiscoveryResult.Success(getTokenResult.ApiKey, getTokenResult.Url, getTokenResult.BranchId ?? "");
        }

        // Silently no-ops when:
        //   — order has no phone in Reserve.Client.Phones[0]
        //   — we've already attempted a Checkin for this order Id (de-dup via ConcurrentDictionary)
        //
        // Otherwise the Checkin is launched on a background thread, not inline.
        // Returned Task is informational — callers may ignore it.
        public Task TryCheckinAsync(IOrder order)
        {
            string phone = order.Reserve?.Client?.Phones?.FirstOrDefault()?.Value;
            if (string.IsNullOrWhiteSpace(phone)) {
                return Task.CompletedTask;
            }

            if (!attempted.TryAdd(order.Id, 0)) {
                return Task.CompletedTask;
            }

            Guid orderId = order.Id;
            return Task.Run(() => DoCheckin(orderId));
        }

        // Clean up our de-dup dictionary when the order is closed.
        // Safe to call for orders we never attempted on.
        public void OnOrderClosed(Guid orderId)
        {
            attempted.TryRemove(orderId, out _);
        }

        // Background Checkin flow. Re-fetches the order at each iteration via
        // TryGetOrderById. If the order no longer exists we bail silently.
        //
        // Waits CheckinLockRetryDelay before each of up to MaxLockRetries + 1
        // attempts; only an order lock leads to another attempt.
        private void DoCheckin(Guid orderId)
        {
            try
            {
                for (int attempt = 0; attempt <= MaxLockRetries; attempt++)
                {
                    Sleep(CheckinLockRetryDelay);
                    if (TryCheckinOnce(orderId)) {
                        return;
                    }
                    if (attempt < MaxLockRetries) {
                        Logger.LogDebug($"GetMeBack Checkin for order {orderId} hit order lock " +
                            $"(attempt {attempt + 1}/{MaxLockRetries + 1}), retrying in " +
                            $"{CheckinLockRetryDelay.TotalSeconds:F0}s");
                    }
                }
                Logger.LogWarn($"GetMeBack Checkin for order {orderId} still locked after " +
                    $"{MaxLockRetries + 1} attempts");
            }
            catch (Exception ex)
            {
                Logger.LogError($"GetMeBack Checkin failed for order {orderId}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        // Single Checkin attempt. Returns:
        //   true  — decisive outcome: success / no-loyalty-account / hard error /
        //           order no longer exists. Caller stops retrying.
        //   false — transient order-lock; caller schedules another attempt.
        private bool TryCheckinOnce(Guid orderId)
        {
            IOrder order = TryGetOrderById(orderId);
            if (order == null) {
                Logger.LogWarn($"GetMeBack Checkin skipped: order {orderId} no longer exists in iiko");
                return true;
            }

            string phone = order.Reserve?.Client?.Phones?.FirstOrDefault()?.Value;
            if (string.IsNullOrWhiteSpace(phone)) {
                return true;
            }

            string request = JsonConvert.SerializeObject(new {
                phone = phone.TrimStart('+'),
                orderId = orderId.ToString(),
            });

            Logger.LogDebug($"Calling GetMeBack Checkin for order {orderId} with phone {phone}");

            string response = CallExternalOperation(
                GetMeBackPluginModuleId,
                CheckinServiceName,
                CheckinOperationName,
                request);

            if (string.IsNullOrWhiteSpace(response)) {
                Logger.LogWarn($"GetMeBack Checkin for order {orderId} returned empty response");
                return true;
            }

            CheckinResult checkinResult = JsonConvert.DeserializeObject<CheckinResult>(response);
            if (checkinResult == null) {
                Logger.LogWarn($"GetMeBack Checkin for order {orderId} returned unparseable response: {response}");
                return true;
            }

            if (checkinResult.Success) {
                Logger.LogInfo($"GetMeBack Checkin success for order {orderId}: clientId={checkinResult.ClientId}, balance={checkinResult.Balance}");
                return true;
            }

            if (GuestNotFoundErrorCode.Equals(checkinResult.ErrorCode, StringComparison.Ordinal)) {
                Logger.LogDebug(
                    $"GetMeBack Checkin: no loyalty account for " +
                    $"order {orderId}: {checkinResult.Message}");
                return true;
            }

            // An order lock is the only failure we retry on: wait for the edit
            // session to release and try again.
            if (IsOrderLocked(checkinResult.Message)) {
                return false;
            }

            Logger.LogWarn($"GetMeBack Checkin refused for order {orderId}: errorCode={checkinResult.ErrorCode}, message={checkinResult.Message}");
            return true;
        }

        // Returns true if the message identifies an order lock.
        // Wrapped in a helper so the call site reads as a semantic decision rather
        // than a raw string comparison.
        private static bool IsOrderLocked(string message)
        {
            return !string.IsNullOrEmpty(message)
                && message.IndexOf(OrderLockedMarker, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private readonly ConcurrentDictionary<Guid, byte> attempted = new ConcurrentDictionary<Guid, byte>();

        // Injection points for the retry/async flow. Defaults route to the real
        // iikoFront APIs.
        public Func<Guid, IOrder> TryGetOrderById { get; set; }
            = id => PluginContext.Operations.TryGetOrderById(id);
        public Func<int, string, string, string, string> CallExternalOperation { get; set; }
            = (moduleId, service, op, req) => PluginContext.Operations.CallExternalOperation<string, string>(moduleId, service, op, req);
        public Func<IReadOnlyList<(int ModuleId, string ServiceName, string OperationName)>> GetExternalOperations { get; set; }
            = () => PluginContext.Operations.GetExternalOperations();
        public IPluginLogger Logger { get; set; } = NullLogger.Instance;
        public TimeSpan CheckinLockRetryDelay { get; set; } = TimeSpan.FromSeconds(1);
        public Action<TimeSpan> Sleep { get; set; } = d => System.Threading.Thread.Sleep(d);

        public class DiscoveryResult
        {
            public GetMeBackDiscoveryStatus Status { get; }
            public string ApiKey { get; }
            public string Url { get; }
            public string BranchId { get; }
            public string ErrorMessage { get; }

            private DiscoveryResult(GetMeBackDiscoveryStatus status, string apiKey, string url,
                string branchId, string errorMessage)
            {
                Status = status;
                ApiKey = apiKey;
                Url = url;
                BranchId = branchId;
                ErrorMessage = errorMessage;
            }

            public static DiscoveryResult Success(string apiKey, string url, string branchId)
            {
                return new DiscoveryResult(GetMeBackDiscoveryStatus.Ok, apiKey, url, branchId, "");
            }

            public static DiscoveryResult Error(GetMeBackDiscoveryStatus status, string errorMessage)
            {
                return new DiscoveryResult(status, "", "", "", errorMessage);
            }
        }

        private class GetTokenResult
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonProperty("apiKey")]
            public string ApiKey { get; set; }

            [JsonProperty("url")]
            public string Url { get; set; }

            [JsonProperty("branchId")]
            public string BranchId { get; set; }
        }

        private class CheckinResult
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonProperty("errorCode")]
            public string ErrorCode { get; set; }

            [JsonProperty("clientName")]
            public string ClientName { get; set; }

            [JsonProperty("clientPhone")]
            public string ClientPhone { get; set; }

            [JsonProperty("balance")]
            public decimal Balance { get; set; }

            [JsonProperty("clientId")]
            public int ClientId { get; set; }
        }
    }
}
