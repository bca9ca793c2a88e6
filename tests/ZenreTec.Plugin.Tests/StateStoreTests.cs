using System;
using System.IO;
using Xunit;
using ZenreTec.Plugin.Services;

namespace ZenreTec.Plugin.Tests
{
    public class StateStoreTests
    {
        public static TheoryData<string> Stores => new TheoryData<string> { "reconciliation", "reserve-debug" };

        private static (Func<int> read, Action<int> save) Store(string kind, string path)
        {
            if (kind == "reconciliation")
            {
                var store = new OrderPaymentStageItemsReconciliationStateStore(path);
                return (store.ReadOrdersRevision, store.SaveOrdersRevision);
            }

            var debug = new ReserveRevisionDebugStateStore(path);
            return (debug.ReadReservesRevision, debug.SaveReservesRevision);
        }

        [Theory]
        [MemberData(nameof(Stores))]
        public void Reads_zero_for_missing_or_invalid_state_and_reads_back_what_was_saved(string kind)
        {
            var dir = Path.Combine(Path.GetTempPath(), "zt-state-" + Guid.NewGuid().ToString("N"));
            var path = Path.Combine(dir, "state.json");
            var (read, save) = Store(kind, path);

            Assert.Equal(0, read());

            save(42);
            save(43);
            Assert.Equal(43, read());
            Assert.False(File.Exists(path + ".tmp"));

            File.WriteAllText(path, "{\"OrdersRevision\":-5,\"ReservesRevision\":-5}");
            Assert.Equal(0, read());
            File.WriteAllText(path, "not json");
            Assert.Equal(0, read());

            Assert.Throws<ArgumentOutOfRangeException>(() => save(-1));
            Directory.Delete(dir, true);
        }
    }
}
