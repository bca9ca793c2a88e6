// Stand-in for iikoFront: its entities, plain classes loaded from the JSON data file (references by id).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Host
{
    /// <summary>Everything the in-memory iikoFront knows; the JSON data file deserializes into it.</summary>
    public class FrontData
    {
        public Named Terminal { get; set; }
        public Named Restaurant { get; set; }
        public TerminalsGroup TerminalsGroup { get; set; }
        public List<PriceCategory> PriceCategories { get; set; } = new List<PriceCategory>();
        public List<Section> Sections { get; set; } = new List<Section>();
        public List<Named> Roles { get; set; } = new List<Named>();
        public List<User> Users { get; set; } = new List<User>();
        /// <summary>The user logged in at the terminal: cashier and waiter of the orders the cashier opens.</summary>
        public Guid? CurrentUserId { get; set; }
        public List<ProductGroup> Groups { get; set; } = new List<ProductGroup>();
        public List<Product> Products { get; set; } = new List<Product>();
        public List<Scale> Scales { get; set; } = new List<Scale>();
        public List<AllergenGroup> AllergenGroups { get; set; } = new List<AllergenGroup>();
        public List<Client> Clients { get; set; } = new List<Client>();
        public List<Reserve> Reserves { get; set; } = new List<Reserve>();
        public List<Order> Orders { get; set; } = new List<Order>();
        public List<ExternalOperation> ExternalOperations { get; set; } = new List<ExternalOperation>();
        /// <summary>Operation name (an IOperationService or IEditSession member) → what denies it.</summary>
        public Dictionary<string, Denial> DeniedOperations { get; set; } = new Dictionary<string, Denial>();
    }

    public class ExternalOperation
    {
        public int ModuleId { get; set; }
        public string ServiceName { get; set; }
        public string OperationName { get; set; }
        /// <summary>The answer: a JSON value (handed out as JSON text when a string is asked for).</summary>
        public JToken Response { get; set; }
    }

    public class Denial
    {
        public List<string> Codes { get; set; } = new List<string>();
        public List<string> LocalNames { get; set; } = new List<string>();
    }

    public class Entity
    {
        public Guid Id { get; set; }
        internal static FrontHost H => FrontHost.Current;
    }

    /// <summary>Terminal, restaurant, role: an id and a name.</summary>
    public class Named : Entity, ITerminal, IRestaurant, IRole
    {
        public string Name { get; set; }
    }

    public class Versioned : Entity, IVersionedEntity
    {
        public int Revision { get; set; }
    }

    public class PriceCategory : Named, IPriceCategory
    {
        public bool Deleted { get; set; }
    }

    public class TerminalsGroup : Named, ITerminalsGroup
    {
        public Guid? PriceCategoryId { get; set; }
        public IPriceCategory PriceCategory => H.Data.PriceCategories.FirstOrDefault(c => c.Id == PriceCategoryId);
    }

    public class User : Named, IUser
    {
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string CellPhone { get; set; }
        public UserType Type { get; set; }
        public bool IsSessionOpen { get; set; }
        public bool Deleted { get; set; }
        public List<Guid> RoleIds { get; set; } = new List<Guid>();
        public IReadOnlyList<IRole> GetUserRoles() => H.Data.Roles.Where(r => RoleIds.Contains(r.Id)).ToList();
    }

    public class Table : Entity, ITable
    {
        public int Number { get; set; }
        public int SeatingCapacity { get; set; }
    }

    public class Section : Named, IRestaurantSection
    {
        public List<Table> Tables { get; set; } = new List<Table>();
        IReadOnlyList<ITable> IRestaurantSection.Tables => Tables;
        public ITerminalsGroup TerminalsGroup => H.Data.TerminalsGroup;
        public Guid? PriceCategoryId { get; set; }
        public IPriceCategory DefaultPriceCategory => H.Data.PriceCategories.FirstOrDefault(c => c.Id == PriceCategoryId);
        public Schema Schema { get; set; }
        public List<QuickMenuPage> QuickMenu { get; set; } = new List<QuickMenuPage>();
    }

    public class Schema : ISectionSchema
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public List<RestaurantSectionMark> Marks { get; set; } = new List<RestaurantSectionMark>();
        public List<RestaurantSectionImage> Images { get; set; } = new List<RestaurantSectionImage>();
        public List<SchemaTable> Tables { get; set; } = new List<SchemaTable>();
        public List<RestaurantSectionRectangle> Rectangles { get; set; } = new List<RestaurantSectionRectangle>();
        public List<RestaurantSectionEllipse> Ellipses { get; set; } = new List<RestaurantSectionEllipse>();
        IReadOnlyList<RestaurantSectionMark> ISectionSchema.MarkElements => Marks;
        IReadOnlyList<RestaurantSectionImage> ISectionSchema.ImageElements => Images;
        IReadOnlyList<RestaurantSectionTable> ISectionSchema.TableElements => Tables;
        IReadOnlyList<RestaurantSectionRectangle> ISectionSchema.RectangleElements => Rectangles;
        IReadOnlyList<RestaurantSectionEllipse> ISectionSchema.EllipseElements => Ellipses;
    }

    /// <summary>A table on the schema; its Table is set from TableId when the data is loaded.</summary>
    public class SchemaTable : RestaurantSectionTable
    {
        public Guid TableId { get; set; }
    }

    public class QuickMenuPage : IQuickMenuPage
    {
        public string Name { get; set; }
        /// <summary>null: every day.</summary>
        public DayOfWeek? DayOfWeek { get; set; }
        public List<QuickMenuCell> Cells { get; set; } = new List<QuickMenuCell>();
        IReadOnlyList<IQuickMenuCell> IQuickMenuPage.Cells => Cells;
    }

    public class QuickMenuCell : IQuickMenuCell
    {
        public int Row { get; set; }
        public int Column { get; set; }
        public Guid? ProductId { get; set; }
        public Guid? ProductGroupId { get; set; }
        public IProduct Product => FrontHost.Current.Data.Products.FirstOrDefault(p => p.Id == ProductId);
        public IProductGroup ProductGroup => FrontHost.Current.Data.Groups.FirstOrDefault(g => g.Id == ProductGroupId);
    }

    public class ProductGroup : Named, IProductGroup
    {
        public Guid? ParentId { get; set; }
        public int MenuIndex { get; set; }
        public Color? BackgroundColor { get; set; }
        public Color? FontColor { get; set; }
        public bool HasMenuImage { get; set; }
    }

    public class Product : Named, IProduct
    {
        public Guid? ParentId { get; set; }
        public string Number { get; set; }
        public string FullName { get; set; }
        public string Description { get; set; }
        public string ForeignName { get; set; }
        public string DescriptionForeign { get; set; }
        public ProductType Type { get; set; }
        public decimal Price { get; set; }
        public bool IsActive { get; set; } = true;
        public int MenuIndex { get; set; }
        public bool CanSetOpenPrice { get; set; }
        public bool UseBalanceForSell { get; set; }
        public string MeasuringUnitName { get; set; }
        public decimal FoodValueCaloricity { get; set; }
        public decimal FoodValueProtein { get; set; }
        public decimal FoodValueFat { get; set; }
        public decimal FoodValueCarbohydrate { get; set; }
        public int DefaultCourse { get; set; }
        public Color? BackgroundColor { get; set; }
        public Color? FontColor { get; set; }
        public bool HasMenuImage { get; set; }
        public Guid? ScaleId { get; set; }
        public IProductScale Scale => H.Data.Scales.FirstOrDefault(s => s.Id == ScaleId);
        public Guid? TemplateId { get; set; }
        public IProductTemplate Template => TemplateId == null ? null : new ProductTemplate { Id = TemplateId.Value };
        public List<string> Barcodes { get; set; } = new List<string>();
        public IReadOnlyList<IBarcodeContainer> BarcodeContainers => Barcodes.Select(b => new Barcode { Value = b }).ToList();
        public List<Guid> DisabledSizeIds { get; set; } = new List<Guid>();
        /// <summary>Sections whose menu includes the product.</summary>
        public List<Guid> SectionIds { get; set; } = new List<Guid>();
        /// <summary>Rows of the price table; a row without SizeId / CategoryId is for no size / the base price.</summary>
        public List<Price> Prices { get; set; } = new List<Price>();
        public List<SimpleModifier> SimpleModifiers { get; set; } = new List<SimpleModifier>();
        public List<GroupModifier> GroupModifiers { get; set; } = new List<GroupModifier>();

        private class Barcode : IBarcodeContainer
        {
            public string Value { get; set; }
            string IBarcodeContainer.Barcode => Value;
        }

        private class ProductTemplate : Entity, IProductTemplate
        {
        }
    }

    public class Price
    {
        public Guid? SizeId { get; set; }
        public Guid? CategoryId { get; set; }
        public decimal Value { get; set; }
    }

    public class Scale : Entity, IProductScale
    {
        public Guid? DefaultSizeId { get; set; }
        public List<Size> Sizes { get; set; } = new List<Size>();
        public IProductSize DefaultSize => Sizes.FirstOrDefault(s => s.Id == DefaultSizeId);
    }

    public class Size : Named, IProductSize
    {
        public int MenuIndex { get; set; }
    }

    public class AllergenGroup : Named, IAllergenGroup
    {
        public List<Guid> ProductIds { get; set; } = new List<Guid>();
    }

    public class ModifierItem : IChildModifier
    {
        public Guid ProductId { get; set; }
        public IProduct Product => FrontHost.Current.Data.Products.FirstOrDefault(p => p.Id == ProductId);
        public int MinimumAmount { get; set; }
        public int MaximumAmount { get; set; }
        public int DefaultAmount { get; set; }
        public int FreeOfChargeAmount { get; set; }
        public bool AmountIndependentOfParentAmount { get; set; }
        public bool HideIfDefaultAmount { get; set; }
    }

    public class SimpleModifier : ModifierItem, ISimpleModifier
    {
        public int MenuIndex { get; set; }
    }

    public class GroupModifier : IGroupModifier
    {
        public Guid ProductGroupId { get; set; }
        public IProductGroup ProductGroup => FrontHost.Current.Data.Groups.FirstOrDefault(g => g.Id == ProductGroupId);
        public int MinimumAmount { get; set; }
        public int MaximumAmount { get; set; }
        public int FreeOfChargeAmount { get; set; }
        public int MenuIndex { get; set; }
        public List<ModifierItem> Items { get; set; } = new List<ModifierItem>();
        IReadOnlyList<IChildModifier> IGroupModifier.Items => Items;
    }

    public class Phone : IPhone
    {
        public string Value { get; set; }
    }

    public class Client : Entity, IClient, INewClientStub
    {
        public string Name { get; set; }
        public string Surname { get; set; }
        public List<Phone> Phones { get; set; } = new List<Phone>();
        IReadOnlyList<IPhone> IClient.Phones => Phones;
    }

    public class Reserve : Versioned, IReserve, INewReserveStub
    {
        public Guid ExternalId { get; set; }
        public ReserveStatus Status { get; set; }
        public ReserveCancelReason? CancelReason { get; set; }
        public DateTime EstimatedStartTime { get; set; }
        /// <summary>In the data file: the start, in minutes from now.</summary>
        public int StartInMinutes { set => EstimatedStartTime = DateTime.Now.AddMinutes(value); }
        public TimeSpan Duration { get; set; }
        public DateTime? GuestsComingTime { get; set; }
        public int GuestsCameInMinutes { set => GuestsComingTime = DateTime.Now.AddMinutes(value); }
        public int GuestsCount { get; set; }
        public bool IsBanquet { get; set; }
        public string Comment { get; set; } = "";
        public Guid? ClientId { get; set; }
        public IClient Client => H.Find(H.Data.Clients, ClientId);
        public List<Guid> TableIds { get; set; } = new List<Guid>();
        public IReadOnlyList<ITable> Tables => H.Tables(TableIds);
        public Guid? OrderId { get; set; }
        public IOrder Order => H.Find(H.Data.Orders, OrderId);
    }

    public class Order : Versioned, IOrder, INewOrderStub
    {
        public OrderStatus Status { get; set; }
        public decimal FullSum => Items.Where(i => !i.Deleted).Sum(i => i.ResultSum);
        public decimal ResultSum => FullSum;
        public int EstimatedGuestsCount { get; set; }
        public bool IsBanquetOrder { get; set; }
        public DateTime OpenTime { get; set; } = DateTime.Now;
        public DateTime? BillTime { get; set; }
        public DateTime? CloseTime { get; set; }
        /// <summary>In the data file: the times, in minutes from now (negative: in the past).</summary>
        public int OpenInMinutes { set => OpenTime = DateTime.Now.AddMinutes(value); }
        public int BillInMinutes { set => BillTime = DateTime.Now.AddMinutes(value); }
        public int CloseInMinutes { set => CloseTime = DateTime.Now.AddMinutes(value); }
        public List<Guid> TableIds { get; set; } = new List<Guid>();
        public IReadOnlyList<ITable> Tables => H.Tables(TableIds);
        public List<Payment> Payments { get; set; } = new List<Payment>();
        IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;
        public List<OrderItem> Items { get; set; } = new List<OrderItem>();
        IReadOnlyList<IOrderItem> IOrder.Items => Items;
        public List<Guest> Guests { get; set; } = new List<Guest>();
        public List<Guid> CustomerIds { get; set; } = new List<Guid>();
        IReadOnlyList<Guid> IOrder.CustomerIds => CustomerIds;
        public Guid? ReserveId { get; set; }
        public IReserve Reserve => H.Find(H.Data.Reserves, ReserveId);
        public Guid? GroupOrderId { get; set; }
        public Guid? ParentOrderId { get; set; }
        public Guid? WaiterId { get; set; }
        public IUser Waiter => H.Data.Users.FirstOrDefault(u => u.Id == WaiterId);
        public Guid? CashierId { get; set; }
        public IUser Cashier => H.Data.Users.FirstOrDefault(u => u.Id == CashierId);
        public Dictionary<string, string> ExternalData { get; set; } = new Dictionary<string, string>();
    }

    public class Guest : Named, IOrderGuestItem
    {
    }

    public class OrderItem : Entity, IOrderProductItem
    {
        public OrderItemStatus Status { get; set; }
        public Guid ProductId { get; set; }
        public IProduct Product => H.Data.Products.FirstOrDefault(p => p.Id == ProductId);
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public decimal Cost => Amount * Price;
        public decimal ResultSum => Cost;
        public bool Deleted { get; set; }
        public DateTime? CookingStartTime { get; set; }
        public DateTime? CookingFinishTime { get; set; }
        public TimeSpan? CookingTime => CookingFinishTime - CookingStartTime;
        public DateTime? ServeTime { get; set; }
        [JsonProperty("comment")]
        public string CommentText { get; set; }
        public IOrderItemComment Comment => CommentText == null ? null : new ItemComment { Comment = CommentText };
        public Guid? GuestId { get; set; }
        public IOrderGuestItem Guest => H.Guest(GuestId);
        public Guid? WaiterId { get; set; }
        public IUser Waiter => H.Data.Users.FirstOrDefault(u => u.Id == WaiterId);

        private class ItemComment : IOrderItemComment
        {
            public string Comment { get; set; }
        }
    }

    public class Payment : Entity, IPaymentItem
    {
        public PaymentType Type { get; set; }
        IPaymentType IPaymentItem.Type => Type;
        public decimal Sum { get; set; }
        public bool IsPrepay { get; set; }
        public PaymentStatus Status { get; set; }
    }

    public class PaymentType : Named, IPaymentType
    {
        public PaymentTypeKind Kind { get; set; }
    }
}
