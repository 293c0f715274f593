/*
 * Plugin settings: Url becomes the MasterDelivery client's base address; PaymentTypes and
 * DeliverySources are string lists.
 */
namespace Client.MasterDelivery.Models
{
    public class MasterDeliveryConfig
    {
        /// <summary>
        /// Адрес службы MasterDelivery
        /// </summary>
        public string Url { get; set; }
        public List<string> PaymentTypes { get; set; }
        public List<string> DeliverySources { get; set; }
    }
}
