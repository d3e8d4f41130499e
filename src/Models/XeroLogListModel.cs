/*
 * Page of XeroLogModel rows; all paging data comes from BasePagedListModel.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.XeroAccounting.Models
{
    public record XeroLogListModel : BasePagedListModel<XeroLogModel>
    {
    }
}
