// Stand-in for iikoFront's plugin API (Resto.Front.Api): only what the ZenreTec plugin calls.
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.Data.Organization
{
    public interface IRestaurant : IEntity
    {
        string Name { get; }
    }

    public interface ITerminal : IEntity
    {
        string Name { get; }
    }

    public interface ITerminalsGroup : IEntity
    {
        string Name { get; }
        IPriceCategory PriceCategory { get; }
    }
}
