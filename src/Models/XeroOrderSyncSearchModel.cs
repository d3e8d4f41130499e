/*
 * Carries the filters for searching synced orders (store, sync status, payment status, an optional
 * order id and invoice text), with the option lists for the three dropdowns; labels come from
 * localized resource keys and paging from BaseSearchModel.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
using System.ComponentModel.DataAnnotations;

namespace MelveVo.Plugin.Misc.XeroAccounting.Models;

public record XeroOrderSyncSearchModel : BaseSearchModel
{
    /// <summary>
    /// Starts every option list empty rather than null, so code that loops over them needs no null
    /// check.
    /// </summary>
    public XeroOrderSyncSearchModel()
    {
        AvailableStores = new List<SelectListItem>();
        AvailableStatuses = new List<SelectListItem>();
        AvailablePaymentStatuses = new List<SelectListItem>();
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.Search.Store")]
    public int StoreId { get; set; }
    public IList<SelectListItem> AvailableStores { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.Search.Status")]
    public int StatusId { get; set; }
    public IList<SelectListItem> AvailableStatuses { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.Search.PaymentStatus")]
    public int PaymentStatusId { get; set; }
    public IList<SelectListItem> AvailablePaymentStatuses { get; set; }

    /// <summary>
    /// Null means no order id was entered; the UIHint selects the editor template named
    /// Int32Nullable.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.Search.OrderId")]
    [UIHint("Int32Nullable")]
    public int? OrderId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.Search.InvoiceText")]
    public string InvoiceText { get; set; }
}
