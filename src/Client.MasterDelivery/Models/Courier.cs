/*
 * Courier assigned to an order, as read from the service's JSON.
 */
namespace Client.MasterDelivery.Models.Courier
{
    public class Courier
    {
        public Guid CourierId { get; set; }
        public string CourierName { get; set; }
        public string PhoneNumber { get; set; }
    }
}
