// Stand-in for iikoFront: IOperationService — reads answered from the host's data, operations applied to it.
using System;
using System.Collections.Generic;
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
    public partial class FrontHost : IOperationService
    {
        private sealed class Credentials : ICredentials
        {
        }

        private readonly ICredentials _credentials = new Credentials();

        public ICredentials GetCredentials()
        {
            Check();
            return _credentials;
        }

        public IEditSession CreateEditSession()
        {
            Check();
            return new EditSession(this);
        }

        public void SubmitChanges(ICredentials credentials, IEditSession editSession)
        {
            Check();
            Change(() => ((EditSession)editSession).Changes.ForEach(change => change()));
        }

        public ITerminal GetHostTerminal() { Check(); return Data.Terminal; }
        public IRestaurant GetHostRestaurant() { Check(); return Data.Restaurant; }
        public ITerminalsGroup GetHostTerminalsGroup() { Check(); return Data.TerminalsGroup; }

        // ------------------------------------------------------------ orders

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeArchived)
        {
            Check();
            lock (_lock) return Data.Orders.Where(o => includeDeleted || o.Status != OrderStatus.Deleted).ToList();
        }

        public IOrder GetOrderById(Guid id)
        {
            Check();
            return OrderOf(id);
        }

        public IOrder TryGetOrderById(Guid id)
        {
            Check();
            return Find(Data.Orders, id);
        }

        public ChangedEntities<IOrder> GetChangedOrders(int revision, bool includeDeleted)
        {
            Check();
            lock (_lock)
                return new ChangedEntities<IOrder>(Revision, Data.Orders
                    .Where(o => o.Revision > revision && (includeDeleted || o.Status != OrderStatus.Deleted))
                    .Select(o => new ChangedEntity<IOrder>(o.Id, o)));
        }

        public string TryGetOrderExternalDataByKey(IOrder order, string key)
        {
            Check();
            lock (_lock) return OrderOf(order.Id).ExternalData.TryGetValue(key, out var value) ? value : null;
        }

        /// <summary>Marks the payment Deleted.</summary>
        public void UnprocessPayment(IOrder order, IPaymentItem paymentItem, ICredentials credentials, string comment, bool printCheque)
        {
            Check();
            Change(() => Touch(OrderOf(order.Id)).Payments.First(p => p.Id == paymentItem.Id).Status = PaymentStatus.Deleted);
        }

        // ------------------------------------------------------------ reserves and clients

        public IReadOnlyList<IReserve> GetReserves()
        {
            Check();
            lock (_lock) return Data.Reserves.ToList();
        }

        public IReserve TryGetReserveById(Guid id)
        {
            Check();
            return Find(Data.Reserves, id);
        }

        public ChangedEntities<IReserve> GetChangedReserves(int revision)
        {
            Check();
            lock (_lock)
                return new ChangedEntities<IReserve>(Revision, Data.Reserves
                    .Where(r => r.Revision > revision)
                    .Select(r => new ChangedEntity<IReserve>(r.Id, r)));
        }

        public void CancelReserve(IReserve reserve, ReserveCancelReason reason, ICredentials credentials)
        {
            Check();
            Change(() =>
            {
                var changed = Touch(ReserveOf(reserve.Id));
                changed.Status = ReserveStatus.Canceled;
                changed.CancelReason = reason;
            });
        }

        /// <summary>Compares the digits of the phones only.</summary>
        public IClient TryGetClientByPhone(string phone, ICredentials credentials)
        {
            Check();
            string Digits(string value) => new string((value ?? "").Where(char.IsDigit).ToArray());
            lock (_lock) return Data.Clients.FirstOrDefault(c => c.Phones.Any(p => Digits(p.Value) == Digits(phone)));
        }

        // ------------------------------------------------------------ sections and users

        public IReadOnlyList<IRestaurantSection> GetRestaurantSections() { Check(); return Data.Sections; }

        public ISectionSchema TryGetSectionSchemaByRestaurantSection(IRestaurantSection section)
        {
            Check();
            return Data.Sections.FirstOrDefault(s => s.Id == section.Id)?.Schema;
        }

        public ITable GetTableById(Guid id)
        {
            Check();
            return Tables(new[] { id }).FirstOrDefault() ?? throw new InvalidOperationException($"Table {id} not found");
        }

        public ITable TryGetTableById(Guid id)
        {
            Check();
            return Tables(new[] { id }).FirstOrDefault();
        }

        public IReadOnlyList<IUser> GetUsers(bool includeDeleted)
        {
            Check();
            return Data.Users.Where(u => includeDeleted || !u.Deleted).ToList();
        }

        public UserFullName GetUserFullName(IUser user)
        {
            Check();
            var found = Data.Users.First(u => u.Id == user.Id);
            return new UserFullName { FirstName = found.FirstName, MiddleName = found.MiddleName, LastName = found.LastName };
        }

        public void AddErrorMessage(string message, string source)
        {
            Check();
            Show("iiko error", $"{source}: {message}");
        }

        public void AddWarningMessage(string message, string source, TimeSpan? duration = null)
        {
            Check();
            Show("iiko warning", $"{source}: {message}");
        }

        // ------------------------------------------------------------ other plugins' operations

        public IReadOnlyList<(int ModuleId, string ServiceName, string OperationName)> GetExternalOperations()
        {
            Check();
            return Data.ExternalOperations.Select(o => (o.ModuleId, o.ServiceName, o.OperationName)).ToList();
        }

        /// <summary>Answers what the data file holds for the operation; a string is asked for as JSON text.</summary>
        public TResponse CallExternalOperation<TRequest, TResponse>(int moduleId, string serviceName, string operationName, TRequest request)
        {
            Check();
            lock (ExternalCalls) ExternalCalls.Add($"{serviceName}/{operationName} {request}");
            var answer = Data.ExternalOperations
                .FirstOrDefault(o => o.ModuleId == moduleId && o.ServiceName == serviceName && o.OperationName == operationName)
                ?.Response ?? throw new InvalidOperationException($"No external operation {moduleId}/{serviceName}/{operationName}");
            return typeof(TResponse) == typeof(string) && answer.Type != JTokenType.String
                ? (TResponse)(object)answer.ToString(Formatting.None)
                : answer.ToObject<TResponse>();
        }

        // ------------------------------------------------------------ menu

        public IHierarchicalMenu GetHierarchicalMenu()
        {
            Check();
            return new Menu
            {
                ProductGroups = Data.Groups.Where(g => g.ParentId == null).ToList(),
                Products = Data.Products.Where(p => p.ParentId == null).ToList()
            };
        }

        public IReadOnlyList<IProduct> GetChildProductsByProductGroup(IProductGroup group)
        {
            Check();
            return Data.Products.Where(p => p.ParentId == group.Id).ToList();
        }

        public IReadOnlyList<IProductGroup> GetChildGroupsByProductGroup(IProductGroup group)
        {
            Check();
            return Data.Groups.Where(g => g.ParentId == group.Id).ToList();
        }

        public IProductGroup TryGetParentByProduct(IProduct product)
        {
            Check();
            return Data.Groups.FirstOrDefault(g => g.Id == ProductOf(product).ParentId);
        }

        public IProductGroup TryGetParentByProductGroup(IProductGroup group)
        {
            Check();
            return Data.Groups.FirstOrDefault(g => g.Id == Data.Groups.First(x => x.Id == group.Id).ParentId);
        }

        public IReadOnlyList<IPriceCategory> GetPriceCategories() { Check(); return Data.PriceCategories; }

        /// <summary>The row of the price table for the size and category, else the base row, else the product's price.</summary>
        public decimal GetPrice(IProduct product, IProductSize size, IPriceCategory priceCategory, DateTime time)
        {
            Check();
            var prices = ProductOf(product).Prices.Where(p => p.SizeId == size?.Id).ToList();
            return (prices.FirstOrDefault(p => p.CategoryId == priceCategory?.Id) ?? prices.FirstOrDefault(p => p.CategoryId == null))
                ?.Value ?? product.Price;
        }

        public IReadOnlyList<IProductSize> GetProductScaleSizes(IProductScale scale)
        {
            Check();
            return Data.Scales.First(s => s.Id == scale.Id).Sizes;
        }

        public IReadOnlyList<IProductSize> GetDisabledSizesByProduct(IProduct product)
        {
            Check();
            var found = ProductOf(product);
            return Data.Scales.Where(s => s.Id == found.ScaleId).SelectMany(s => s.Sizes)
                .Where(s => found.DisabledSizeIds.Contains(s.Id)).ToList();
        }

        public IReadOnlyList<ISimpleModifier> GetSimpleModifiers(IProduct product, IPriceCategory priceCategory)
        {
            Check();
            return ProductOf(product).SimpleModifiers;
        }

        public IReadOnlyList<IGroupModifier> GetGroupModifiers(IProduct product, IPriceCategory priceCategory)
        {
            Check();
            return ProductOf(product).GroupModifiers;
        }

        public IReadOnlyList<IRestaurantSection> GetIncludedInMenuSectionsByProduct(IProduct product)
        {
            Check();
            return Data.Sections.Where(s => ProductOf(product).SectionIds.Contains(s.Id)).ToList();
        }

        public IReadOnlyList<IAllergenGroup> GetAllergenGroupsByProductIds(IEnumerable<Guid> productIds)
        {
            Check();
            return Data.AllergenGroups.Where(a => a.ProductIds.Intersect(productIds).Any()).ToList();
        }

        /// <summary>The section's pages for that day and those for every day.</summary>
        public IReadOnlyList<IQuickMenuPage> GetQuickMenuPages(IRestaurantSection section, DayOfWeek dayOfWeek)
        {
            Check();
            return Data.Sections.First(s => s.Id == section.Id).QuickMenu
                .Where(p => p.DayOfWeek == null || p.DayOfWeek == dayOfWeek).ToList();
        }

        private Product ProductOf(IProduct product) => Data.Products.First(p => p.Id == product.Id);

        private sealed class Menu : IHierarchicalMenu
        {
            public IReadOnlyList<IProductGroup> ProductGroups { get; set; }
            public IReadOnlyList<IProduct> Products { get; set; }
        }
    }
}
