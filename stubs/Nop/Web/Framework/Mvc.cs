// Stand-in for nopCommerce, the host program (not on NuGet): MVC attributes of the admin area.
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Web.Framework.Controllers
{
    /// <summary>
    /// Selects the action only for a posted form that has a key equal (ignoring case) to one of the given names:
    /// the name of the submit button that was pressed. The key must be equal, not only start with the name, since
    /// the form's other fields may start with it (a "connect" button and a "ConnectionTypeId" field).
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string[] _submitButtonNames;

        public FormValueRequiredAttribute(params string[] submitButtonNames)
        {
            _submitButtonNames = submitButtonNames;
        }

        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            if (!HttpMethods.IsPost(request.Method) || !request.HasFormContentType)
                return false;

            return request.Form.Keys.Any(key =>
                _submitButtonNames.Any(name => key.Equals(name, StringComparison.InvariantCultureIgnoreCase)));
        }
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>
    /// Names the permission an action needs. There is no sign-in in this stand-in, so every request is let through.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class CheckPermissionAttribute : Attribute, IAuthorizationFilter
    {
        public CheckPermissionAttribute(string permissionSystemName)
        {
            PermissionSystemName = permissionSystemName;
        }

        public string PermissionSystemName { get; }

        public void OnAuthorization(AuthorizationFilterContext context)
        {
        }
    }

    /// <summary>
    /// Sets the bool action argument <c>actionParameterName</c> to whether the posted form has the key <c>formKeyName</c>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ParameterBasedOnFormNameAttribute : ActionFilterAttribute
    {
        private readonly string _formKeyName;
        private readonly string _actionParameterName;

        public ParameterBasedOnFormNameAttribute(string formKeyName, string actionParameterName)
        {
            _formKeyName = formKeyName;
            _actionParameterName = actionParameterName;
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            var request = context.HttpContext.Request;

            context.ActionArguments[_actionParameterName] = request.HasFormContentType
                && request.Form.Keys.Any(key => key.Equals(_formKeyName, StringComparison.InvariantCultureIgnoreCase));
        }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>
    /// A display name read from the locale resources (through EngineContext); the key itself when it cannot be read.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
    public class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        private readonly string _resourceKey;

        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey)
        {
            _resourceKey = resourceKey;
        }

        public override string DisplayName
        {
            get
            {
                if (EngineContext.Current.ServiceProvider is null)
                    return _resourceKey;

                try
                {
                    return EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(_resourceKey).GetAwaiter().GetResult();
                }
                catch (InvalidOperationException)
                {
                    return _resourceKey;
                }
            }
        }
    }

    /// <summary>
    /// Marks a model property whose posted value must be kept as typed (not trimmed).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NoTrimAttribute : Attribute
    {
    }
}
