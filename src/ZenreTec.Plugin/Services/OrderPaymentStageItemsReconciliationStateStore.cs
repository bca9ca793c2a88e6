/*
 * Persists the last reconciled orders revision as a small JSON file. By default the file sits
 * beside the plugin config file, or in the front's configs directory when no config path is set.
 * ReadOrdersRevision never throws: a missing file, unreadable JSON or a negative revision all
 * yield 0, and the last two are also counted and logged. SaveOrdersRevision writes a temp file and
 * swaps it in.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using ZenreTec.Plugin.Telemetry;
using ZenreTec.Plugin.Utils;
using static Resto.Front.Api.PluginContext;

namespace ZenreTec.Plugin.Services
{
	public class OrderPaymentStageItemsReconciliationState
	{
		public int OrdersRevision { get; set; }

		public DateTime UpdatedAtUtc { get; set; }
	}

	public class OrderPaymentStageItemsReconciliationStateStore
	{
		private const string StateFileName = "order-payment-stage-items-reconciliation-state.json";
		private readonly string _path;

		public OrderPaymentStageItemsReconciliationStateStore()
			: this(GetDefaultStateFilePath())
		{
		}

		public OrderPaymentStageItemsReconciliationStateStore(string path)
		{
			_path = path ?? throw new ArgumentNullException(nameof(path));
		}

		public int ReadOrdersRevision()
		{
			try
			{
				if (!File.Exists(_path))
					return 0;

				var state = JsonConvert.DeserializeObject<OrderPaymentStageItemsReconciliationState>(
					File.ReadAllText(_path));
				// A null state makes the lifted comparison false, so it falls into the invalid
				// branch just as a revision of -1 would.
				if (state?.OrdersRevision >= 0)
					return state.OrdersRevision;

				PluginTelemetry.Count("item_reconciliation_error", "type", "invalid_state");
				LogUtils.LogWarn($"Invalid order payment-stage items reconciliation state in {_path}, starting from revision 0");
				return 0;
			}
			catch (Exception ex)
			{
				PluginTelemetry.Count("item_reconciliation_error", "type", "state_read");
				LogUtils.LogWarn("Failed to read order payment-stage items reconciliation state from " +
					$"{_path}: {ex.GetType().Name}: {ex.Message}");
				return 0;
			}
		}

		public void SaveOrdersRevision(int revision)
		{
			// Negative revisions are refused here, so every saved value passes the >= 0 check on
			// read.
			if (revision < 0)
				throw new ArgumentOutOfRangeException(nameof(revision), "Revision must not be negative");

			var directoryPath = Path.GetDirectoryName(_path);
			if (!string.IsNullOrEmpty(directoryPath))
				Directory.CreateDirectory(directoryPath);

			var state = new OrderPaymentStageItemsReconciliationState
			{
				OrdersRevision = revision,
				UpdatedAtUtc = DateTime.UtcNow
			};
			// The JSON is written in full to a side file first, and File.Replace or File.Move then
			// puts it at _path, so the state file is swapped whole rather than rewritten in place.
			var tempPath = _path + ".tmp";
			File.WriteAllText(tempPath, JsonConvert.SerializeObject(state, Formatting.Indented));

			if (File.Exists(_path))
				File.Replace(tempPath, _path, null);
			else
				File.Move(tempPath, _path);
		}

		private static string GetDefaultStateFilePath()
		{
			var configDirectoryPath = string.IsNullOrEmpty(ZenreTecPlugin.PluginConfigFilePath)
				? null
				: Path.GetDirectoryName(ZenreTecPlugin.PluginConfigFilePath);
			if (string.IsNullOrEmpty(configDirectoryPath))
				configDirectoryPath = Integration.GetConfigsDirectoryPath();

			return Path.Combine(configDirectoryPath, StateFileName);
		}
	}
}
