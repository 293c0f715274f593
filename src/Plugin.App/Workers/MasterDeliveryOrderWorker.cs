/*
 * Polls a stack of tracked delivery orders every 30 seconds and moves each one through its life
 * with the MasterDelivery courier service, mirroring each step into the iiko order. Each stored
 * MasterDelivery status is mapped to a handler, and on every tick the worker asks the order stack
 * service for the orders in that status and passes them to that handler. A handler reloads the
 * iiko order, reads the remote status through the client, performs iiko-side actions (kitchen
 * printing, courier assignment, sending, marking delivered, cancelling) and writes the new state
 * back to the stack. That stored state decides which handler sees the order on a later pass.
 * Entries leave the stack when an order finishes, is cancelled on both sides, is not found in
 * iiko, or has a problem recorded successfully.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using LazyCache;
using Plugin.App.Extensions;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Client.MasterDelivery.Enums;
using Client.MasterDelivery.Interfaces;
using Client.MasterDelivery.Models;
using Client.MasterDelivery.Models.Courier;
using Client.MasterDelivery.Models.Order;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Organization;
using ICredentials = Resto.Front.Api.Data.Security.ICredentials;
using Resto.Front.Api.Exceptions;
using Serilog;

namespace Plugin.App.Workers
{
    /// <summary>
    /// All per-order progress is read from and written to the order stack service; the worker
    /// itself keeps only the configuration lists, the handler table, a fallback courier and the
    /// timer subscription.
    /// </summary>
    [Precreation]
    public class MasterDeliveryOrderWorker : IWorker, IDisposable
    {
        private readonly ILogger _logger;
        private readonly IAppCache _cache;
        private readonly IMasterDeliveryClient _client;
        private readonly IMDOrderStackService _orderStackService;
        private readonly IOperationService _operationService;
        /// <summary>
        /// Passed to every iiko editing call made here: confirm time, printing, courier change,
        /// sending, delivering and cancelling.
        /// </summary>
        private readonly ICredentials _credentials;
        /// <summary>
        /// Origin names whose orders may be sent to MasterDelivery, matched with current-culture
        /// case-insensitive comparison in OrderCreateHandler. The whole list is replaced on a
        /// configuration change, never edited in place.
        /// </summary>
        private List<string> _deliverySource;
        /// <summary>
        /// Payment type names whose payments are subtracted from the cost sent to MasterDelivery
        /// even when not yet paid; matched with ordinal case-insensitive comparison.
        /// </summary>
        private List<string> _paymentTypes;

        /// <summary>
        /// Routes each stored MasterDelivery status to its handler. Several intermediate statuses
        /// share OrderPostedHandler, which only polls and records status changes, and a status
        /// without an entry is never polled.
        /// </summary>
        private readonly Dictionary<StatusOrder, OrderHandler> _orderHandlers;
        /// <summary>
        /// Log template for a successful hand-off; its five placeholders are filled positionally
        /// with order number, iiko id, iiko status, MasterDelivery id and MasterDelivery status.
        /// </summary>
        private readonly string _informationSendOrderToMd = "Заказ №{Number}, был передан в службу доставки, были присвоены следующие данные:\r\n" +
                                                "[IIKO] Id - {IikoId}\r\n" +
                                                "[IIKO] Status - {IikoStatus}\r\n" +
                                                "[MasterDelivery] Id - {MdId}\r\n" +
                                                "[MasterDelivery] Status - {MdStatus}";

        /// <summary>
        /// Logged when CreateOrder yields no MasterDelivery id; this code then leaves the stack
        /// entry unchanged, so the order is offered to OrderCreateHandler again on the next tick.
        /// </summary>
        private readonly string _warningSendOrderToMd = "Заказ №{Number} не был обработан так как не удалось получить данные от службы MasterDelivery";

        /// <summary>
        /// Fallback used whenever GetCourier returns null, so callers can log a name and phone and
        /// read CourierId (Guid.Empty) without null checks.
        /// </summary>
        private readonly Courier _emptyCourier = new Courier()
        {
            PhoneNumber = "+1234567890",
            CourierId = Guid.Empty,
            CourierName = "Unknown Courier"
        };
        
        /// <summary>
        /// Owns the polling timer subscription; disposing it stops further handler passes.
        /// </summary>
        private readonly CompositeDisposable _disposable = new CompositeDisposable();

        /// <summary>
        /// Wires dependencies, builds the status-to-handler table, loads the configuration lists
        /// and starts the subscriptions. The table is filled before the timer starts because every
        /// tick enumerates it.
        /// </summary>
        public MasterDeliveryOrderWorker(ILogger logger, IMasterDeliveryClient client, IAppCache cache, IMDOrderStackService orderStackService,
                                         IOperationService operationService, ICredentials credentials, BaseConfigurationService<MasterDeliveryConfig> configurationService)
        {
            _logger = logger;
            _client = client;
            _cache = cache;
            _credentials = credentials;
            _operationService = operationService;
            _orderStackService = orderStackService;

            // Both Canceled and CanceledByRejection go to OrderCanceledHandler;
            // CanceledByRejection is the status IsCancelledOrder writes when an order is cancelled
            // on the iiko side.
            _orderHandlers = new Dictionary<StatusOrder, OrderHandler>()
            {
                {StatusOrder.Created, OrderCreateHandler},
                {StatusOrder.CameToCalculation, OrderPostedHandler},
                {StatusOrder.CalculationCompleted, OrderPostedHandler},
                {StatusOrder.OrderPlaced, OrderPostedHandler},
                {StatusOrder.ResponseReceived, OrderPostedHandler},
                {StatusOrder.CourierAccepted, CourierAcceptedHandler},
                {StatusOrder.CourierDeclined, OrderPostedHandler},
                {StatusOrder.CourierToPoint, OrderPostedHandler},
                {StatusOrder.OrderReceived, CourierReceivedOrderHandler},
                {StatusOrder.ProblemOnWay, OrderPostedHandler},
                {StatusOrder.NoResponseFromPoint, OrderPostedHandler},
                {StatusOrder.Problem, ProblemOrderHandler},
                {StatusOrder.Delivered, OrderDeliveredHandler},
                {StatusOrder.Canceled, OrderCanceledHandler},
                {StatusOrder.FailedToReserveCourier, OrderPostedHandler},
                {StatusOrder.FailedToPlaceOrder, OrderPostedHandler},
                {StatusOrder.OrderPlacementFailed, OrderPostedHandler},
                {StatusOrder.CanceledByRejection, OrderCanceledHandler},
                {StatusOrder.PaymentError, PaymentErrorHandler}
            };

            // Configuration is read once up front so the lists are usable before any Changed
            // notification. A null list becomes empty: then only orders with an empty origin pass
            // the source filter, and only Paid payments are subtracted.
            var config = configurationService.Get();
            _paymentTypes = config.PaymentTypes ?? new List<string>();
            _deliverySource = config.DeliverySources ?? new List<string>();

            // Null notifications are filtered out, so the last non-null lists stay in use.
            configurationService.Changed
                .Where(q => q != null)
                .Subscribe(conf =>
                {
                    _paymentTypes = conf.PaymentTypes ?? new List<string>();
                    _deliverySource = conf.DeliverySources ?? new List<string>();

                });

            // Runs one pass over all handlers every 30 seconds; the first pass comes 30 seconds
            // after construction, not immediately. Rx delivers the ticks of one subscription one
            // after another, so passes do not overlap.
            Observable.Interval(TimeSpan.FromSeconds(30))
                .Subscribe(_ =>
                {
                    // Each handler receives the orders whose stored status equals its key. A
                    // handler that changes an order's status moves it into another list, which is
                    // read when that key is visited later in this pass or on the next tick.
                    foreach (var orderHandler in _orderHandlers)
                        orderHandler.Value(_orderStackService.GetListOrderInStatus(orderHandler.Key));
                })
                .DisposeWith(_disposable);
        }

        /// <summary>
        /// Sends newly tracked orders to MasterDelivery. For each entry it reloads the iiko order,
        /// drops it if cancelled and filters it by origin. It then converts it with ToMDOrder,
        /// fills the place id and reduces the cost by paid and configured-type payments. Finally it
        /// creates the remote order and stores its id together with the first remote status.
        /// </summary>
        private void OrderCreateHandler(IReadOnlyList<MasterDeliveryOrder> deliveryOrders)
        {
            foreach (var orderData in deliveryOrders)
            {
                try
                {
                    // If this lookup throws EntityNotFoundException, the catch below drops the
                    // entry from the stack.
                    var order = _operationService.GetDeliveryOrderById(orderData.IikoDeliveryOrderId);

                    _logger.Information("Execute [{Method}] \r\n" +
                                        "Order - [{OrderNum}:{OrderId}]/[{OrderMD}]\r\n" +
                                        "Status - [{OrderStatus}]/[{MDStatus}]",
                        nameof(OrderCreateHandler), order.Number, order.Id, orderData.MasterDeliveryId,
                        order.DeliveryStatus, orderData.MasterDeliveryStatus);
                    // An order cancelled in iiko before it was ever sent is only removed; there is
                    // nothing on the MasterDelivery side to cancel.
                    if (order.DeliveryStatus.Equals(DeliveryStatus.Cancelled))
                    {
                        if (_orderStackService.RemoveStatus(orderData))
                            _logger.Information("Заказ №{Number} был выведен из обработки", order.Number);

                        continue;
                    }

                    // Orders with an empty origin always go through; others only when their origin
                    // is in the configured delivery sources. Skipped orders stay in the stack
                    // untouched and are rechecked on every tick.
                    if (!string.IsNullOrEmpty(order.OriginName) &&
                        !_deliverySource.Contains(order.OriginName, StringComparer.CurrentCultureIgnoreCase))
                        continue;

                    var mdOrder = order.ToMDOrder();
                    // A missing place id throws, which lands in the general catch and records a
                    // delivery problem.
                    mdOrder.PlaceId = _client.GetPlaceId(_operationService.GetDepartmentId()) ?? throw new ArgumentException("Не удалось получить ID ресторана в Master Delivery");
                    
                    // Вычитаем из суммы заказа сумму уже оплаченную + оплаты с типом оплат из списка
                    mdOrder.Cost.CostValue = mdOrder.Cost.CostValue - 
                                             order.Payments.Where(payment => 
                                                 _paymentTypes.Contains(payment.Type.Name, StringComparer.OrdinalIgnoreCase) 
                                                 || payment.Status == PaymentStatus.Paid)
                                                 .Sum(payment => payment.Sum);

                    // Example: an order cost of 1000, an unpaid payment of a configured type for
                    // 300 and a Paid payment of 200 leave 500 to collect. A payment matching both
                    // rules counts once, because Where tests each payment once. If payments total
                    // 1200 the result is -200, so the cost is reset to a fresh Cost instead of
                    // sending a negative amount.
                    if (mdOrder.Cost.CostValue < 0)
                    {
                        _logger.Error("При вычитании из суммы заказа {Number} оплаченных платежей и онлайн типов оплат сумма получилась меньше 0", order.Number);
                        mdOrder.Cost = new Cost();
                    }
                    // The id returned by CreateOrder, which may be absent, and the current iiko
                    // delivery status go into the new stack state.
                    var orderState = orderData.NewObject(masterDeliveryId: _client.CreateOrder(mdOrder), orderStatus: order.DeliveryStatus);

                    if (orderState.MasterDeliveryId.HasValue)
                    {
                        
                        // The first remote status is read at once, so the stored state points
                        // straight at the handler for that status.
                        orderState.MasterDeliveryStatus = _client.CheckOrderStatus(orderState.MasterDeliveryId.Value);
                        _orderStackService.ChangeStatus(orderState);
                        _logger.Information(_informationSendOrderToMd,
                            order.Number, orderState.IikoDeliveryOrderId, orderState.Status, orderState.MasterDeliveryId, orderState.MasterDeliveryStatus);
                    }
                    else
                        _logger.Warning(_warningSendOrderToMd, order.Number);
                }
                catch (EntityNotFoundException nfEx)
                {
                    // The iiko order can't be loaded, so the entry is dropped rather than retried.
                    _logger.Error(nfEx, "Не удалось зайти заказ - [{orderId}]", orderData.IikoDeliveryOrderId);
                    _orderStackService.RemoveStatus(orderData);
                }
                catch (Exception ex)
                {
                    // Any other failure is logged and turned into a delivery problem on the iiko
                    // order. The entry is removed only when recording the problem succeeded;
                    // otherwise it stays and is retried on the next tick.
                    _logger.Error(ex, "При обработке нового заказа произошел сбой: {exMessage}", ex.Message);
                    if (_orderStackService.ChangeDeliveryProblem(orderData.IikoDeliveryOrderId, ex.Message))
                        _orderStackService.RemoveStatus(orderData);
                }
            }
        }

        /// <summary>
        /// Shared poller for intermediate statuses. It reads the remote status and attaches the
        /// courier once the courier is heading to the point. It stores the state only when the
        /// remote status changed, which hands the order to another handler.
        /// </summary>
        private void OrderPostedHandler(IReadOnlyList<MasterDeliveryOrder> deliveryOrders)
        {
            foreach (var orderData in deliveryOrders)
            {
                try
                {
                    var order = _operationService.GetDeliveryOrderById(orderData.IikoDeliveryOrderId);

                    _logger.Information("Execute [{Method}] \r\n" +
                                        "Order - [{OrderNum}:{OrderId}]/[{OrderMD}]\r\n" +
                                        "Status - [{OrderStatus}]/[{MDStatus}]",
                        nameof(OrderPostedHandler), order.Number, order.Id, orderData.MasterDeliveryId,
                        order.DeliveryStatus, orderData.MasterDeliveryStatus);

                    // Orders cancelled in iiko are switched to CanceledByRejection and left for
                    // OrderCanceledHandler. If that switch was not stored, the order continues
                    // through this handler.
                    if (IsCancelledOrder(orderData, order))
                        continue;

                    // Without a MasterDelivery id there is nothing to poll, and the entry is kept
                    // as it is.
                    if (orderData.MasterDeliveryId == null || orderData.MasterDeliveryId.Equals(Guid.Empty))
                        continue;

                    var status = _client.CheckOrderStatus(orderData.MasterDeliveryId.Value);
                    var orderState = orderData.NewObject(masterDeliveryStatus: status, orderStatus: order.DeliveryStatus);

                    // SetCourierToOrder stores the courier id itself, so the id is saved even when
                    // the status check below finds no change and skips the write.
                    if (status.Equals(StatusOrder.CourierToPoint))
                        orderState.CourierId = SetCourierToOrder(orderData, order)?.CourierId ?? Guid.Empty;
                    // An unchanged remote status means there is nothing new to store, so the stack
                    // is not rewritten on every tick.
                    if (orderData.MasterDeliveryStatus == status)
                        continue;
                       
                    _orderStackService.ChangeStatus(orderState);
                }
                catch (EntityNotFoundException nfEx)
                {
                    _logger.Error(nfEx, "Не удалось зайти заказ - [{orderId}]", orderData.IikoDeliveryOrderId);
                    _orderStackService.RemoveStatus(orderData);
                }
                catch (Exception ex)
                {
                    // Unlike OrderCreateHandler, other failures are not logged here. They only
                    // become a delivery problem, and the entry is dropped when that was recorded.
                    if (_orderStackService.ChangeDeliveryProblem(orderData.IikoDeliveryOrderId, ex.Message))
                        _orderStackService.RemoveStatus(orderData);
                }
            }
        }
        
        /// <summary>
        /// Fetches the MasterDelivery courier for the order. For orders still New with unprinted
        /// items, it confirms them and prints them to the kitchen. It writes the courier id to the
        /// stack when it differs from the stored one, and returns the courier or _emptyCourier.
        /// </summary>
        private Courier SetCourierToOrder(MasterDeliveryOrder orderData, IDeliveryOrder order)
        {
            // Falls back to _emptyCourier, so courier is never null below.
            var courier = _client.GetCourier(orderData.MasterDeliveryId.Value) ?? _emptyCourier;

            // The kitchen step runs only while the iiko order is New and at least one item is
            // still NotPrinted.
            if (order.DeliveryStatus.Equals(DeliveryStatus.New))
            {
                if (order.Items.Any(q => q.Status.Equals(OrderItemStatus.NotPrinted)))
                {
                    var cookingItems = order.GetOrderCookingItems();
                    
                    // The confirm time is set from the local clock before the cooking items are
                    // printed.
                    _operationService.ChangeDeliveryConfirmTime(DateTime.Now, order, _credentials);
                    _operationService.PrintOrderItems(_credentials, order, cookingItems);
                    _logger?.Information("Заказ [{OrderNum}:{OrderId}] был передан на кухню", order.Number, order.Id);
                    // Reloaded so the log line below uses the order state after printing.
                    order = _operationService.GetDeliveryOrderById(orderData.IikoDeliveryOrderId);
                }
            }
            
            // The courier is stored only when it differs from the one already recorded, so
            // repeated polls do not rewrite the same value. Only courierId is passed to NewObject
            // here.
            if (!orderData.CourierId.Equals(courier?.CourierId))
            {
                _logger?.Information("На заказ [{OrderNum}:{OrderId}] был назначен курьер {CourierName}, тел: {PhoneNumber}",
                    order.Number, order.Id, courier.CourierName, courier.PhoneNumber);
                _orderStackService.ChangeStatus(orderData.NewObject(courierId: courier?.CourierId ?? Guid.Empty));
            }

            return courier;
        }

        /// <summary>
        /// Handles orders stored as CourierAccepted. It re-reads the remote status and assigns the
        /// courier while the status still says accepted. For each order that gets past the checks,
        /// it writes the refreshed statuses back.
        /// </summary>
        private void CourierAcceptedHandler(IReadOnlyList<MasterDeliveryOrder> deliveryOrders)
        {
            foreach (var orderData in deliveryOrders)
            {
                try
                {
                    var order = _operationService.GetDeliveryOrderById(orderData.IikoDeliveryOrderId);

                    _logger.Information("Execute [{Method}] \r\n" +
                                        "Order - [{OrderNum}:{OrderId}]/[{OrderMD}]\r\n" +
                                        "Status - [{OrderStatus}]/[{MDStatus}]",
                        nameof(CourierAcceptedHandler), order.Number, order.Id, orderData.MasterDeliveryId,
                        order.DeliveryStatus, orderData.MasterDeliveryStatus);

                    if (IsCancelledOrder(orderData, order))
                        continue;

                    if (orderData.MasterDeliveryId == null || orderData.MasterDeliveryId.Equals(Guid.Empty))
                        continue;

                    var status = _client.CheckOrderStatus(orderData.MasterDeliveryId.Value);
                    Courier courier = null;
                    
                    // The courier is looked up only while the remote status is still
                    // CourierAccepted; if it has moved on, courierId stays null in the state
                    // written below.
                    if (status.Equals(StatusOrder.CourierAccepted))
                        courier = SetCourierToOrder(orderData, order);

                    // The state is written even when the status did not change, unlike
                    // OrderPostedHandler.
                    _orderStackService.ChangeStatus(orderData.NewObject(
                            masterDeliveryStatus: status, orderStatus: order.DeliveryStatus,
                            courierId: courier?.CourierId));
                }
                catch (EntityNotFoundException nfEx)
                {
                    _logger.Error(nfEx, "Не удалось зайти заказ - [{orderId}]", orderData.IikoDeliveryOrderId);
                    _orderStackService.RemoveStatus(orderData);
                }
                catch (Exception ex)
                {
                    if (_orderStackService.ChangeDeliveryProblem(orderData.IikoDeliveryOrderId, ex.Message))
                        _orderStackService.RemoveStatus(orderData);
                }
            }
        }

        /// <summary>
        /// Handles orders whose courier has picked them up. It prepares a New iiko order for
        /// sending, assigns the department's iiko courier and sends the delivery. It then stores
        /// the refreshed statuses.
        /// </summary>
        private void CourierReceivedOrderHandler(IReadOnlyList<MasterDeliveryOrder> deliveryOrders)
        {
            foreach (var orderData in deliveryOrders)
            {
                try
                {
                    var order = _operationService.GetDeliveryOrderById(orderData.IikoDeliveryOrderId);

                    _logger.Information("Execute [{Method}] \r\n" +
                                        "Order - [{OrderNum}:{OrderId}]/[{OrderMD}]\r\n" +
                                        "Status - [{OrderStatus}]/[{MDStatus}]",
                        nameof(CourierReceivedOrderHandler), order.Number, order.Id, orderData.MasterDeliveryId,
                        order.DeliveryStatus, orderData.MasterDeliveryStatus);

                    if (IsCancelledOrder(orderData, order))
                        continue;

                    if (orderData.MasterDeliveryId == null || orderData.MasterDeliveryId.Equals(Guid.Empty))
                        continue;

                    var status = _client.CheckOrderStatus(orderData.MasterDeliveryId.Value);

                    // The iiko-side dispatch runs only when MasterDelivery reports OrderReceived;
                    // otherwise only the new remote status is recorded.
                    if (status.Equals(StatusOrder.OrderReceived))
                    {
                        // This courier is used only for the final log line.
                        var courier = _client.GetCourier(orderData.MasterDeliveryId.Value) ?? _emptyCourier;

                        // A New order is prepared for sending and reloaded, so the Waiting check
                        // below sees the status after preparation within the same pass.
                        if (order.DeliveryStatus.Equals(DeliveryStatus.New))
                        {
                            _operationService.PrepareDeliveryForSending(_credentials, order, false);
                            order = _operationService.GetDeliveryOrderById(order.Id);
                        }

                        if (order.DeliveryStatus.Equals(DeliveryStatus.Waiting))
                        {
                            // The iiko courier comes from a cache-backed lookup, and its name is
                            // checked for the department code; when the code is absent, a
                            // NotFoundCourier delivery problem is recorded on the order.
                            var courierCache = _operationService.GetCourier(_cache, _logger);
                            var departmentCode = _operationService.GetDepartmentCode(_cache);

                            if (!courierCache.Name.Contains(departmentCode))
                            {
                                _orderStackService.ChangeDeliveryProblem(orderData.IikoDeliveryOrderId,
                                    $"[NotFoundCourier] Не удалось найти курьера {departmentCode}");
                                order = _operationService.GetDeliveryOrderById(order.Id);
                            }
                            // Assigns the courier, reloads the order, then sends it. Each reload
                            // gives the next editing call the order as changed by the previous
                            // one.
                            _operationService.ChangeDeliveryCourier(true, order, courierCache, _credentials);
                            order = _operationService.GetDeliveryOrderById(order.Id);
                            _operationService.SendDelivery(_credentials, order);
                            _logger?.Information("Заказ №{0} был отправлен клиенту.\r\nКурьер - {1}\r\nТелефон - {2}",
                                order.Number, courier.CourierName, courier.PhoneNumber);
                        }
                    }

                    // Stores the remote status and the iiko status after any sending, so a sent
                    // order carries its new iiko status in the stack.
                    _orderStackService.ChangeStatus(orderData.NewObject(masterDeliveryStatus: status, orderStatus: order.DeliveryStatus));
                    
                }
                catch (EntityNotFoundException nfEx)
                {
                    _logger.Error(nfEx, "Не удалось зайти заказ - [{orderId}]", orderData.IikoDeliveryOrderId);
                    _orderStackService.RemoveStatus(orderData);
                }
                catch (Exception ex)
                {
                    if (_orderStackService.ChangeDeliveryProblem(orderData.IikoDeliveryOrderId, ex.Message))
                        _orderStackService.RemoveStatus(orderData);
                }
            }
        }

        /// <summary>
        /// Handles the MasterDelivery Problem status. It copies the remote cancel reason into the
        /// iiko order as a delivery problem and stops tracking the order when that succeeds.
        /// </summary>
        private void ProblemOrderHandler(IReadOnlyList<MasterDeliveryOrder> deliveryOrders)
        {
            foreach (var orderData in deliveryOrders)
            {
                try
                {
                    var order = _operationService.GetDeliveryOrderById(orderData.IikoDeliveryOrderId);

                    _logger.Information("Execute [{Method}] \r\n" +
                                        "Order - [{OrderNum}:{OrderId}]/[{OrderMD}]\r\n" +
                                        "Status - [{OrderStatus}]/[{MDStatus}]",
                        nameof(ProblemOrderHandler), order.Number, order.Id, orderData.MasterDeliveryId,
                        order.DeliveryStatus, orderData.MasterDeliveryStatus);

                    if (IsCancelledOrder(orderData, order))
                        continue;

                    if (orderData.MasterDeliveryId == null || orderData.MasterDeliveryId.Equals(Guid.Empty))
                        continue;

                    var status = _client.CheckOrderStatus(orderData.MasterDeliveryId.Value);
                    // The full remote order is fetched for its CancelReason, which becomes the
                    // problem text.
                    var mdOrder = _client.GetOrder(orderData.MasterDeliveryId.Value);
                    
                    // The order leaves the stack only if both recording the problem and removing
                    // the entry succeed. Otherwise it falls through and its status is stored like
                    // any other update.
                    if (status.Equals(StatusOrder.Problem) && _orderStackService.ChangeDeliveryProblem(orderData.IikoDeliveryOrderId, mdOrder.CancelReason))
                    {
                        if (_orderStackService.RemoveStatus(orderData))
                            continue;
                    }

                    _orderStackService.ChangeStatus(orderData.NewObject(masterDeliveryStatus: status,
                        orderStatus: order.DeliveryStatus));
                }
                catch (EntityNotFoundException nfEx)
                {
                    _logger.Error(nfEx, "Не удалось зайти заказ - [{orderId}]", orderData.IikoDeliveryOrderId);
                    _orderStackService.RemoveStatus(orderData);
                }
                catch (Exception ex)
                {
                    if (_orderStackService.ChangeDeliveryProblem(orderData.IikoDeliveryOrderId, ex.Message))
                        _orderStackService.RemoveStatus(orderData);
                }
            }
        }

        /// <summary>
        /// Closes delivered orders in iiko by marking them delivered with the current time, then
        /// stops tracking them.
        /// </summary>
        private void OrderDeliveredHandler(IReadOnlyList<MasterDeliveryOrder> deliveryOrders)
        {
            foreach (var orderData in deliveryOrders)
            {
                try
                {
                    var order = _operationService.GetDeliveryOrderById(orderData.IikoDeliveryOrderId);

                    _logger.Information("Execute [{Method}] \r\n" +
                                        "Order - [{OrderNum}:{OrderId}]/[{OrderMD}]\r\n" +
                                        "Status - [{OrderStatus}]/[{MDStatus}]",
                        nameof(OrderDeliveredHandler), order.Number, order.Id, orderData.MasterDeliveryId,
                        order.DeliveryStatus, orderData.MasterDeliveryStatus);

                    if (IsCancelledOrder(orderData, order))
                        continue;

                    if (orderData.MasterDeliveryId == null || orderData.MasterDeliveryId.Equals(Guid.Empty))
                        continue;

                    var status = _client.CheckOrderStatus(orderData.MasterDeliveryId.Value);

                    // Completion in iiko needs both a Delivered remote status and an iiko order
                    // that is OnWay; in any other combination only the statuses are refreshed.
                    if (status.Equals(StatusOrder.Delivered))
                        if (order.DeliveryStatus.Equals(DeliveryStatus.OnWay))
                        {
                            // The delivered flag and the actual delivery time go into one edit
                            // session and are submitted together.
                            var changeOrder = _operationService.CreateEditSession();
                            changeOrder.SetDeliveryDelivered(order);
                            changeOrder.ChangeDeliveryActualDeliverTime(DateTime.Now, order);
                            _operationService.SubmitChanges(_credentials, changeOrder);
                            _logger?.Information("Заказ {0} был доставлен", order.Number);
                            // After a successful removal the order is done; if RemoveStatus
                            // returns false, the code falls through and stores the status.
                            if(_orderStackService.RemoveStatus(orderData))
                                continue;
                        }

                    _orderStackService.ChangeStatus(orderData.NewObject(masterDeliveryStatus: status,
                        orderStatus: order.DeliveryStatus));
                }
                catch (EntityNotFoundException nfEx)
                {
                    _logger.Error(nfEx, "Не удалось зайти заказ - [{orderId}]", orderData.IikoDeliveryOrderId);
                    _orderStackService.RemoveStatus(orderData);
                }
                catch (Exception ex)
                {
                    if (_orderStackService.ChangeDeliveryProblem(orderData.IikoDeliveryOrderId, ex.Message))
                        _orderStackService.RemoveStatus(orderData);
                }
            }
        }

        /// <summary>
        /// Cancels orders on both sides. For New iiko orders it deletes printed items with a loss
        /// write-off and cancels the delivery. It then cancels the remote order with the
        /// CanceledInIIKO code and the iiko cancel comment.
        /// </summary>
        private void OrderCanceledHandler(IReadOnlyList<MasterDeliveryOrder> deliveryOrders)
        {
            foreach (var orderData in deliveryOrders)
            {
                try
                {
                    var order = _operationService.GetDeliveryOrderById(orderData.IikoDeliveryOrderId);
                    _logger.Information("Execute [{Method}] \r\n" +
                                        "Order - [{OrderNum}:{OrderId}]/[{OrderMD}]\r\n" +
                                        "Status - [{OrderStatus}]/[{MDStatus}]",
                        nameof(OrderCanceledHandler), order.Number, order.Id, orderData.MasterDeliveryId,
                        order.DeliveryStatus, orderData.MasterDeliveryStatus);

                    // With no MasterDelivery id there is nothing to cancel remotely, so the entry
                    // is just dropped.
                    if (orderData.MasterDeliveryId == null || orderData.MasterDeliveryId.Equals(Guid.Empty))
                    {
                        _orderStackService.RemoveStatus(orderData);
                        continue;
                    }

                    var mdOrder = _client.GetOrder(orderData.MasterDeliveryId.Value);
                    // A default reason gives non-null text to the problem message, the item
                    // deletion and the iiko cancellation below.
                    mdOrder.CancelReason ??= "Заказ был отменен в MD";
                    
                    // The iiko-side cancellation runs only for orders still New; orders already
                    // cancelled in iiko, such as those moved here by IsCancelledOrder, go straight
                    // to the remote cancel.
                    if (order.DeliveryStatus.Equals(DeliveryStatus.New))
                    {
                        // Paid payments are only flagged as a delivery problem carrying the
                        // reason; they are not changed here.
                        if (order.Payments.Any(q => q.Status.Equals(PaymentStatus.Paid)))
                        {
                            _orderStackService.ChangeDeliveryProblem(orderData.IikoDeliveryOrderId,"ЗАКАЗ ОТМЕНЕН: " + mdOrder?.CancelReason);
                        }

                        // Items with a PrintTime that are not deleted are deleted with a write-off
                        // before the delivery is cancelled.
                        var printedOrderItems = order.Items.Where(q => q.PrintTime.HasValue && !q.Deleted).ToList();
                        
                        if (printedOrderItems.Count > 0)
                        {
                            var session = PluginContext.Operations.CreateEditSession();
                            // Takes the last active removal type with a Loss write-off. If there
                            // is none, Last throws and the general catch records a delivery
                            // problem.
                            var removalType = PluginContext.Operations.GetActiveRemovalTypes()
                                .Last(rt => rt.WriteoffType.Equals(WriteoffType.Loss));
                            session.DeletePrintedOrderItems(mdOrder?.CancelReason,
                                WriteoffOptions.Auto(removalType), order, printedOrderItems);
                            PluginContext.Operations.SubmitChanges(_credentials, session);
                            // Reloaded so CancelNewDelivery works on the order without the deleted
                            // items.
                            order = PluginContext.Operations.GetDeliveryOrderById(order.Id);
                        }
                        
                        // The cancel cause comes from a cached lookup, and the MasterDelivery
                        // reason is passed along with it.
                        _operationService.CancelNewDelivery(_credentials, order,
                            _operationService.GetCancelCause(_cache), mdOrder?.CancelReason);
                    }

                    // The entry is removed only when MasterDelivery confirms the cancellation; a
                    // false result leaves it in place, so the whole handler runs again for it on
                    // the next tick.
                    if (_client.CancelOrder(orderData.MasterDeliveryId.Value, CancelCode.CanceledInIIKO, order.CancelComment))
                        _orderStackService.RemoveStatus(orderData);
                }
                catch (EntityNotFoundException nfEx)
                {
                    _logger.Error(nfEx, "Не удалось зайти заказ - [{orderId}]", orderData.IikoDeliveryOrderId);
                    _orderStackService.RemoveStatus(orderData);
                }
                catch (Exception ex)
                {
                    if (_orderStackService.ChangeDeliveryProblem(orderData.IikoDeliveryOrderId, ex.Message))
                        _orderStackService.RemoveStatus(orderData);
                }
            }
        }

        /// <summary>
        /// Handles the MasterDelivery PaymentError status. The remote cancel reason is recorded as
        /// a delivery problem, and then the order is removed.
        /// </summary>
        private void PaymentErrorHandler(IReadOnlyList<MasterDeliveryOrder> deliveryOrders)
        {
            foreach (var orderData in deliveryOrders)
            {
                try
                {
                    var order = _operationService.GetDeliveryOrderById(orderData.IikoDeliveryOrderId);
                    _logger.Information("Execute [{Method}] \r\n" +
                                        "Order - [{OrderNum}:{OrderId}]/[{OrderMD}]\r\n" +
                                        "Status - [{OrderStatus}]/[{MDStatus}]",
                        nameof(PaymentErrorHandler), order.Number, order.Id, orderData.MasterDeliveryId,
                        order.DeliveryStatus, orderData.MasterDeliveryStatus);

                    if (IsCancelledOrder(orderData, order))
                        continue;
                
                    if (orderData.MasterDeliveryId == null || orderData.MasterDeliveryId.Equals(Guid.Empty))
                        continue;
                    
                    var status = _client.CheckOrderStatus(orderData.MasterDeliveryId.Value);
                    var mdOrder = _client.GetOrder(orderData.MasterDeliveryId.Value);
                    
                    // Unlike ProblemOrderHandler, the order is skipped after RemoveStatus whether
                    // or not the removal succeeded.
                    if (status.Equals(StatusOrder.PaymentError) && _orderStackService.ChangeDeliveryProblem(orderData.IikoDeliveryOrderId, mdOrder.CancelReason))
                    {
                        _orderStackService.RemoveStatus(orderData);
                        continue;
                   }
                
                    _orderStackService.ChangeStatus(orderData.NewObject(masterDeliveryStatus: status,
                        orderStatus: order.DeliveryStatus));
                }
                catch (EntityNotFoundException nfEx)
                {
                    _logger.Error(nfEx, "Не удалось зайти заказ - [{orderId}]", orderData.IikoDeliveryOrderId);
                    _orderStackService.RemoveStatus(orderData);
                }
                catch (Exception ex)
                {
                    if (_orderStackService.ChangeDeliveryProblem(orderData.IikoDeliveryOrderId, ex.Message))
                        _orderStackService.RemoveStatus(orderData);
                }
            }
        }

        /// <summary>
        /// Checks whether the iiko order is already cancelled. If so, it moves the stack entry to
        /// CanceledByRejection so OrderCanceledHandler picks it up on a later pass.
        /// </summary>
        private bool IsCancelledOrder(MasterDeliveryOrder orderData, IDeliveryOrder order)
        {
            try
            {
                if (order.DeliveryStatus.Equals(DeliveryStatus.Cancelled))
                {
                    _logger.Information("Execute [{Method}] \r\n" +
                        "Order - [{OrderNum}:{OrderId}]/[{OrderMD}]\r\n" +
                        "Status - [{OrderStatus}]/[{MDStatus}]",
                        nameof(IsCancelledOrder), order.Number, order.Id, orderData.MasterDeliveryId,
                        order.DeliveryStatus, orderData.MasterDeliveryStatus);
                    // The result is the stack's answer to ChangeStatus, so callers skip the order
                    // only when the move to CanceledByRejection was stored.
                    return _orderStackService.ChangeStatus(orderData.NewObject(
                                                   masterDeliveryStatus: StatusOrder.CanceledByRejection, 
                                                   orderStatus: DeliveryStatus.Cancelled));
                }

                return false;
            }
            catch (Exception ex)
            {
                // Failures are logged and reported as false, so the calling handler keeps
                // processing the order.
                _logger?.Error(ex, "При переводе заказа №{Number} в статус отмены произошел сбой: {exMessage}", order.Number, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stops the 30-second polling by disposing its subscription; no further handler passes
        /// start afterwards.
        /// </summary>
        public void Dispose()
        {
            _disposable?.Dispose();
        }
        
        /// <summary>
        /// Signature shared by every status handler. Each receives the orders currently stored
        /// under one status and catches failures per order, so one failing order does not stop the
        /// rest.
        /// </summary>
        private delegate void OrderHandler(IReadOnlyList<MasterDeliveryOrder> deliveryOrders);
    }
}
