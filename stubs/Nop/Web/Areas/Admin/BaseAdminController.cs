// Stand-in for nopCommerce, the host program (not on NuGet): the base of the admin area's controllers.
using Microsoft.AspNetCore.Mvc;

namespace Nop.Web.Areas.Admin.Controllers;

[Area("Admin")]
public abstract class BaseAdminController : Controller
{
}
