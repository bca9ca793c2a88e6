// Stand-in for iikoFront: the in-memory host behind PluginContext — its setup, revisions, notifications, log and the cashier's acts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Exceptions;

namespace Resto.Front.Api.Host
{
    public partial class FrontHost : INotificationService, ILog, IIntegrationService
    {
        private readonly object _lock = new object();
        private readonly List<Versioned> _touched = new List<Versioned>();
        private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly Subject<EntityChangedEventArgs<IReserve>> _reserveChanged = new Subject<EntityChangedEventArgs<IReserve>>();
        private readonly Subscribers<Func<Guid, BillCheque>> _billHandlers = new Subscribers<Func<Guid, BillCheque>>();
        private readonly Subscribers<Func<Guid, CashCheque>> _cashHandlers = new Subscribers<Func<Guid, CashCheque>>();
        private readonly string _configsDirectory;

        /// <summary>The host the entities resolve their references in: the one set up last.</summary>
        public static FrontHost Current { get; private set; }

        public FrontData Data { get; }

        /// <summary>The global revision: raised by every change.</summary>
        public int Revision { get; private set; }

        private FrontHost(FrontData data, string configsDirectory)
        {
            Data = data;
            _configsDirectory = Directory.CreateDirectory(configsDirectory).FullName;
            Revision = 1;
            data.Orders.ForEach(o => o.Revision = Revision);
            data.Reserves.ForEach(r => r.Revision = Revision);
            foreach (var element in data.Sections.Where(s => s.Schema != null).SelectMany(s => s.Schema.Tables))
                element.Table = Tables(new[] { element.TableId }).FirstOrDefault();
        }

        /// <summary>Loads the data file and sets the host up behind <see cref="PluginContext"/>.</summary>
        public static FrontHost Load(string dataJsonPath, string configsDirectory) =>
            FromJson(File.ReadAllText(dataJsonPath), configsDirectory);

        public static FrontHost FromJson(string dataJson, string configsDirectory)
        {
            var host = new FrontHost(JsonConvert.DeserializeObject<FrontData>(dataJson), configsDirectory);
            Current = host;
            PluginContext.Initialize(host, host, host, host);
            return host;
        }

        // ------------------------------------------------------------ changes: revision, then notifications

        /// <summary>Applies a change under the lock; what it touched gets the new revision, then the notifications go out.</summary>
        internal void Change(Action apply)
        {
            List<Versioned> touched;
            lock (_lock)
            {
                try
                {
                    apply();
                }
                finally
                {
                    touched = _touched.ToList();
                    _touched.Clear();
                    if (touched.Count > 0) Revision++;
                    touched.ForEach(e => e.Revision = Revision);
                }
            }

            foreach (var order in touched.OfType<Order>())
                _orderChanged.Raise(new EntityChangedEventArgs<IOrder>(order));
            foreach (var reserve in touched.OfType<Reserve>())
                _reserveChanged.Raise(new EntityChangedEventArgs<IReserve>(reserve));
        }

        internal T Touch<T>(T entity) where T : Versioned
        {
            if (!_touched.Contains(entity)) _touched.Add(entity);
            return entity;
        }

        internal T Find<T>(List<T> list, Guid? id) where T : Entity
        {
            lock (_lock) return list.FirstOrDefault(e => e.Id == id);
        }

        internal Order OrderOf(Guid id) => Find(Data.Orders, id) ?? throw new InvalidOperationException($"Order {id} not found");

        internal Reserve ReserveOf(Guid id) => Find(Data.Reserves, id) ?? throw new InvalidOperationException($"Reserve {id} not found");

        internal IReadOnlyList<ITable> Tables(IEnumerable<Guid> ids) =>
            ids.Select(id => Data.Sections.SelectMany(s => s.Tables).FirstOrDefault(t => t.Id == id)).Where(t => t != null).ToList();

        internal Guest Guest(Guid? id)
        {
            lock (_lock) return id == null ? null : Data.Orders.SelectMany(o => o.Guests).FirstOrDefault(g => g.Id == id);
        }

        /// <summary>Throws what iikoFront throws when the data file denies the operation.</summary>
        internal void Check([CallerMemberName] string operation = null)
        {
            if (Data.DeniedOperations.TryGetValue(operation, out var denial))
                throw new PermissionDeniedException($"Permission denied: {operation}", denial.Codes, denial.LocalNames);
        }

        // ------------------------------------------------------------ INotificationService

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;
        public IObservable<EntityChangedEventArgs<IReserve>> ReserveChanged => _reserveChanged;
        public IDisposable SubscribeOnBillChequePrinting(Func<Guid, BillCheque> handler) => _billHandlers.Add(handler);
        public IDisposable SubscribeOnCashChequePrinting(Func<Guid, CashCheque> handler) => _cashHandlers.Add(handler);

        // ------------------------------------------------------------ ILog, IIntegrationService, messages to the cashier

        public void Info(string message) => Print("log info", message);
        public void Warn(string message) => Print("log warn", message);
        public void Error(string message) => Print("log error", message);
        public string GetConfigsDirectoryPath() => _configsDirectory;

