// Stand-in for iikoFront's plugin API (Resto.Front.Api): only what the ZenreTec plugin calls.
using Resto.Front.Api.Data.Common;

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentItem : IEntity
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
        bool IsPrepay { get; }
        PaymentStatus Status { get; }
    }

    public enum PaymentStatus
    {
        Processed,
        Deleting,
        Deleted,
        Blocked
    }

    public interface IPaymentType : IEntity
    {
        string Name { get; }
        PaymentTypeKind Kind { get; }
    }

    public enum PaymentTypeKind
    {
        Cash,
        ElectronicPayment,
        Cashless,
        Certificate,
        Account,
        Card,
        Bonus,
        System,
        Coupon,
        AggregatorBonusProgram
    }
}
