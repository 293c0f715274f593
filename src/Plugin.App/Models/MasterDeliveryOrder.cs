/*
 * In-memory record linking an iikoFront delivery order to its MasterDelivery order, status and
 * courier. Records are replaced rather than mutated: NewObject copies the record, overriding only
 * the arguments given, and the stack service stores the copy under the same IikoDeliveryOrderId
 * key.
 */
using Client.MasterDelivery.Enums;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Models
{
    public class MasterDeliveryOrder
    {
        public Guid IikoDeliveryOrderId { get; set; }
        public Guid? MasterDeliveryId { get; set; }
        public StatusOrder MasterDeliveryStatus { get; set; }
        public DeliveryStatus Status { get; set; }
        public Guid CourierId { get; set; }

        /// <summary>
        /// Копия заказа, в которой заменены переданные значения
        /// </summary>
        public MasterDeliveryOrder NewObject(Guid? masterDeliveryId = null, StatusOrder? masterDeliveryStatus = null,
                                             DeliveryStatus? orderStatus = null, Guid? courierId = null)
        {
            // A null argument keeps the current value, so this method cannot reset
            // MasterDeliveryId back to null.
            return new MasterDeliveryOrder
            {
                IikoDeliveryOrderId = IikoDeliveryOrderId,
                MasterDeliveryId = masterDeliveryId ?? MasterDeliveryId,
                MasterDeliveryStatus = masterDeliveryStatus ?? MasterDeliveryStatus,
                Status = orderStatus ?? Status,
                CourierId = courierId ?? CourierId
            };
        }
    }
}
