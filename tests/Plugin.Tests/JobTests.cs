using Client.MasterDelivery.Enums;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace Plugin.Tests
{
    public class Start
    {
        [Fact]
        public async Task PluginPollsAndGivesProblemWithoutPlace_StopsWhenDisposed()
        {
            var first = Host.FrontWithoutPlace.CreateDelivery(1000, null);
            // Host registers places only for Front and FrontWithoutCodedCourier, so this
            // department has none and its first delivery is expected to get this problem.
            await Host.Until(() => first.Problem != null);
            Assert.Equal("Не удалось получить ID ресторана в Master Delivery", first.Problem);

            Host.PluginWithoutPlace.Dispose();
            var second = Host.FrontWithoutPlace.CreateDelivery(1000, null);
            // 40 seconds outlasts one 30-second poll, so a plugin that was still running would
            // have marked the second order by now.
            await Task.Delay(TimeSpan.FromSeconds(40));
            Assert.Null(second.Problem);
        }
    }

    public class HandOver
    {
        [Fact]
        public async Task NewDeliveryIsSentWithPlaceAndCostLessPaid_CancelledIsDropped()
        {
            var cash = Host.Front.PaymentTypes[0];
            // Expected cost is 800 = 1000 − 200 paid; the unpaid cash 100 is not subtracted.
            var order = Host.Front.CreateDelivery(1000, null, new PaymentItem(cash, PaymentStatus.Paid, 200), new PaymentItem(cash, PaymentStatus.NotPaid, 100));
            var cancelled = Host.Front.CreateDelivery(1000, null);
            Host.Front.CancelNewDelivery(null, cancelled, Host.Front.CancelCauses[0], "Ошибка");

            await Host.Until(() => Host.Md(order.Number) != null);
            Assert.Equal(800, Host.Md(order.Number).Order.Cost.CostValue);
            Assert.Equal(Host.Place(Host.Front), Host.Md(order.Number).Order.PlaceId);
            Assert.Null(Host.Md(cancelled.Number));
        }

        [Fact]
        public async Task CostBelowZeroIsSentEmpty_OriginNotInSourcesWaits()
        {
            var overpaid = Host.Front.CreateDelivery(100, null, new PaymentItem(Host.Front.PaymentTypes[0], PaymentStatus.Paid, 300));
            var foreign = Host.Front.CreateDelivery(1000, "Агрегатор");

            await Host.Until(() => Host.Md(overpaid.Number) != null);
            Assert.Equal(0, Host.Md(overpaid.Number).Order.Cost.CostValue);
            // An origin missing from the configured delivery sources is expected to be neither
            // sent nor given a problem.
            Assert.Null(Host.Md(foreign.Number));
            Assert.Null(foreign.Problem);
        }
    }

    public class CourierAccepted
    {
        [Fact]
        public async Task NewOrderIsPrintedToKitchenWithConfirmTime()
        {
            var order = await Host.HandedOver(Host.Front);
            Host.Move(order.Number, StatusOrder.CourierAccepted, "Иван");

            await Host.Until(() => order.Items[0].Status == OrderItemStatus.Printed);
            Assert.NotNull(order.ConfirmTime);
        }
    }

    public class CourierReceived
    {
        [Fact]
        public async Task DeliveryIsSentWithCourierOfDepartment()
        {
            var order = await Host.HandedOver(Host.Front);
            Host.Move(order.Number, StatusOrder.OrderReceived, "Иван");

            await Host.Until(() => order.DeliveryStatus == DeliveryStatus.OnWay);
            // MasterDelivery names the courier Иван, yet the expected front courier is the
            // department's user whose name holds the code MSK01.
            Assert.Equal("Курьер MSK01", order.Courier.Name);
            Assert.Null(order.Problem);
        }

        [Fact]
        public async Task CourierWithoutDepartmentCodeGivesProblem()
        {
            var order = await Host.HandedOver(Host.FrontWithoutCodedCourier);
            Host.Move(order.Number, StatusOrder.OrderReceived, "Иван");

            await Host.Until(() => order.DeliveryStatus == DeliveryStatus.OnWay);
            // KZN01's only user, Курьер Петров, lacks the department code, so the delivery is
            // still sent but gets a problem with this tag.
            Assert.StartsWith("[NotFoundCourier]", order.Problem);
        }
    }

    public class Delivered
    {
        [Fact]
        public async Task DeliveryOnWayIsDeliveredWithActualTime()
        {
            var order = await Host.HandedOver(Host.Front);
            Host.Move(order.Number, StatusOrder.OrderReceived, "Иван");
            // This wait is needed because the stub moves an order to Delivered only from OnWay and
            // throws otherwise.
            await Host.Until(() => order.DeliveryStatus == DeliveryStatus.OnWay);

            Host.Move(order.Number, StatusOrder.Delivered);
            await Host.Until(() => order.DeliveryStatus == DeliveryStatus.Delivered);
            Assert.NotNull(order.ActualDeliverTime);
        }
    }

    public class Problem
    {
        [Theory]
        [InlineData(StatusOrder.Problem)]
        [InlineData(StatusOrder.PaymentError)]
        public async Task ProblemIsMarkedWithReasonOfMasterDelivery(StatusOrder status)
        {
            var order = await Host.HandedOver(Host.Front);
            Host.Move(order.Number, status, reason: "Нет курьеров");

            await Host.Until(() => order.Problem == "Нет курьеров");
        }
    }

    public class Cancelled
    {
        [Fact]
        public async Task CancelledInMasterDeliveryCancelsPaidNewDelivery()
        {
            var order = await Host.HandedOver(Host.Front, new PaymentItem(Host.Front.PaymentTypes[1], PaymentStatus.Paid, 1000));
            Host.Move(order.Number, StatusOrder.CourierAccepted, "Иван");
            // A print time means the item went to the kitchen, so the cancellation below also has
            // to write off a printed item.
            await Host.Until(() => order.Items[0].PrintTime != null);

            Host.Move(order.Number, StatusOrder.Canceled, reason: "Клиент недоступен");
            // In the stub, Cancelled is reachable only from New through CancelNewDelivery, so the
            // order must still be New after printing.
            await Host.Until(() => order.DeliveryStatus == DeliveryStatus.Cancelled);
            Assert.Equal("ЗАКАЗ ОТМЕНЕН: Клиент недоступен", order.Problem);
            Assert.True(order.Items[0].Deleted);
            Assert.Equal("Другое", order.CancelCause.Name);
            await Host.Until(() => Host.Md(order.Number).CancelCode == CancelCode.CanceledInIIKO);
        }

        [Fact]
        public async Task CancelledInFrontCancelsMasterDeliveryOrderWithComment()
        {
            var order = await Host.HandedOver(Host.Front);
            Host.Front.CancelNewDelivery(null, order, Host.Front.CancelCauses[1], "Клиент передумал");

            await Host.Until(() => Host.Md(order.Number).Status == StatusOrder.Canceled);
            Assert.Equal("Клиент передумал", Host.Md(order.Number).CancelComment);
        }
    }

    public class Settings
    {
        [Fact]
        public async Task EditedSettingsApplyAtNextPoll_EvenAfterHalfWrittenSave()
        {
            // A half-written file makes the watcher's read throw JsonException, which
            // BaseConfigurationService turns into a default value instead of failing.
            File.WriteAllText(Host.SettingsPath, "{\"PaymentTypes\": [");
            // Three seconds outlast the one-second throttle, so each write is read on its own.
            await Task.Delay(TimeSpan.FromSeconds(3));
            Host.WriteSettings(new List<string> { "Online" }, new List<string> { "Сайт" });
            await Task.Delay(TimeSpan.FromSeconds(3));
            var order = Host.Front.CreateDelivery(1000, "Сайт", new PaymentItem(Host.Front.PaymentTypes[1], PaymentStatus.NotPaid, 300));

            await Host.Until(() => Host.Md(order.Number) != null);
            // 700 = 1000 − 300: unpaid Online is now a listed payment type and is expected to be
            // subtracted, unlike the unpaid cash in HandOver.
            Assert.Equal(700, Host.Md(order.Number).Order.Cost.CostValue);
        }
    }
}
