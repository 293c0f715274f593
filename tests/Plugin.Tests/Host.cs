using System.Net.Http.Json;
using System.Text.Json;
using Client.MasterDelivery.Enums;
using Client.MasterDelivery.Models;
using Plugin.App;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Xunit;

// Tests mostly wait for the worker's 30-second polls: let every class wait at once
[assembly: CollectionBehavior(MaxParallelThreads = -1)]

namespace Plugin.Tests
{
    /// <summary>
    /// Started once for all tests: the MasterDelivery stand-in on loopback, and iikoFront's part for three restaurants,
    /// each creating the plugin as the host does: one with a place and a courier holding its code, one whose courier
    /// lacks the code, one that MasterDelivery has no place for.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// A fixed loopback port: the hosted service, the HttpClient and the written settings all
        /// use this one URL.
        /// </summary>
        public const string Url = "http://127.0.0.1:5091/";
        public static readonly HttpClient Service = new HttpClient { BaseAddress = new Uri(Url) };
        public static readonly InMemoryFront FrontWithoutPlace = new InMemoryFront("SPB01", "Курьер SPB01");
        public static readonly InMemoryFront FrontWithoutCodedCourier = new InMemoryFront("KZN01", "Курьер Петров");
        public static readonly InMemoryFront Front = new InMemoryFront("MSK01", "Курьер MSK01");
        /// <summary>
        /// Kept so that one test can dispose this plugin alone, without stopping the other two.
        /// </summary>
        public static readonly MasterDeliveryPlugin PluginWithoutPlace;
        public static readonly string SettingsPath = Path.Combine(AppContext.BaseDirectory, "MasterDelivery.json");

        static Host()
        {
            // app.Run blocks, so the service's entry point runs on its own thread. As a background
            // thread, it ends with the test process.
            new Thread(() => typeof(StoredOrder).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--urls", Url } })) { IsBackground = true }.Start();
            WriteSettings(new List<string>(), new List<string>());
            // Each plugin is created right after PluginContext is pointed at its front. Front goes
            // last, so the statics are left on it.
            PluginWithoutPlace = Start(FrontWithoutPlace);
            Start(FrontWithoutCodedCourier);
            Start(Front);
            // The service starts asynchronously, so registration is retried up to 100 × 200 ms =
            // 20 s. A refused connection surfaces from .Result as AggregateException.
            // FrontWithoutPlace is never registered.
            for (var i = 0; i < 100 && !TryRegisterPlaces(); i++)
                Thread.Sleep(200);
        }

        public static void WriteSettings(List<string> paymentTypes, List<string> deliverySources) =>
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(
                new MasterDeliveryConfig { Url = Url, PaymentTypes = paymentTypes, DeliverySources = deliverySources }));

        /// <summary>
        /// The service uses GetOrAdd, so repeated calls return the same place id. Tests call this
        /// to read the id back.
        /// </summary>
        public static Guid Place(InMemoryFront front) =>
            Service.PostAsync($"places/{front.Restaurant.DepartmentId}", null).Result.Content.ReadFromJsonAsync<Guid>().Result;

        /// <summary>
        /// Null until the order is handed over. Numbers come from one static counter shared by all
        /// fronts, so SingleOrDefault finds at most one order.
        /// </summary>
        public static StoredOrder Md(int number) =>
            Service.GetFromJsonAsync<List<StoredOrder>>("orders").Result.SingleOrDefault(order => order.Order.Number == number);

        public static void Move(int number, StatusOrder status, string courierName = null, string reason = null) =>
            Service.PostAsJsonAsync($"orders/{Md(number).Id}/status", new { status, courierName, phoneNumber = "+79991112233", reason })
                .Result.EnsureSuccessStatusCode();

        public static async Task<DeliveryOrder> HandedOver(InMemoryFront front, params PaymentItem[] payments)
        {
            var order = front.CreateDelivery(1000, null, payments);
            await Until(() => Md(order.Number) != null);
            return order;
        }

        /// <summary>
        /// Ждет, пока условие не выполнится; опросы плагина идут раз в 30 секунд
        /// </summary>
        public static async Task Until(Func<bool> condition)
        {
            // 200 × 500 ms = 100 s, enough for three 30-second polls. The last Assert checks once
            // more, so a timeout fails the test.
            for (var i = 0; i < 200 && !condition(); i++)
                await Task.Delay(500);
            Assert.True(condition());
        }

        private static MasterDeliveryPlugin Start(InMemoryFront front)
        {
            PluginContext.Operations = front;
            PluginContext.Notifications = front;
            return new MasterDeliveryPlugin();
        }

        private static bool TryRegisterPlaces()
        {
            try
            {
                Place(Front);
                Place(FrontWithoutCodedCourier);
                return true;
            }
            catch (AggregateException)
            {
                return false;
            }
        }
    }
}