        /// <summary>What the cashier was shown (errors and warnings), in order.</summary>
        public List<string> Shown { get; } = new List<string>();

        /// <summary>The calls of other plugins' external operations: "service/operation request".</summary>
        public List<string> ExternalCalls { get; } = new List<string>();

        private void Show(string prefix, string message)
        {
            lock (Shown) Shown.Add(message);
            Print(prefix, message);
        }

        private static void Print(string prefix, string message) =>
            Console.WriteLine($"[{prefix}] {message?.Replace("\r", "").Replace("\n", " | ")}");

        // ------------------------------------------------------------ the cashier's acts

        /// <summary>A new order on the table; bound to the reserve when given (the guests came).</summary>
        public IOrder OpenOrder(int tableNumber, Guid? reserveId = null)
        {
            var table = Data.Sections.SelectMany(s => s.Tables).FirstOrDefault(t => t.Number == tableNumber)
                        ?? throw new InvalidOperationException($"No table {tableNumber}");
            var order = new Order { Id = Guid.NewGuid(), TableIds = { table.Id }, WaiterId = Data.CurrentUserId, CashierId = Data.CurrentUserId };
            Change(() =>
            {
                if (reserveId != null)
                {
                    var reserve = Touch(ReserveOf(reserveId.Value));
                    reserve.OrderId = order.Id;
                    reserve.Status = ReserveStatus.Started;
                    reserve.GuestsComingTime = reserve.GuestsComingTime ?? DateTime.Now;
                    order.ReserveId = reserve.Id;
                    order.EstimatedGuestsCount = reserve.GuestsCount;
                    if (reserve.ClientId != null) order.CustomerIds.Add(reserve.ClientId.Value);
                }
                Data.Orders.Add(Touch(order));
            });
            return order;
        }

        public void Bill(Guid orderId) => ChangeOrder(orderId, o =>
        {
            o.Status = OrderStatus.Bill;
            o.BillTime = DateTime.Now;
        });

        public void Close(Guid orderId) => ChangeOrder(orderId, o =>
        {
            o.Status = OrderStatus.Closed;
            o.CloseTime = DateTime.Now;
        });

        public void DeleteOrder(Guid orderId) => ChangeOrder(orderId, o => o.Status = OrderStatus.Deleted);

        /// <summary>The guests of the reserve came: the reserve is started (the plugin maps Started to GuestsComing).</summary>
        public void Arrive(Guid reserveId) => Change(() =>
        {
            var reserve = Touch(ReserveOf(reserveId));
            reserve.GuestsComingTime = DateTime.Now;
            reserve.Status = ReserveStatus.Started;
        });

        public IOrder AddOrder(Order order)
        {
            Change(() => Data.Orders.Add(Touch(order)));
            return order;
        }

        /// <summary>A new order with the same items (same ids) whose parent is the given order.</summary>
        public IOrder SplitOrder(Guid orderId)
        {
            var parent = OrderOf(orderId);
            return AddOrder(new Order
            {
                Id = Guid.NewGuid(), ParentOrderId = parent.Id, TableIds = parent.TableIds.ToList(), Items = parent.Items.ToList(),
                WaiterId = parent.WaiterId, CashierId = parent.CashierId, EstimatedGuestsCount = parent.EstimatedGuestsCount
            });
        }

        /// <summary>Prints the bill: the parts the subscribed plugins add after its footer.</summary>
        public IReadOnlyList<XElement> PrintBill(Guid orderId) =>
            _billHandlers.Snapshot().Select(h => h(orderId)?.AfterFooter).Where(x => x != null).ToList();

        /// <summary>Prints the cash cheque: the parts the subscribed plugins add after it.</summary>
        public IReadOnlyList<XElement> PrintCash(Guid orderId) =>
            _cashHandlers.Snapshot().Select(h => h(orderId)?.AfterCheque).Where(x => x != null).ToList();

        private void ChangeOrder(Guid orderId, Action<Order> change) =>
            Change(() => change(Touch(OrderOf(orderId))));

        /// <summary>The subscribers of one kind: cheque handlers, or (below) the observers of a notification.</summary>
        private class Subscribers<T>
        {
            private readonly List<T> _subscribers = new List<T>();

            public IDisposable Add(T subscriber)
            {
                lock (_subscribers) _subscribers.Add(subscriber);
                return new Unsubscriber(() => { lock (_subscribers) _subscribers.Remove(subscriber); });
            }

            public List<T> Snapshot()
            {
                lock (_subscribers) return _subscribers.ToList();
            }
        }

        private sealed class Subject<T> : Subscribers<IObserver<T>>, IObservable<T>
        {
            public IDisposable Subscribe(IObserver<T> observer) => Add(observer);
            public void Raise(T value) => Snapshot().ForEach(o => o.OnNext(value));
        }

        private sealed class Unsubscriber : IDisposable
        {
            private readonly Action _dispose;
            public Unsubscriber(Action dispose) => _dispose = dispose;
            public void Dispose() => _dispose();
        }
    }
}
