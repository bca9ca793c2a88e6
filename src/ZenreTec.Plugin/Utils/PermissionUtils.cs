using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;

namespace ZenreTec.Plugin.Utils
{
    /// <summary>
    /// One cheap operation used to check a permission.
    /// </summary>
    public sealed class PermissionProbe
    {
        public PermissionProbe(string name, System.Action action)
        {
            Name = name;
            Action = action;
        }

        /// <summary>Human readable API name, used in logs only.</summary>
        public string Name { get; }

        public System.Action Action { get; }
    }

    /// <summary>
    /// Names and codes of the permissions that the probes reported as missing.
    /// </summary>
    public sealed class PermissionProbeResult
    {
        public PermissionProbeResult(IReadOnlyList<string> localNames, IReadOnlyList<string> codes)
        {
            LocalNames = localNames;
            Codes = codes;
        }

        public bool IsSatisfied
        {
            get { return LocalNames.Count == 0 && Codes.Count == 0; }
        }

        public IReadOnlyList<string> LocalNames { get; }

        public IReadOnlyList<string> Codes { get; }
    }

    /// <summary>
    /// Turns an iiko PermissionDeniedException into a user message.
    /// </summary>
    public static class PermissionUtils
    {
        public const string InsufficientPermissionsMessage =
            "Плагин ZenreTec работает некорректно: сотруднику ZenreTec, от имени "
            + "которого он запущен, не хватает прав в iiko. Назначьте ему "
            + "должность «Системный администратор» в iiko Office, раздел "
            + "«Сотрудники → Права доступа».";

        /// <summary>
        /// Phone used for the guest directory probe.
        /// </summary>
        private const string ProbePhone = "+70000000000";

        public const string PermissionDeniedCode = "iiko_permission_denied";

        private static readonly IReadOnlyDictionary<string, string> OperationNames =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "createbooking", "Не удалось создать бронь" },
                { "cancelbooking", "Не удалось отменить бронь" },
                { "patchbooking", "Не удалось изменить бронь" },
                { "patchsettings", "Не удалось изменить настройки" },
                { "uploaddiagnosticdata", "Не удалось отправить диагностику" },
                { "discoverpremiumbonus", "Не удалось получить настройки Premium Bonus" },
                { "discovergetmeback", "Не удалось получить настройки GetMeBack" },
                { "discoverprimehill", "Не удалось получить настройки PRIME HILL" }
            };

        /// <summary>
        /// Russian name of the operation the user was trying to perform.
        /// </summary>
        public static string DescribeOperation(string actionKind)
        {
            string name;
            return actionKind != null && OperationNames.TryGetValue(actionKind, out name)
                ? name
                : "Не удалось выполнить операцию ZenreTec";
        }

        /// <summary>
        /// Unwraps a <see cref="PermissionDeniedException"/> out of the
        /// exception chain or null when there is none.
        /// </summary>
        public static PermissionDeniedException TryExtract(Exception exception)
        {
            if (exception is PermissionDeniedException denied)
                return denied;

            if (exception is AggregateException aggregate)
            {
                return aggregate.InnerExceptions
                    .Select(TryExtract)
                    .FirstOrDefault(found => found != null);
            }

            return exception != null ? TryExtract(exception.InnerException) : null;
        }

        /// <summary>
        /// Probes that reproduce the plugin's permission-gated iiko calls:
        /// guest lookup, reserve lookup and order lookup.
        /// </summary>
        public static IReadOnlyList<PermissionProbe> BuildPluginProbes(ICredentials credentials)
        {
            return new[]
            {
                new PermissionProbe(
                    "справочник гостей",
                    () => PluginContext.Operations.TryGetClientByPhone(ProbePhone, credentials)),
                new PermissionProbe(
                    "резервы",
                    () => PluginContext.Operations.TryGetReserveById(Guid.Empty)),
                new PermissionProbe(
                    "заказы",
                    () => PluginContext.Operations.TryGetOrderById(Guid.Empty))
            };
        }

        /// <summary>
        /// Logs a permission-denied failure and announces a user friendly
        /// message. Returns false when the exception has no permission info.
        /// </summary>
        public static bool ReportIfDenied(Exception exception, string actionKind)
        {
            var denied = TryExtract(exception);
            if (denied == null)
                return false;

            var operation = DescribeOperation(actionKind);
            LogUtils.LogError(
                operation + " denied by iiko. Codes: " + string.Join(", ", denied.Codes ?? Enumerable.Empty<string>())
                + ". Names: " + string.Join(", ", denied.LocalNames ?? Enumerable.Empty<string>())
                + ". Original: " + denied.Message);

            Announce(InsufficientPermissionsMessage, isError: true);
            return true;
        }

        /// <summary>
        /// Shows a message in the POS notification area and passes it on to
        /// <c>MessageUtils</c>.
        /// </summary>
        public static void Announce(string message, bool isError)
        {
            try
            {
                if (isError)
                    PluginContext.Operations.AddErrorMessage(message, "ZenreTec");
                else
                    PluginContext.Operations.AddWarningMessage(message, "ZenreTec");

                MessageUtils.ErrorMessage(PermissionDeniedCode, message);
            }
            catch (Exception error)
            {
                LogUtils.LogError($"Failed to announce permission message: {error.GetType()}: {error.Message}");
            }
        }

        /// <summary>
        /// Runs the probes and collects the permissions the probes reported as
        /// missing. Failures without permission info are skipped.
        /// </summary>
        public static PermissionProbeResult Run(IEnumerable<PermissionProbe> probes)
        {
            var deniedNames = new List<string>();
            var codes = new List<string>();

            foreach (var probe in probes ?? Enumerable.Empty<PermissionProbe>())
            {
                try
                {
                    probe.Action();
                    LogUtils.LogDebug("Permission probe '" + probe.Name + "' passed");
                }
                catch (Exception exception)
                {
                    var denied = TryExtract(exception);
                    if (denied == null)
                    {
                        LogUtils.LogWarn($"Permission probe '{probe.Name}' inconclusive, "
                            + $"skipped: {exception.GetType()}: {exception.Message}");
                        continue;
                    }

                    deniedNames.AddRange(denied.LocalNames ?? Enumerable.Empty<string>());
                    codes.AddRange(denied.Codes ?? Enumerable.Empty<string>());

                    LogUtils.LogWarn(
                        "Permission probe '" + probe.Name + "' denied. Codes: "
                        + string.Join(", ", denied.Codes ?? Enumerable.Empty<string>())
                        + ". Names: " + string.Join(", ", denied.LocalNames ?? Enumerable.Empty<string>()));
                }
            }

            return new PermissionProbeResult(Clean(deniedNames), Clean(codes));
        }

        private static IReadOnlyList<string> Clean(IEnumerable<string> values)
        {
            return values
                ?.Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<string>();
        }
    }
}
