/*
 * Finds recent order lines whose orders have no live sales invoice in Xero, and lists the Xero
 * organisations that a store's connection can reach. The first result is grouped by product so
 * that stock download can subtract those quantities from Xero's on-hand figure. Tenant selection
 * matches a chosen tenant ID against the second result.
 */
using MelveVo.Plugin.Misc.XeroAccounting.Api;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Services.Tax;
using System.Text.Encodings.Web;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services;

/// <summary>
/// Represents plugin service implementation
/// </summary>
public partial class XeroAccountingService : IXeroAccountingService
{
    #region Methods

    /// <summary>
    /// Looks back 30 days and keeps lines of orders that are not deleted or cancelled and have no
    /// uploaded sync record with a standing invoice. An uploaded order whose invoice status is
    /// VOIDED or ERROR is counted again, because its quantity is no longer held in Xero.
    /// </summary>
    public async Task<Dictionary<int, List<(string AttributesXml, int Quantity)>>> GetSoldProductsNotSyncedAsync()
    {
        var nowUtc = DateTime.UtcNow;
        var createdFromUtc = nowUtc.AddDays(-30);

        var cancelledId = (int)OrderStatus.Cancelled;
        var uploadedId = (int)XeroSyncStatus.Uploaded;

        var soldLines = await _orderItemRepository.Table
            .Join(
                _orderRepository.Table,
                orderItem => orderItem.OrderId,
                order => order.Id,
                (orderItem, order) => new { orderItem, order })
            .Where(
                combined => !combined.order.Deleted
                && combined.order.OrderStatusId != cancelledId
                && combined.order.CreatedOnUtc >= createdFromUtc
                && !_orderSyncRepository.Table.Any(sync =>
                    sync.OrderId == combined.order.Id
                    && sync.StatusId == uploadedId
                    && !(
                        sync.InvoiceStatus == "VOIDED"
                        || sync.InvoiceStatus == "ERROR"
                    )
                )
            )
            .Select(combined => new
            {
                combined.orderItem.ProductId,
                combined.orderItem.AttributesXml,
                combined.orderItem.Quantity
            })
            .ToListAsync();

        // Groups the lines by product ID and keeps each line's attributes XML with its quantity,
        // so a caller can still match lines to a combination. For example, product 7 sold as 2 of
        // xmlA and 1 of xmlB gives 7 → [(xmlA, 2), (xmlB, 1)].
        var result = soldLines
            .GroupBy(line => line.ProductId)
            .ToDictionary(
                group => group.Key,
                group => group
                    .Select(line => (line.AttributesXml, line.Quantity))
                    .ToList()
            );

        return result;
    }

    public async Task<(IList<XeroTenantConnection> Tenants, string Error)> GetTenantsAsync(int storeScope)
    {
        var settings = await _settingService.LoadSettingAsync<XeroAccountingSettings>(storeScope);
        var connectionResult = await CreateConnectionAsync(settings, storeScope);

        // A connection that cannot authorize yields an empty list and no error, so callers see no
        // tenants rather than a failure.
        if (!connectionResult.CanAuthorize)
            return (new List<XeroTenantConnection>(), null);

        var tenantsResponse = await _xeroHttpClient.GetTenantsAsync(connectionResult);

        if (!tenantsResponse.IsSuccess)
            return (new List<XeroTenantConnection>(), tenantsResponse.Error);

        // Keeps only tenants of type ORGANISATION, compared without case, and sorts them by name;
        // a null payload gives an empty list.
        var tenants = tenantsResponse.Data?
            .Where(tenant => string.Equals(tenant.TenantType, "ORGANISATION", StringComparison.InvariantCultureIgnoreCase))
            .OrderBy(tenant => tenant.TenantName)
            .ToList()
            ?? new List<XeroTenantConnection>();

        return (tenants, null);
    }
    #endregion
}
