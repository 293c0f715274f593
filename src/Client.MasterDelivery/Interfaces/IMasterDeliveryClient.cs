/*
 * Operations the plugin needs from MasterDelivery; in the HTTP implementation GetPlaceId returns
 * null for an unknown department and CancelOrder reports success as a bool.
 */
using Client.MasterDelivery.Enums;
using Client.MasterDelivery.Models.Courier;
using Client.MasterDelivery.Models.Order;

namespace Client.MasterDelivery.Interfaces
{
    public interface IMasterDeliveryClient
    {
        Guid? GetPlaceId(string departmentId);
        Guid? CreateOrder(Order order);
        StatusOrder CheckOrderStatus(Guid orderId);
        Courier GetCourier(Guid orderId);
        Order GetOrder(Guid orderId);
        bool CancelOrder(Guid orderId, CancelCode code, string comment);
    }
}
