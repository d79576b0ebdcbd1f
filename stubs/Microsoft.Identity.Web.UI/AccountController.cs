// Stand-in for the Microsoft.Identity.Web.UI package, which NuGet does not serve here. It gives the
// app only what it calls: AddMicrosoftIdentityUI() and the sign-in, sign-out and signed-out pages
// under /MicrosoftIdentity/Account.
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.Identity.Web.UI
{
    public static class MicrosoftIdentityUIExtensions
    {
        public static IMvcBuilder AddMicrosoftIdentityUI(this IMvcBuilder builder)
        {
            return builder.AddApplicationPart(typeof(AccountController).Assembly);
        }
    }

    [AllowAnonymous]
    [Area("MicrosoftIdentity")]
    [Route("MicrosoftIdentity/[controller]/[action]")]
    public class AccountController : Controller
    {
        [HttpGet]
        public IActionResult SignIn()
        {
            return Challenge(new AuthenticationProperties { RedirectUri = "/" }, "OpenIdConnect");
        }

        [HttpGet]
        public new IActionResult SignOut()
        {
            var properties = new AuthenticationProperties { RedirectUri = Url.Action("SignedOut") };
            return SignOut(properties, "Cookies", "OpenIdConnect");
        }

        [HttpGet]
        public IActionResult SignedOut()
        {
            return Content("<!DOCTYPE html><html><body><p>You have signed out.</p><a href=\"/\">Sign in again</a></body></html>", "text/html");
        }
    }
}
