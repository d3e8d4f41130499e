// Stand-in for nopCommerce, the host program (not on NuGet): namespaces the plug-in imports but takes no type from.
namespace Nop.Core.Domain.Discounts
{
    /// <summary>
    /// Empty internal classes whose only role is to make these namespaces exist, so using
    /// directives naming them compile.
    /// </summary>
    internal static class NamespaceMarker { }
}

namespace Nop.Core.Domain.Localization
{
    internal static class NamespaceMarker { }
}

namespace Nop.Core.Domain.Media
{
    internal static class NamespaceMarker { }
}

namespace Nop.Core.Domain.Messages
{
    internal static class NamespaceMarker { }
}

namespace Nop.Core.Domain.Shipping
{
    internal static class NamespaceMarker { }
}

namespace Nop.Core.Http
{
    internal static class NamespaceMarker { }
}

namespace Nop.Core.Http.Extensions
{
    internal static class NamespaceMarker { }
}

namespace Nop.Services.Discounts
{
    internal static class NamespaceMarker { }
}

namespace Nop.Services.Shipping
{
    internal static class NamespaceMarker { }
}

namespace Nop.Web
{
    internal static class NamespaceMarker { }
}

namespace Nop.Web.Framework
{
    internal static class NamespaceMarker { }
}

namespace Nop.Web.Framework.Menu
{
    internal static class NamespaceMarker { }
}

namespace Nop.Web.Framework.Mvc
{
    internal static class NamespaceMarker { }
}
