// Stand-in for iikoFront's plugin API (Resto.Front.Api), which no registry serves:
// only the types and members that the plugin uses.
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
    }

    public interface INotificationService
    {
        event Action<IDeliveryOrder> DeliveryOrderCreated;
    }

    public interface IOperationService
    {
        Restaurant GetHostRestaurant();
        IReadOnlyList<IUser> GetUsers();
        IReadOnlyList<Role> GetUserRoles(IUser user);
        IReadOnlyList<IDeliveryCancelCause> GetDeliveryCancelCauses();
        IDeliveryOrder GetDeliveryOrderById(Guid id);
        void PrepareDeliveryForSending(ICredentials credentials, IDeliveryOrder order, bool throwOnChanges);
        void ChangeDeliveryCourier(bool checkCourier, IDeliveryOrder order, IUser courier, ICredentials credentials);
        void SendDelivery(ICredentials credentials, IDeliveryOrder order);
        void ChangeDeliveryConfirmTime(DateTime time, IDeliveryOrder order, ICredentials credentials);
        void PrintOrderItems(ICredentials credentials, IDeliveryOrder order, IEnumerable<IOrderItem> items);
        IEditSession CreateEditSession();
        void SubmitChanges(ICredentials credentials, IEditSession session);
        IReadOnlyList<RemovalType> GetActiveRemovalTypes();
        void CancelNewDelivery(ICredentials credentials, IDeliveryOrder order, IDeliveryCancelCause cause, string comment);
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class OperationServiceExtensions
    {
        public static ICredentials GetCredentials(this IOperationService operationService) => new Credentials();
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class EntityNotFoundException(string message) : Exception(message);
}

namespace Resto.Front.Api.Editors
{
    public interface IEditSession
    {
        void SetDeliveryDelivered(IDeliveryOrder order);
        void ChangeDeliveryActualDeliverTime(DateTime time, IDeliveryOrder order);
        void DeletePrintedOrderItems(string comment, WriteoffOptions options, IDeliveryOrder order, IEnumerable<IOrderItem> items);
        void ChangeDeliveryProblem(string problem, IDeliveryOrder order);
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public enum UserType { Employee, Client }

    public interface IUser
    {
        string Name { get; }
        UserType Type { get; }
    }

    public record User(string Name, UserType Type) : IUser;

    public interface IDeliveryCancelCause
    {
        string Name { get; }
    }

    public record DeliveryCancelCause(string Name) : IDeliveryCancelCause;
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }

    public record Credentials : ICredentials;

    public record Role(string Name);
}

namespace Resto.Front.Api.Data.Organization
{
    public record Restaurant(Guid DepartmentId, string DepartmentCode);
}

namespace Resto.Front.Api.Data.Common
{
    public enum WriteoffType { None, Loss }

    public record RemovalType(string Name, WriteoffType WriteoffType);

    public record WriteoffOptions(RemovalType RemovalType)
    {
        public static WriteoffOptions Auto(RemovalType removalType) => new WriteoffOptions(removalType);
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public record PaymentType(string Name);
}

namespace Resto.Front.Api.Data.Orders
{
    public enum DeliveryStatus { New, Waiting, OnWay, Delivered, Cancelled }

    public enum OrderItemStatus { NotPrinted, Printed }

    public enum PaymentStatus { NotPaid, Paid }

    public record PaymentItem(PaymentType Type, PaymentStatus Status, decimal Sum);

    public interface IOrderItem
    {
        OrderItemStatus Status { get; }
        DateTime? PrintTime { get; }
        bool Deleted { get; }
    }

    public interface IOrderCookingItem : IOrderItem
    {
    }

    public interface IDeliveryOrder
    {
        Guid Id { get; }
        int Number { get; }
        DeliveryStatus DeliveryStatus { get; }
        string OriginName { get; }
        string Phone { get; }
        string Address { get; }
        decimal ResultSum { get; }
        IReadOnlyList<PaymentItem> Payments { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        string CancelComment { get; }
    }
}
