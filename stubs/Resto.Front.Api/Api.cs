// Stand-in for iikoFront's plugin API (Resto.Front.Api): only what the ZenreTec plugin calls.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api
{
    /// <summary>The class iikoFront creates when it loads the plugin.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static IOperationService Operations { get; private set; }
        public static ILog Log { get; private set; }
        public static INotificationService Notifications { get; private set; }
        public static IIntegrationService Integration { get; private set; }

        public static void Initialize(IOperationService operations, INotificationService notifications,
            ILog log, IIntegrationService integration)
        {
            Operations = operations;
            Notifications = notifications;
            Log = log;
            Integration = integration;
        }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    public interface IIntegrationService
    {
        string GetConfigsDirectoryPath();
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<EntityChangedEventArgs<IReserve>> ReserveChanged { get; }

        /// <summary>The handler gets the order id and returns the parts to print on its bill.</summary>
        IDisposable SubscribeOnBillChequePrinting(Func<Guid, BillCheque> handler);

        /// <summary>The handler gets the order id and returns the parts to print on its cash cheque.</summary>
        IDisposable SubscribeOnCashChequePrinting(Func<Guid, CashCheque> handler);
    }

    public interface IOperationService
    {
        ICredentials GetCredentials();
        IEditSession CreateEditSession();
        void SubmitChanges(ICredentials credentials, IEditSession editSession);

        ITerminal GetHostTerminal();
        IRestaurant GetHostRestaurant();
        ITerminalsGroup GetHostTerminalsGroup();

        /// <summary>Orders of the current session, closed ones included; deleted and archived ones only on request.</summary>
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeArchived);
        IOrder GetOrderById(Guid id);
        IOrder TryGetOrderById(Guid id);
        ChangedEntities<IOrder> GetChangedOrders(int revision, bool includeDeleted);
        /// <returns>null when the order has no data under the key.</returns>
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        void UnprocessPayment(IOrder order, IPaymentItem paymentItem, ICredentials credentials, string comment, bool printCheque);

        IReadOnlyList<IReserve> GetReserves();
        IReserve TryGetReserveById(Guid id);
        ChangedEntities<IReserve> GetChangedReserves(int revision);
        void CancelReserve(IReserve reserve, ReserveCancelReason reason, ICredentials credentials);

        IClient TryGetClientByPhone(string phone, ICredentials credentials);

        IReadOnlyList<IRestaurantSection> GetRestaurantSections();
        ISectionSchema TryGetSectionSchemaByRestaurantSection(IRestaurantSection section);
        ITable GetTableById(Guid id);
        ITable TryGetTableById(Guid id);

        IReadOnlyList<IUser> GetUsers(bool includeDeleted);
        UserFullName GetUserFullName(IUser user);

        void AddErrorMessage(string message, string source);
        void AddWarningMessage(string message, string source, TimeSpan? duration = null);

        IReadOnlyList<(int ModuleId, string ServiceName, string OperationName)> GetExternalOperations();
        TResponse CallExternalOperation<TRequest, TResponse>(int moduleId, string serviceName, string operationName, TRequest request);

        IHierarchicalMenu GetHierarchicalMenu();
        IReadOnlyList<IProduct> GetChildProductsByProductGroup(IProductGroup group);
        IReadOnlyList<IProductGroup> GetChildGroupsByProductGroup(IProductGroup group);
        IProductGroup TryGetParentByProduct(IProduct product);
        IProductGroup TryGetParentByProductGroup(IProductGroup group);
        IReadOnlyList<IPriceCategory> GetPriceCategories();
        /// <param name="size">null for a product without a scale.</param>
        /// <param name="priceCategory">null for the base price.</param>
        decimal GetPrice(IProduct product, IProductSize size, IPriceCategory priceCategory, DateTime time);
        IReadOnlyList<IProductSize> GetProductScaleSizes(IProductScale scale);
        IReadOnlyList<IProductSize> GetDisabledSizesByProduct(IProduct product);
        IReadOnlyList<ISimpleModifier> GetSimpleModifiers(IProduct product, IPriceCategory priceCategory);
        IReadOnlyList<IGroupModifier> GetGroupModifiers(IProduct product, IPriceCategory priceCategory);
        IReadOnlyList<IRestaurantSection> GetIncludedInMenuSectionsByProduct(IProduct product);
        IReadOnlyList<IAllergenGroup> GetAllergenGroupsByProductIds(IEnumerable<Guid> productIds);
        IReadOnlyList<IQuickMenuPage> GetQuickMenuPages(IRestaurantSection section, DayOfWeek dayOfWeek);
    }

    /// <summary>Changes collected here are applied together by <see cref="IOperationService.SubmitChanges"/>.</summary>
    public interface IEditSession
    {
        INewClientStub CreateClient(Guid id, string name, List<PhoneDto> phones, DateTime dateCreated);
        void ChangeClientName(string name, IClientStub client);
        void ChangeClientPhones(List<PhoneDto> phones, IClientStub client);

        INewReserveStub CreateReserve(DateTime estimatedStartTime, IClientStub client, IEnumerable<ITable> tables, Guid externalId);
        void ChangeReserveEstimatedStartTime(DateTime estimatedStartTime, IReserveStub reserve);
        void ChangeReserveDuration(TimeSpan duration, IReserveStub reserve);
        void ChangeReserveGuestsCount(int guestsCount, IReserveStub reserve);
        void ChangeReserveComment(string comment, IReserveStub reserve);
        void ChangeReserveTables(IEnumerable<ITable> tables, IReserveStub reserve);
        void BindReserveToOrder(IReserveStub reserve, IOrderStub order);

        INewOrderStub CreateOrder(IEnumerable<ITable> tables, bool createClient);
        void ChangeEstimatedOrderGuestsCount(int guestsCount, IOrderStub order);
        void AddOrderGuest(string name, IOrderStub order);
        void AddOrderExternalData(string key, string value, bool isPublic, IOrderStub order);
    }
}
