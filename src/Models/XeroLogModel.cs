/*
 * Carries one sync log entry to the admin list: the entity identity from BaseNopEntityModel plus
 * store, type, severity, order, SKU, text and time, with labels resolved from resource keys by
 * NopResourceDisplayName.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.XeroAccounting.Models
{
    public record XeroLogModel : BaseNopEntityModel
    {
        #region Properties

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Log.Store")]
        public string StoreName { get; set; }

        /// <summary>
        /// Numeric type value kept beside the LogType text; it has no display label of its own.
        /// </summary>
        public int LogTypeId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Log.LogType")]
        public string LogType { get; set; }

        public int LogLevelId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Log.LogLevel")]
        public string LogLevel { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Log.OrderId")]
        public int OrderId { get; set; }

        /// <summary>
        /// Sits beside the numeric OrderId and carries no display label.
        /// </summary>
        public string CustomOrderNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Log.Sku")]
        public string Sku { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Log.Message")]
        public string Message { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Log.Details")]
        public string Details { get; set; }

        /// <summary>
        /// Plain DateTime, so it always holds a value and is never null.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Log.CreatedOn")]
        public DateTime CreatedOn { get; set; }

        #endregion
    }
}
