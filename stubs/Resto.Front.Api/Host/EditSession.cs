// Stand-in for iikoFront: an edit session records the changes; SubmitChanges applies them all at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;

namespace Resto.Front.Api.Host
{
    internal sealed class EditSession : IEditSession
    {
        private readonly FrontHost _host;

        public EditSession(FrontHost host) => _host = host;

        /// <summary>Applied in order, under the host's lock; entities are looked up by id when applied.</summary>
        public List<Action> Changes { get; } = new List<Action>();

        public INewClientStub CreateClient(Guid id, string name, List<PhoneDto> phones, DateTime dateCreated)
        {
            var client = new Client { Id = id, Name = name, Phones = Phones(phones) };
            Record(() => _host.Data.Clients.Add(client));
            return client;
        }

        public void ChangeClientName(string name, IClientStub client) => ChangeClient(client, c => c.Name = name);

        public void ChangeClientPhones(List<PhoneDto> phones, IClientStub client) => ChangeClient(client, c => c.Phones = Phones(phones));

        public INewReserveStub CreateReserve(DateTime estimatedStartTime, IClientStub client, IEnumerable<ITable> tables, Guid externalId)
        {
            var reserve = new Reserve
            {
                Id = Guid.NewGuid(), EstimatedStartTime = estimatedStartTime, ClientId = client?.Id,
                TableIds = tables.Select(t => t.Id).ToList(), ExternalId = externalId
            };
            Record(() => _host.Data.Reserves.Add(_host.Touch(reserve)));
            return reserve;
        }

        public void ChangeReserveEstimatedStartTime(DateTime estimatedStartTime, IReserveStub reserve) =>
            ChangeReserve(reserve, r => r.EstimatedStartTime = estimatedStartTime);

        public void ChangeReserveDuration(TimeSpan duration, IReserveStub reserve) => ChangeReserve(reserve, r => r.Duration = duration);

        public void ChangeReserveGuestsCount(int guestsCount, IReserveStub reserve) => ChangeReserve(reserve, r => r.GuestsCount = guestsCount);

        public void ChangeReserveComment(string comment, IReserveStub reserve) => ChangeReserve(reserve, r => r.Comment = comment);

        public void ChangeReserveTables(IEnumerable<ITable> tables, IReserveStub reserve)
        {
            var ids = tables.Select(t => t.Id).ToList();
            ChangeReserve(reserve, r => r.TableIds = ids);
        }

        /// <summary>The reserve becomes a banquet with this order.</summary>
        public void BindReserveToOrder(IReserveStub reserve, IOrderStub order) => Record(() =>
        {
            var r = _host.Touch(_host.ReserveOf(reserve.Id));
            var o = _host.Touch(_host.OrderOf(order.Id));
            r.OrderId = o.Id;
            r.IsBanquet = true;
            o.ReserveId = r.Id;
            o.IsBanquetOrder = true;
        });

        public INewOrderStub CreateOrder(IEnumerable<ITable> tables, bool createClient)
        {
            var order = new Order { Id = Guid.NewGuid(), TableIds = tables.Select(t => t.Id).ToList(), CashierId = _host.Data.CurrentUserId };
            Record(() => _host.Data.Orders.Add(_host.Touch(order)));
            return order;
        }

        public void ChangeEstimatedOrderGuestsCount(int guestsCount, IOrderStub order) =>
            ChangeOrder(order, o => o.EstimatedGuestsCount = guestsCount);

        public void AddOrderGuest(string name, IOrderStub order) =>
            ChangeOrder(order, o => o.Guests.Add(new Guest { Id = Guid.NewGuid(), Name = name }));

        public void AddOrderExternalData(string key, string value, bool isPublic, IOrderStub order) =>
            ChangeOrder(order, o => o.ExternalData[key] = value);

        private void ChangeOrder(IOrderStub order, Action<Order> change, [CallerMemberName] string operation = null) =>
            Record(() => change(_host.Touch(_host.OrderOf(order.Id))), operation);

        private void ChangeReserve(IReserveStub reserve, Action<Reserve> change, [CallerMemberName] string operation = null) =>
            Record(() => change(_host.Touch(_host.ReserveOf(reserve.Id))), operation);

        /// <summary>A client's change shows in the reserves that name the client.</summary>
        private void ChangeClient(IClientStub client, Action<Client> change, [CallerMemberName] string operation = null) => Record(() =>
        {
            change(_host.Find(_host.Data.Clients, client.Id) ?? throw new InvalidOperationException($"Client {client.Id} not found"));
            _host.Data.Reserves.Where(r => r.ClientId == client.Id).ToList().ForEach(r => _host.Touch(r));
        }, operation);

        private void Record(Action change, [CallerMemberName] string operation = null)
        {
            _host.Check(operation);
            Changes.Add(change);
        }

        private static List<Phone> Phones(IEnumerable<PhoneDto> phones) =>
            phones.Select(p => new Phone { Value = p.PhoneValue }).ToList();
    }
}
