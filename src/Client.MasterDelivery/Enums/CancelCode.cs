/*
 * Reasons for cancelling an order, written to JSON by name rather than number.
 */
using System.Text.Json.Serialization;

namespace Client.MasterDelivery.Enums
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum CancelCode
    {
        CanceledInIIKO
    }
}
