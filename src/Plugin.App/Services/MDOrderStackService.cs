/*
 * Keeps the plugin's working set of delivery orders in a thread-safe dictionary keyed by iikoFront
 * order id, and writes delivery problems back to iikoFront. The constructor subscribes to delivery
 * order creation, so each new order enters with the default MasterDeliveryStatus, Created. Callers
 * then query by status and replace or remove entries.
 */
using System.Collections.Concurrent;
using Client.MasterDelivery.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Serilog;

namespace Plugin.App.Services
{
    /// <summary>
    /// Стек заказов в памяти: новый заказ доставки из iikoFront попадает в него со статусом Created
    /// </summary>
    public class MDOrderStackService : IMDOrderStackService
    {
        /// <summary>
        /// Keyed by IikoDeliveryOrderId, so each iikoFront order has at most one entry.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, MasterDeliveryOrder> _orders = new ConcurrentDictionary<Guid, MasterDeliveryOrder>();
        private readonly ILogger _logger;
        private readonly IOperationService _operationService;
        private readonly ICredentials _credentials;

        public MDOrderStackService(ILogger logger, IOperationService operationService, ICredentials credentials, INotificationService notificationService)
        {
            _logger = logger;
            _operationService = operationService;
            _credentials = credentials;
            notificationService.DeliveryOrderCreated += order =>
                ChangeStatus(new MasterDeliveryOrder { IikoDeliveryOrderId = order.Id, Status = order.DeliveryStatus });
        }

        /// <summary>
        /// Returns a snapshot list, so callers can change or remove entries while iterating it.
        /// </summary>
        public IReadOnlyList<MasterDeliveryOrder> GetListOrderInStatus(StatusOrder status) =>
            _orders.Values.Where(order => order.MasterDeliveryStatus == status).ToList();

        public bool ChangeStatus(MasterDeliveryOrder order)
        {
            // The indexer adds or overwrites, so this call always succeeds and the last write
            // wins.
            _orders[order.IikoDeliveryOrderId] = order;
            return true;
        }

        public bool RemoveStatus(MasterDeliveryOrder order) => _orders.TryRemove(order.IikoDeliveryOrderId, out _);

        public bool ChangeDeliveryProblem(Guid iikoDeliveryOrderId, string problem)
        {
            try
            {
                // The change is made in an edit session and submitted with the stored credentials;
                // any failure is logged and reported as false rather than thrown.
                var session = _operationService.CreateEditSession();
                session.ChangeDeliveryProblem(problem, _operationService.GetDeliveryOrderById(iikoDeliveryOrderId));
                _operationService.SubmitChanges(_credentials, session);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Не удалось отметить проблему у заказа - [{orderId}]", iikoDeliveryOrderId);
                return false;
            }
        }
    }
}
