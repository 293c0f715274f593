/*
 * Order payload sent to and read from the service; ToMDOrder fills number, phone, address and cost
 * but leaves PlaceId at its default.
 */
namespace Client.MasterDelivery.Models.Order
{
    public class Order
    {
        public Guid PlaceId { get; set; }
        public int Number { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
        public Cost Cost { get; set; }
        public string CancelReason { get; set; }
    }

    public class Cost
    {
        public decimal CostValue { get; set; }
    }
}
