/*
 * Holds the filter values posted from the log search form, together with the option lists for its
 * drop-downs, while paging fields come from BaseSearchModel. The date pair and the order number
 * are nullable, so an empty field stays null, while the store, type and level selectors are plain
 * ints.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.XeroAccounting.Models
{
    public record XeroLogSearchModel : BaseSearchModel
    {
        #region Ctor

        /// <summary>
        /// Starts each option list empty so none of them is null before it is filled.
        /// </summary>
        public XeroLogSearchModel()
        {
            AvailableStores = new List<SelectListItem>();
            AvailableLogTypes = new List<SelectListItem>();
            AvailableLogLevels = new List<SelectListItem>();
        }

        #endregion

        #region Properties

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Log.Search.CreatedFrom")]
        [UIHint("DateNullable")]
        public DateTime? CreatedFrom { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Log.Search.CreatedTo")]
        [UIHint("DateNullable")]
        public DateTime? CreatedTo { get; set; }

        /// <summary>
        /// Non-nullable, like LogTypeId and LogLevelId, so a missing value binds as 0.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Log.Search.Store")]
        public int StoreId { get; set; }
        public IList<SelectListItem> AvailableStores { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Log.Search.LogType")]
        public int LogTypeId { get; set; }
        public IList<SelectListItem> AvailableLogTypes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Log.Search.LogLevel")]
        public int LogLevelId { get; set; }
        public IList<SelectListItem> AvailableLogLevels { get; set; }

        /// <summary>
        /// Nullable, so an empty box leaves null rather than 0; the Int32Nullable hint selects the
        /// editor template for it.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Log.Search.OrderId")]
        [UIHint("Int32Nullable")]
        public int? OrderId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Log.Search.SearchText")]
        public string SearchText { get; set; }

        #endregion
    }
}
