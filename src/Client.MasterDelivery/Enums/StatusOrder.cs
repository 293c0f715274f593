/*
 * Order statuses reported by MasterDelivery; the plugin's order stack also stores them to track
 * each order's progress.
 */
using System.Text.Json.Serialization;

namespace Client.MasterDelivery.Enums
{
    /// <summary>
    /// The string converter makes JSON carry names such as "Delivered" rather than their numbers.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum StatusOrder
    {
        Created,
        CameToCalculation,
        CalculationCompleted,
        OrderPlaced,
        ResponseReceived,
        CourierAccepted,
        CourierDeclined,
        CourierToPoint,
        OrderReceived,
        ProblemOnWay,
        NoResponseFromPoint,
        Problem,
        Delivered,
        Canceled,
        FailedToReserveCourier,
        FailedToPlaceOrder,
        OrderPlacementFailed,
        CanceledByRejection,
        PaymentError
    }
}
