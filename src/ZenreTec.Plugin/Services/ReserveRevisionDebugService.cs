/*
 * Polls the front's changed-reserves feed from a persisted revision and writes each changed
 * reserve to the log, without acting on it. ReserveRevisionDebugStateStore mirrors the orders
 * state store with its own file and holds the revision to ask from next. Run repeats
 * LogChangedReserves every ReserveRevisionDebugPeriodSec seconds while the plugin can run. Each
 * pass reads the stored revision, fetches changes since it, logs them, and saves the new revision
 * only when it moved forward. Sleeps are chunked so a shutdown stops the loop within a few
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using ZenreTec.Plugin.Utils;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization.Sections;
using static Resto.Front.Api.PluginContext;

namespace ZenreTec.Plugin.Services
{
	public class ReserveRevisionDebugState
	{
		public int ReservesRevision { get; set; }

		public DateTime UpdatedAtUtc { get; set; }
	}

	public class ReserveRevisionDebugStateStore
	{
		private const string StateFileName = "reserve-revision-debug-state.json";
		private readonly string _path;

		public ReserveRevisionDebugStateStore()
			: this(GetDefaultStateFilePath())
		{
		}

		public ReserveRevisionDebugStateStore(string path)
		{
			_path = path ?? throw new ArgumentNullException(nameof(path));
		}

		public int ReadReservesRevision()
		{
			try
			{
				if (!File.Exists(_path))
					return 0;

				var state = JsonConvert.DeserializeObject<ReserveRevisionDebugState>(File.ReadAllText(_path));
				// As in the orders store, a null or negative stored revision restarts from 0, and
				// any read failure also gives 0.
				if (state?.ReservesRevision >= 0)
					return state.ReservesRevision;

				LogUtils.LogWarn($"Invalid reserve revision debug state in {_path}, starting from revision 0");
				return 0;
			}
			catch (Exception ex)
			{
				LogUtils.LogWarn($"Failed to read reserve revision debug state from {_path}: {ex.GetType().Name}: {ex.Message}");
				return 0;
			}
		}

		public void SaveReservesRevision(int revision)
		{
			if (revision < 0)
				throw new ArgumentOutOfRangeException(nameof(revision), "Revision must not be negative");

			var directoryPath = Path.GetDirectoryName(_path);
			if (!string.IsNullOrEmpty(directoryPath))
				Directory.CreateDirectory(directoryPath);

			var state = new ReserveRevisionDebugState
			{
				ReservesRevision = revision,
				UpdatedAtUtc = DateTime.UtcNow
			};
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

	public class ReserveRevisionDebugService
	{
		private static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(5);
		private static readonly TimeSpan ShutdownCheckPeriod = TimeSpan.FromSeconds(5);

		private readonly ReserveRevisionDebugStateStore _stateStore;
		private readonly Func<int, ChangedEntities<IReserve>> _getChangedReserves;

		public ReserveRevisionDebugService()
			: this(new ReserveRevisionDebugStateStore(), revision => Operations.GetChangedReserves(revision))
		{
		}

		public ReserveRevisionDebugService(
			ReserveRevisionDebugStateStore stateStore,
			Func<int, ChangedEntities<IReserve>> getChangedReserves)
		{
			_stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
			_getChangedReserves = getChangedReserves ?? throw new ArgumentNullException(nameof(getChangedReserves));
		}

		public void Run()
		{
			LogUtils.LogInfo("Reserve revision debug service start");
			// The period is re-read on every pass, so setting it to 0 or less ends the loop after
			// the current sleep. A value that is 0 from the start means the service never polls.
			while (ZenreTecPlugin.CanRun && ZenreTecPlugin.ReserveRevisionDebugPeriodSec > 0)
			{
				try
				{
					LogChangedReserves();
					SleepWhileCanRun(GetDebugPeriod());
				}
				catch (Exception ex)
				{
					LogUtils.LogInternalError(ex);
					LogUtils.LogError("Reserve revision debug service error: " +
						$"type {ex.GetType()}, message {ex.Message}, trace = {ex.StackTrace}");
					// After any failure, including a failed save, the stored revision is
					// unchanged, so the next attempt five minutes later logs the same changes
					// again.
					SleepWhileCanRun(RetryDelay);
				}
			}
			LogUtils.LogInfo("Reserve revision debug service end");
		}

		public int LogChangedReserves()
		{
			var revision = _stateStore.ReadReservesRevision();
			LogUtils.LogInfo($"Reserve revision debug started: revision {revision}");

			var changed = _getChangedReserves(revision);
			// A null result keeps revisionTo equal to the stored revision, so nothing is logged
			// per item and nothing is saved.
			var revisionTo = changed?.RevisionTo ?? revision;
			// Example: stored 10, RevisionTo 7. The stored revision is reset to 0 and 0 is
			// returned, so the next pass fetches changes from revision 0.
			if (revisionTo < revision)
			{
				LogUtils.LogWarn("Reserve revision moved backwards: " +
					$"{revision} -> {revisionTo}. Resetting stored revision to 0");
				_stateStore.SaveReservesRevision(0);
				return 0;
			}

			var entities = changed?.Entities?.ToList() ?? new List<ChangedEntity<IReserve>>();
			LogUtils.LogInfo("Reserve revision debug changed reserves: " +
				$"count {entities.Count}, revision {revision} -> {revisionTo}");
			foreach (var changedEntity in entities)
			{
				LogUtils.LogInfo($"Reserve revision debug item: {DescribeReserve(changedEntity)}");
			}

			// Example: stored 10, RevisionTo 14 with 3 entities logs 3 item lines, saves 14 and
			// returns 3. An unchanged revision leaves the file untouched.
			if (revisionTo > revision)
			{
				_stateStore.SaveReservesRevision(revisionTo);
				LogUtils.LogInfo($"Reserve revision debug revision saved: {revision} -> {revisionTo}");
			}

			return entities.Count;
		}

		/// <summary>
		/// Builds one log line. A null entity gives only the id, and missing tables or a missing
		/// order print none. The start time uses the round-trip O format.
		/// </summary>
		private static string DescribeReserve(ChangedEntity<IReserve> changedEntity)
		{
			var reserve = changedEntity.Entity;
			if (reserve == null)
				return $"id {changedEntity.Id}, entity null";

			var order = reserve.Order;
			var tables = reserve.Tables == null
				? "none"
				: string.Join(",", reserve.Tables.Select((ITable table) => table.Number));
			return $"id {changedEntity.Id}, reserveId {reserve.Id}, externalId {reserve.ExternalId}, " +
				$"status {reserve.Status}, start {reserve.EstimatedStartTime:O}, guests {reserve.GuestsCount}, " +
				$"tables [{tables}], orderId {order?.Id.ToString() ?? "none"}, " +
				$"orderStatus {order?.Status.ToString() ?? "none"}, banquet {reserve.IsBanquet}";
		}

		private static TimeSpan GetDebugPeriod()
		{
			return TimeSpan.FromSeconds(ZenreTecPlugin.ReserveRevisionDebugPeriodSec);
		}

		/// <summary>
		/// Sleeps in chunks of at most five seconds and re-checks CanRun between them. A 12-second
		/// delay sleeps 5, 5 and 2 seconds, and it returns early once CanRun turns false.
		/// </summary>
		private static void SleepWhileCanRun(TimeSpan delay)
		{
			var finishTime = DateTime.UtcNow.Add(delay);
			while (ZenreTecPlugin.CanRun && DateTime.UtcNow < finishTime)
			{
				var sleepTime = finishTime - DateTime.UtcNow;
				var chunkTime = sleepTime < ShutdownCheckPeriod ? sleepTime : ShutdownCheckPeriod;
				// Guards the last chunk when the clock has already passed finishTime between the
				// loop test and the subtraction.
				if (chunkTime <= TimeSpan.Zero)
					return;
				Thread.Sleep(chunkTime);
			}
		}
	}
}
