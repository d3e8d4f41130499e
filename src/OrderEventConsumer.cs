/*
 * Forwards order events (placed, paid, refunded and status changed) to the injected accounting
 * service, one handler per event type, each awaiting the matching service call. A status change
 * reaches the service only when an order newly moves into the Cancelled state.
 */
using MelveVo.Plugin.Misc.XeroAccounting.Services;
using Nop.Core.Domain.Orders;
using Nop.Services.Events;

namespace MelveVo.Plugin.Misc.XeroAccounting;

/// <summary>
/// Routes order events to the accounting service.
/// </summary>
public class OrderEventConsumer :
    IConsumer<OrderPlacedEvent>,
    IConsumer<OrderPaidEvent>,
    IConsumer<OrderRefundedEvent>,
    IConsumer<OrderStatusChangedEvent>
{
    #region Fields

    private readonly IXeroAccountingService _xeroAccountingService;

    #endregion

    #region Ctor

    public OrderEventConsumer(IXeroAccountingService xeroAccountingService)
    {
        _xeroAccountingService = xeroAccountingService;
    }

    #endregion

    #region Methods

    public async Task HandleEventAsync(OrderPlacedEvent eventMessage)
    {
        await _xeroAccountingService.HandleOrderPlacedAsync(eventMessage.Order);
    }

    public async Task HandleEventAsync(OrderPaidEvent eventMessage)
    {
        await _xeroAccountingService.HandleOrderPaidAsync(eventMessage.Order);
    }

    public async Task HandleEventAsync(OrderRefundedEvent eventMessage)
    {
        // The refunded amount is taken from the event, not recomputed from the order.
        await _xeroAccountingService.HandleOrderRefundedAsync(eventMessage.Order, eventMessage.Amount);
    }

    public async Task HandleEventAsync(OrderStatusChangedEvent eventMessage)
    {
        // A null order makes the comparison false, so nothing is sent. The previous-status check
        // stops an order re-saved as Cancelled from being cancelled twice: Pending to Cancelled
        // calls the service, while Cancelled to Cancelled does not.
        if (eventMessage.Order?.OrderStatus == OrderStatus.Cancelled
            && eventMessage.PreviousOrderStatus != OrderStatus.Cancelled)
            await _xeroAccountingService.HandleOrderCancelledAsync(eventMessage.Order);
    }

    #endregion
}
