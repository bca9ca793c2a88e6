// Stand-in for iikoFront's plugin API (Resto.Front.Api): only what the ZenreTec plugin calls.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;

namespace Resto.Front.Api.Data.Brd
{
    /// <summary>A reserve an edit session can change: an existing one or one created in the session.</summary>
    public interface IReserveStub : IEntity
    {
    }

    public interface INewReserveStub : IReserveStub
    {
    }

    public interface IReserve : IReserveStub, IVersionedEntity
    {
        Guid ExternalId { get; }
        ReserveStatus Status { get; }
        ReserveCancelReason? CancelReason { get; }
        DateTime EstimatedStartTime { get; }
        TimeSpan Duration { get; }
        DateTime? GuestsComingTime { get; }
        int GuestsCount { get; }
        bool IsBanquet { get; }
        string Comment { get; }
        IClient Client { get; }
        IReadOnlyList<ITable> Tables { get; }
        IOrder Order { get; }
    }

    public enum ReserveStatus
    {
        New,
        Started,
        Closed,
        Canceled,
        Deleted
    }

    public enum ReserveCancelReason
    {
        ClientNotAppeared,
        ClientRefused,
        SiteSide
    }

    /// <summary>A client an edit session can change: an existing one or one created in the session.</summary>
    public interface IClientStub : IEntity
    {
    }

    public interface INewClientStub : IClientStub
    {
    }

    public interface IClient : IClientStub
    {
        string Name { get; }
        string Surname { get; }
        IReadOnlyList<IPhone> Phones { get; }
    }

    public interface IPhone
    {
        string Value { get; }
    }

    public class PhoneDto
    {
        public string PhoneValue { get; set; }
        public bool IsMain { get; set; }
    }
}
