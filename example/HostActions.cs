// The host's part for the plug-in: the admin actions of nopCommerce that the plug-in reacts to. Each changes the
// order as nopCommerce would and publishes the event to the registered consumers, then answers with the order and
// the plug-in's sync records for it.
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Events;
using Nop.Services.ScheduleTasks;
using Nop.Web.Areas.Admin.Models.Common;

namespace Example;

public static class HostActions
{
    public static void Map(WebApplication app)
    {
        var admin = app.MapGroup("/Admin/Example");

        admin.MapGet("/Orders", (IServiceProvider services) =>
            services.GetRequiredService<IRepository<Order>>().Table.OrderBy(order => order.Id).Select(order => Answer(services, order)).ToList());

        admin.MapPost("/PlaceOrder", async (IServiceProvider services, IEventPublisher events,
            int customerId, int productId, int? combinationId, int? quantity, string paymentMethod) =>
        {
            var customer = await services.GetRequiredService<IRepository<Customer>>().GetByIdAsync(customerId);
            var product = await services.GetRequiredService<IRepository<Product>>().GetByIdAsync(productId);
            var combination = await services.GetRequiredService<IRepository<ProductAttributeCombination>>().GetByIdAsync(combinationId);
            if (customer is null || product is null || (combinationId.HasValue && combination?.ProductId != productId))
                return Results.NotFound("No such customer, product or combination.");

            var order = await StoreSeed.PlaceOrderAsync(services, customer, paymentMethod ?? CheckMoneyOrderPaymentMethod.SystemName,
                [new OrderLine(product, combination, quantity ?? 1)]);
            await events.PublishAsync(new OrderPlacedEvent(order));

            return Results.Ok(Answer(services, order));
        });

        admin.MapPost("/MarkPaid/{orderId:int}", (IServiceProvider services, IEventPublisher events, int orderId) =>
            ChangeOrderAsync(services, orderId, async order =>
            {
                order.PaymentStatus = PaymentStatus.Paid;
                order.PaidDateUtc = DateTime.UtcNow;
                if (order.OrderStatus == OrderStatus.Pending)
                    order.OrderStatus = OrderStatus.Processing;
                await services.GetRequiredService<IRepository<Order>>().UpdateAsync(order);
                await events.PublishAsync(new OrderPaidEvent(order));
            }));

        //without an amount the whole order is refunded
        admin.MapPost("/Refund/{orderId:int}", (IServiceProvider services, IEventPublisher events, int orderId, decimal? amount) =>
            ChangeOrderAsync(services, orderId, async order =>
            {
                var refunded = Math.Min(amount ?? order.OrderTotal, order.OrderTotal);
                order.PaymentStatus = refunded >= order.OrderTotal ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded;
                await services.GetRequiredService<IRepository<Order>>().UpdateAsync(order);
                await events.PublishAsync(new OrderRefundedEvent(order, refunded));
            }));

        admin.MapPost("/Cancel/{orderId:int}", (IServiceProvider services, IEventPublisher events, int orderId) =>
            ChangeOrderAsync(services, orderId, async order =>
            {
                var previous = order.OrderStatus;
                order.OrderStatus = OrderStatus.Cancelled;
                await services.GetRequiredService<IRepository<Order>>().UpdateAsync(order);
                await events.PublishAsync(new OrderStatusChangedEvent(order, previous));
            }));

        //nopCommerce's "Run now" on its schedule tasks list; answers with the host's log entries written meanwhile
        admin.MapPost("/RunTask", async (IServiceProvider services, IScheduleTaskService tasks, IRepository<Log> log, string type) =>
        {
            var task = await tasks.GetTaskByTypeAsync(type);
            if (task is null)
                return Results.NotFound($"No schedule task has the type '{type}'.");

            //the type name may leave out the assembly
            var taskType = Type.GetType(task.Type)
                ?? AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(task.Type)).FirstOrDefault(found => found is not null);
            if (taskType is null)
                return Results.Problem($"The type '{task.Type}' of the task '{task.Name}' could not be loaded.");

            var logged = log.Table.Count();
            await ((IScheduleTask)ActivatorUtilities.CreateInstance(services, taskType)).ExecuteAsync();

            return Results.Ok(new
            {
                task = task.Name,
                log = log.Table.OrderBy(entry => entry.Id).Skip(logged).Select(entry => $"{entry.LogLevel}: {entry.ShortMessage} {entry.FullMessage}".TrimEnd()).ToList()
            });
        });

        admin.MapGet("/SystemWarnings", async (IEventPublisher events) =>
        {
            var warnings = new List<SystemWarningModel>();
            await events.PublishAsync(new SystemWarningCreatedEvent(warnings));

            return warnings;
        });
    }

    private static async Task<IResult> ChangeOrderAsync(IServiceProvider services, int orderId, Func<Order, Task> change)
    {
        var order = await services.GetRequiredService<IRepository<Order>>().GetByIdAsync(orderId);
        if (order is null)
            return Results.NotFound($"No order has the id {orderId}.");

        await change(order);

        return Results.Ok(Answer(services, order));
    }

    private static object Answer(IServiceProvider services, Order order) => new
    {
        order = new { order.Id, order.CustomerId, order.OrderStatus, order.PaymentStatus, order.OrderTotal },
        exports = services.GetRequiredService<IRepository<XeroOrderSync>>().Table.Where(record => record.OrderId == order.Id).ToList(),
        refunds = services.GetRequiredService<IRepository<XeroRefundSync>>().Table.Where(record => record.OrderId == order.Id).ToList()
    };
}
