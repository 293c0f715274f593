/*
 * Calls the MasterDelivery HTTP API synchronously: each public method sends one request relative
 * to the configured base URL and blocks until it completes. Typed reads go through Get and Read,
 * which throw on any non-success status and then parse the body as JSON.
 */
using System.Net;
using System.Net.Http.Json;
using Client.MasterDelivery.Enums;
using Client.MasterDelivery.Interfaces;
using Client.MasterDelivery.Models;
using Client.MasterDelivery.Models.Courier;
using Client.MasterDelivery.Models.Order;

namespace Client.MasterDelivery
{
    /// <summary>
    /// Клиент службы MasterDelivery по HTTP + JSON
    /// </summary>
    public class MasterDeliveryClient : IMasterDeliveryClient
    {
        private readonly HttpClient _http;

        public MasterDeliveryClient(MasterDeliveryConfig config)
        {
            // Relative paths such as "orders" resolve against this base, so a base URL without a
            // trailing slash loses its last segment.
            _http = new HttpClient { BaseAddress = new Uri(config.Url) };
        }

        public Guid? GetPlaceId(string departmentId)
        {
            var response = _http.GetAsync($"places/{departmentId}").GetAwaiter().GetResult();
            // NotFound is checked before Read because Read would throw on it; any other error
            // status still throws.
            return response.StatusCode == HttpStatusCode.NotFound ? null : Read<Guid>(response);
        }

        public Guid? CreateOrder(Order order) => Read<Guid>(_http.PostAsJsonAsync("orders", order).GetAwaiter().GetResult());

        public StatusOrder CheckOrderStatus(Guid orderId) => Get<StatusOrder>($"orders/{orderId}/status");

        public Courier GetCourier(Guid orderId) => Get<Courier>($"orders/{orderId}/courier");

        public Order GetOrder(Guid orderId) => Get<Order>($"orders/{orderId}");

        /// <summary>
        /// A failed cancel does not throw; the success flag of the response is returned instead.
        /// </summary>
        public bool CancelOrder(Guid orderId, CancelCode code, string comment) =>
            _http.PostAsJsonAsync($"orders/{orderId}/cancel", new { code, comment }).GetAwaiter().GetResult().IsSuccessStatusCode;

        private T Get<T>(string uri) => Read<T>(_http.GetAsync(uri).GetAwaiter().GetResult());

        /// <summary>
        /// EnsureSuccessStatusCode throws on 4xx or 5xx, so callers get either parsed JSON or an
        /// exception.
        /// </summary>
        private static T Read<T>(HttpResponseMessage response) =>
            response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<T>().GetAwaiter().GetResult();
    }
}
