// Stand-in for iikoFront's plugin API (Resto.Front.Api): only what the ZenreTec plugin calls.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Data.Orders
{
    /// <summary>An order an edit session can change: an existing one or one created in the session.</summary>
    public interface IOrderStub : IEntity
    {
    }

    public interface INewOrderStub : IOrderStub
    {
    }

    public interface IOrder : IOrderStub, IVersionedEntity
    {
        OrderStatus Status { get; }
        decimal FullSum { get; }
        decimal ResultSum { get; }
        int EstimatedGuestsCount { get; }
        bool IsBanquetOrder { get; }
        DateTime OpenTime { get; }
        DateTime? BillTime { get; }
        DateTime? CloseTime { get; }
        IReadOnlyList<ITable> Tables { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<Guid> CustomerIds { get; }
        IReserve Reserve { get; }
        Guid? GroupOrderId { get; }
        Guid? ParentOrderId { get; }
        IUser Waiter { get; }
        IUser Cashier { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        IUser Courier { get; }
    }

    /// <summary>Ordered from first to last stage.</summary>
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public interface IOrderItem : IEntity
    {
    }

    public interface IOrderProductItem : IOrderItem
    {
        OrderItemStatus Status { get; }
        IProduct Product { get; }
        decimal Amount { get; }
        decimal Price { get; }
        decimal Cost { get; }
        decimal ResultSum { get; }
        bool Deleted { get; }
        DateTime? CookingStartTime { get; }
        DateTime? CookingFinishTime { get; }
        TimeSpan? CookingTime { get; }
        DateTime? ServeTime { get; }
        IOrderItemComment Comment { get; }
        IOrderGuestItem Guest { get; }
        IUser Waiter { get; }
    }

    public enum OrderItemStatus
    {
        Cooking,
        Ready,
        Delivered,
        Printed,
        Changed
    }

    public interface IOrderItemComment
    {
        string Comment { get; }
    }

    public interface IOrderGuestItem : IEntity
    {
        string Name { get; }
    }

    public interface IPriceCategory : IEntity
    {
        string Name { get; }
        bool Deleted { get; }
    }
}
