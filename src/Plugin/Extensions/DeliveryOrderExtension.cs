/*
 * Converts iikoFront delivery orders for MasterDelivery: ToMDOrder copies number, phone, address
 * and ResultSum as the cost, leaving PlaceId at its default.
 */
using Client.MasterDelivery.Models.Order;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Extensions
{
    public static class DeliveryOrderExtension
    {
        public static Order ToMDOrder(this IDeliveryOrder order)
        {
            return new Order
            {
                Number = order.Number,
                Phone = order.Phone,
                Address = order.Address,
                Cost = new Cost { CostValue = order.ResultSum }
            };
        }

        /// <summary>
        /// Keeps only the items that are cooking items and drops every other kind.
        /// </summary>
        public static List<IOrderCookingItem> GetOrderCookingItems(this IDeliveryOrder order)
        {
            return order.Items.OfType<IOrderCookingItem>().ToList();
        }
    }
}
