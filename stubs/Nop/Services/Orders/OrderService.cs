// Stand-in for nopCommerce, the host program (not on NuGet): the order service, reading the order repositories.
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Data;

namespace Nop.Services.Orders;

public interface IOrderService
{
    Task<Order> GetOrderByIdAsync(int orderId);

    /// <summary>
    /// The orders with those ids (deleted ones included), in the order of the ids.
    /// </summary>
    Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds);

    /// <summary>
    /// One page of the orders (not deleted) matching the filters, newest first; a 0 id, a null or empty
    /// text or list, or a null date does not filter.
    /// </summary>
    Task<IPagedList<Order>> SearchOrdersAsync(int storeId = 0, int vendorId = 0, int customerId = 0, int productId = 0,
        int affiliateId = 0, int warehouseId = 0, int billingCountryId = 0, string paymentMethodSystemName = null,
        DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
        List<int> osIds = null, List<int> psIds = null, List<int> ssIds = null,
        string billingPhone = null, string billingEmail = null,
        int pageIndex = 0, int pageSize = int.MaxValue);

    Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);

    Task InsertOrderNoteAsync(OrderNote orderNote);
}

public class OrderService : IOrderService
{
    private readonly IRepository<Address> _addressRepository;
    private readonly IRepository<Order> _orderRepository;
    private readonly IRepository<OrderItem> _orderItemRepository;
    private readonly IRepository<OrderNote> _orderNoteRepository;
    private readonly IRepository<Product> _productRepository;

    public OrderService(IRepository<Address> addressRepository,
        IRepository<Order> orderRepository,
        IRepository<OrderItem> orderItemRepository,
        IRepository<OrderNote> orderNoteRepository,
        IRepository<Product> productRepository)
    {
        _addressRepository = addressRepository;
        _orderRepository = orderRepository;
        _orderItemRepository = orderItemRepository;
        _orderNoteRepository = orderNoteRepository;
        _productRepository = productRepository;
    }

    public Task<Order> GetOrderByIdAsync(int orderId)
    {
        return _orderRepository.GetByIdAsync(orderId);
    }

    public Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds)
    {
        var ordersById = _orderRepository.Table.ToDictionary(order => order.Id);
        IList<Order> orders = (orderIds ?? Array.Empty<int>()).Where(ordersById.ContainsKey).Select(id => ordersById[id]).ToList();

        return Task.FromResult(orders);
    }

    public Task<IPagedList<Order>> SearchOrdersAsync(int storeId = 0, int vendorId = 0, int customerId = 0, int productId = 0,
        int affiliateId = 0, int warehouseId = 0, int billingCountryId = 0, string paymentMethodSystemName = null,
        DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
        List<int> osIds = null, List<int> psIds = null, List<int> ssIds = null,
        string billingPhone = null, string billingEmail = null,
        int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _orderRepository.Table.Where(order => !order.Deleted);

        if (storeId > 0)
            query = query.Where(order => order.StoreId == storeId);
        if (customerId > 0)
            query = query.Where(order => order.CustomerId == customerId);
        if (affiliateId > 0)
            query = query.Where(order => order.AffiliateId == affiliateId);
        if (!string.IsNullOrEmpty(paymentMethodSystemName))
            query = query.Where(order => order.PaymentMethodSystemName == paymentMethodSystemName);
        if (createdFromUtc.HasValue)
            query = query.Where(order => order.CreatedOnUtc >= createdFromUtc.Value);
        if (createdToUtc.HasValue)
            query = query.Where(order => order.CreatedOnUtc <= createdToUtc.Value);
        if (osIds?.Count > 0)
            query = query.Where(order => osIds.Contains(order.OrderStatusId));
        if (psIds?.Count > 0)
            query = query.Where(order => psIds.Contains(order.PaymentStatusId));
        if (ssIds?.Count > 0)
            query = query.Where(order => ssIds.Contains(order.ShippingStatusId));

        // This stub matches a warehouse only against the product's own WarehouseId. For products
        // that manage stock across multiple warehouses, nopCommerce instead matches the warehouse
        // in those products' per-warehouse inventory records.
        if (productId > 0 || vendorId > 0 || warehouseId > 0)
        {
            var products = _productRepository.Table;
            var orderIds = _orderItemRepository.Table
                .Where(item => productId == 0 || item.ProductId == productId)
                .Join(products, item => item.ProductId, product => product.Id, (item, product) => new { item.OrderId, product })
                .Where(line => (vendorId == 0 || line.product.VendorId == vendorId) && (warehouseId == 0 || line.product.WarehouseId == warehouseId))
                .Select(line => line.OrderId)
                .ToHashSet();

            query = query.Where(order => orderIds.Contains(order.Id));
        }

        if (billingCountryId > 0 || !string.IsNullOrEmpty(billingPhone) || !string.IsNullOrEmpty(billingEmail))
        {
            var addressIds = _addressRepository.Table
                .Where(address => (billingCountryId == 0 || address.CountryId == billingCountryId)
                    && (string.IsNullOrEmpty(billingPhone) || address.PhoneNumber != null && address.PhoneNumber.Contains(billingPhone))
                    && (string.IsNullOrEmpty(billingEmail) || address.Email != null && address.Email.Contains(billingEmail)))
                .Select(address => address.Id)
                .ToHashSet();

            query = query.Where(order => addressIds.Contains(order.BillingAddressId));
        }

        // This stub breaks ties in creation time by descending id, while nopCommerce orders by
        // creation time alone.
        var orders = query.OrderByDescending(order => order.CreatedOnUtc).ThenByDescending(order => order.Id).ToList();

        return Task.FromResult<IPagedList<Order>>(new PagedList<Order>(orders, pageIndex, pageSize));
    }

    public Task<IList<OrderItem>> GetOrderItemsAsync(int orderId)
    {
        IList<OrderItem> items = _orderItemRepository.Table.Where(item => item.OrderId == orderId).OrderBy(item => item.Id).ToList();

        return Task.FromResult(items);
    }

    public Task InsertOrderNoteAsync(OrderNote orderNote)
    {
        return _orderNoteRepository.InsertAsync(orderNote);
    }
}
