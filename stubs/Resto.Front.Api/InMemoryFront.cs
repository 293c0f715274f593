// Stand-in for iikoFront itself: one restaurant held in memory behind IOperationService.
// Each call really changes its state: New -> Waiting -> OnWay -> Delivered or Cancelled, items, courier, times, problem.
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;

namespace Resto.Front.Api
{
    /// <summary>
    /// Every ICredentials argument is ignored in this stub, so the tests can pass null; iikoFront
    /// checks each such call against the given user's rights.
    /// </summary>
    public class InMemoryFront : IOperationService, INotificationService
    {
        private static int _lastNumber;

        public InMemoryFront(string departmentCode, string courierName)
        {
            Restaurant = new Restaurant(Guid.NewGuid(), departmentCode);
            Users = new Dictionary<IUser, Role[]> { { new User(courierName, UserType.Employee), new[] { new Role("Курьер") } } };
        }

        public Restaurant Restaurant { get; }
        public Dictionary<IUser, Role[]> Users { get; }
        public List<DeliveryOrder> Orders { get; } = new List<DeliveryOrder>();
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType> { new PaymentType("Cash"), new PaymentType("Online") };
        public List<IDeliveryCancelCause> CancelCauses { get; } = new List<IDeliveryCancelCause> { new DeliveryCancelCause("Другое"), new DeliveryCancelCause("Клиент отказался") };
        public List<RemovalType> RemovalTypes { get; } = new List<RemovalType> { new RemovalType("Порча", WriteoffType.Loss) };

        public event Action<IDeliveryOrder> DeliveryOrderCreated;

        public DeliveryOrder CreateDelivery(decimal sum, string origin, params PaymentItem[] payments)
        {
            var order = new DeliveryOrder
            {
                Id = Guid.NewGuid(), Number = Interlocked.Increment(ref _lastNumber), Phone = "+79990000000", Address = "ул. Ленина, 1",
                ResultSum = sum, OriginName = origin, Payments = payments, Items = new[] { new OrderCookingItem() }
            };
            lock (Orders)
                Orders.Add(order);
            DeliveryOrderCreated?.Invoke(order);
            return order;
        }

        public Restaurant GetHostRestaurant() => Restaurant;

        public IReadOnlyList<IUser> GetUsers() => Users.Keys.ToList();

        public IReadOnlyList<Role> GetUserRoles(IUser user) => Users[user];

        public IReadOnlyList<IDeliveryCancelCause> GetDeliveryCancelCauses() => CancelCauses;

        public IDeliveryOrder GetDeliveryOrderById(Guid id)
        {
            lock (Orders)
                return Orders.FirstOrDefault(order => order.Id == id) ?? throw new EntityNotFoundException($"Delivery order {id} not found");
        }

        public void PrepareDeliveryForSending(ICredentials credentials, IDeliveryOrder order, bool throwOnChanges) =>
            ((DeliveryOrder)order).Move(DeliveryStatus.New, DeliveryStatus.Waiting);

        public void ChangeDeliveryCourier(bool checkCourier, IDeliveryOrder order, IUser courier, ICredentials credentials) =>
            ((DeliveryOrder)order).Courier = courier;

        public void SendDelivery(ICredentials credentials, IDeliveryOrder order) =>
            ((DeliveryOrder)order).Move(DeliveryStatus.Waiting, DeliveryStatus.OnWay);

        public void ChangeDeliveryConfirmTime(DateTime time, IDeliveryOrder order, ICredentials credentials) =>
            ((DeliveryOrder)order).ConfirmTime = time;

        public void PrintOrderItems(ICredentials credentials, IDeliveryOrder order, IEnumerable<IOrderItem> items)
        {
            foreach (OrderCookingItem item in items)
                (item.Status, item.PrintTime) = (OrderItemStatus.Printed, DateTime.Now);
        }

        public IEditSession CreateEditSession() => new EditSession();

        public void SubmitChanges(ICredentials credentials, IEditSession session) => ((EditSession)session).Changes.ForEach(change => change());

        public IReadOnlyList<RemovalType> GetActiveRemovalTypes() => RemovalTypes;

        public void CancelNewDelivery(ICredentials credentials, IDeliveryOrder order, IDeliveryCancelCause cause, string comment)
        {
            var delivery = (DeliveryOrder)order;
            delivery.Move(DeliveryStatus.New, DeliveryStatus.Cancelled);
            (delivery.CancelCause, delivery.CancelComment) = (cause, comment);
        }
    }

    public class EditSession : IEditSession
    {
        public List<Action> Changes { get; } = new List<Action>();

        public void SetDeliveryDelivered(IDeliveryOrder order) =>
            Changes.Add(() => ((DeliveryOrder)order).Move(DeliveryStatus.OnWay, DeliveryStatus.Delivered));

        public void ChangeDeliveryActualDeliverTime(DateTime time, IDeliveryOrder order) =>
            Changes.Add(() => ((DeliveryOrder)order).ActualDeliverTime = time);

        public void DeletePrintedOrderItems(string comment, WriteoffOptions options, IDeliveryOrder order, IEnumerable<IOrderItem> items) =>
            Changes.Add(() =>
            {
                foreach (OrderCookingItem item in items)
                    item.Deleted = true;
            });

        public void ChangeDeliveryProblem(string problem, IDeliveryOrder order) =>
            Changes.Add(() => ((DeliveryOrder)order).Problem = problem);
    }

    public class OrderCookingItem : IOrderCookingItem
    {
        public OrderItemStatus Status { get; set; }
        public DateTime? PrintTime { get; set; }
        public bool Deleted { get; set; }
    }

    public class DeliveryOrder : IDeliveryOrder
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public DeliveryStatus DeliveryStatus { get; set; }
        public string OriginName { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
        public decimal ResultSum { get; set; }
        public IReadOnlyList<PaymentItem> Payments { get; set; }
        public IReadOnlyList<IOrderItem> Items { get; set; }
        public string CancelComment { get; set; }
        public IDeliveryCancelCause CancelCause { get; set; }
        public IUser Courier { get; set; }
        public DateTime? ConfirmTime { get; set; }
        public DateTime? ActualDeliverTime { get; set; }
        public string Problem { get; set; }

        public void Move(DeliveryStatus from, DeliveryStatus to)
        {
            if (DeliveryStatus != from)
                throw new InvalidOperationException($"Delivery order {Number} is {DeliveryStatus}, not {from}");
            DeliveryStatus = to;
        }
    }
}
