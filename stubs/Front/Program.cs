// Stand-in for iikoFront as the plugin's host: sets up one restaurant in memory, creates the plugin and takes typed commands.
using System.Globalization;
using Plugin.App;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Extensions;

var front = new InMemoryFront("MSK01", "Курьер MSK01");
PluginContext.Operations = front;
PluginContext.Notifications = front;
Console.WriteLine($"Department id {front.Restaurant.DepartmentId}, code {front.Restaurant.DepartmentCode}");
var plugin = new MasterDeliveryPlugin();
Console.WriteLine("Commands: create <sum> <origin|-> [<Cash|Online>:<sum>[:paid] ...] | cancel <number> <comment> | list | quit");

while (Console.ReadLine()?.Split(' ', StringSplitOptions.RemoveEmptyEntries) is { } words && words is not ["quit"])
{
    try
    {
        switch (words)
        {
            case ["create", var sum, var origin, .. var payments]:
                var order = front.CreateDelivery(Number(sum), origin == "-" ? null : origin, payments.Select(Payment).ToArray());
                Console.WriteLine($"Created delivery #{order.Number}");
                break;
            case ["cancel", var number, .. var comment]:
                front.CancelNewDelivery(front.GetCredentials(), front.Orders.First(o => o.Number == int.Parse(number)),
                    front.CancelCauses[0], string.Join(' ', comment));
                break;
            case ["list"]:
                foreach (var o in front.Orders)
                    Console.WriteLine($"#{o.Number} {o.DeliveryStatus}, courier: {o.Courier?.Name}, items: " +
                                      $"{string.Join(", ", o.Items.Select(i => i.Deleted ? "Deleted" : i.Status.ToString()))}, problem: {o.Problem}");
                break;
            default:
                Console.WriteLine("Unknown command");
                break;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine(ex.Message);
    }
}

plugin.Dispose();

decimal Number(string text) => decimal.Parse(text, CultureInfo.InvariantCulture);

PaymentItem Payment(string text)
{
    var parts = text.Split(':');
    return new PaymentItem(front.PaymentTypes.First(type => type.Name.Equals(parts[0], StringComparison.OrdinalIgnoreCase)),
        parts is [_, _, "paid"] ? PaymentStatus.Paid : PaymentStatus.NotPaid, Number(parts[1]));
}
