using Client.MasterDelivery.Enums;
using Plugin.App.Models;

namespace Plugin.App.Interfaces
{
    /// <summary>
    /// Стек заказов доставки, переданных или передаваемых в MasterDelivery
    /// </summary>
    public interface IMDOrderStackService
    {
        IReadOnlyList<MasterDeliveryOrder> GetListOrderInStatus(StatusOrder status);
        bool ChangeStatus(MasterDeliveryOrder order);
        bool RemoveStatus(MasterDeliveryOrder order);
        bool ChangeDeliveryProblem(Guid iikoDeliveryOrderId, string problem);
    }
}
