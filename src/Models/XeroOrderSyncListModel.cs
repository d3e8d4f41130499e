/*
 * One page of XeroOrderSyncModel rows; the paging fields come from BasePagedListModel.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.XeroAccounting.Models;

public record XeroOrderSyncListModel : BasePagedListModel<XeroOrderSyncModel>
{
}
