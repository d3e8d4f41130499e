/*
 * Paged list of tax mapping rows, adding nothing to its base.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.XeroAccounting.Models;

public record XeroTaxMappingListModel : BasePagedListModel<XeroTaxMappingModel>
{
}
