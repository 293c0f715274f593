// Stand-in for the MasterDelivery courier service: places and orders held in memory.
// Its own calls register a place and move an order as the service's dispatchers and couriers would.
using System.Collections.Concurrent;
using Client.MasterDelivery.Enums;
using Client.MasterDelivery.Models.Courier;
using Client.MasterDelivery.Models.Order;

var app = WebApplication.Create(args);
var places = new ConcurrentDictionary<string, Guid>();
var orders = new ConcurrentDictionary<Guid, StoredOrder>();

app.MapPost("/places/{departmentId}", (string departmentId) => places.GetOrAdd(departmentId, _ => Guid.NewGuid()));
app.MapGet("/places/{departmentId}", (string departmentId) =>
    places.TryGetValue(departmentId, out var placeId) ? Results.Ok(placeId) : Results.NotFound());

app.MapPost("/orders", (Order order) =>
{
    var stored = new StoredOrder { Id = Guid.NewGuid(), Order = order };
    orders[stored.Id] = stored;
    return stored.Id;
});
app.MapGet("/orders", () => orders.Values);
app.MapGet("/orders/{id}", (Guid id) => orders[id].Order);
app.MapGet("/orders/{id}/status", (Guid id) => orders[id].Status);
app.MapGet("/orders/{id}/courier", (Guid id) => Results.Json(orders[id].Courier));

app.MapPost("/orders/{id}/status", (Guid id, StatusChange change) =>
{
    var stored = orders[id];
    stored.Status = change.Status;
    if (change.CourierName != null)
        stored.Courier = new Courier { CourierId = Guid.NewGuid(), CourierName = change.CourierName, PhoneNumber = change.PhoneNumber };
    stored.Order.CancelReason = change.Reason ?? stored.Order.CancelReason;
});
app.MapPost("/orders/{id}/cancel", (Guid id, Cancellation cancellation) =>
{
    var stored = orders[id];
    (stored.Status, stored.CancelCode, stored.CancelComment) = (StatusOrder.Canceled, cancellation.Code, cancellation.Comment);
});

app.Run();

public record StatusChange(StatusOrder Status, string CourierName, string PhoneNumber, string Reason);

public record Cancellation(CancelCode Code, string Comment);

public class StoredOrder
{
    public Guid Id { get; set; }
    public Order Order { get; set; }
    public StatusOrder Status { get; set; } = StatusOrder.OrderPlaced;
    public Courier Courier { get; set; }
    public CancelCode? CancelCode { get; set; }
    public string CancelComment { get; set; }
}
