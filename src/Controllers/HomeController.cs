/*
 * Serves the launcher's pages. Index gets a delegated token and an app-only token for Azure
 * Resource Manager, looks up the signed-in user through Microsoft Graph, and renders the session
 * hosts that the ARM operations return for that user. StartSessionHostVM repeats that lookup with
 * the app token and the user's object id. It asks ARM to start a VM only if the posted resource id
 * is in the result. Error renders a page carrying a request id.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using WVD_SessionHostLauncher.Models;
using Microsoft.Identity.Web;
using WVD_SessionHostLauncher.Infrastructure;

namespace WVD_SessionHostLauncher.Controllers
{
    public class HomeController : Controller
    {
        /// <summary>
        /// Set by the constructor; Index and StartSessionHostVM get every token from this before
        /// calling Graph or ARM.
        /// </summary>
        private readonly ITokenAcquisition tokenAcquisition;
        private readonly IGraphApiOperations graphApiOperations;
        private readonly IARMOperations armOperations;
        private readonly ILogger logger;

        public HomeController(ITokenAcquisition tokenAcquisition, IGraphApiOperations graphApiOperations, IARMOperations armOperations, ILogger<HomeController> logger)
        {
            this.tokenAcquisition = tokenAcquisition;
            this.graphApiOperations = graphApiOperations;
            this.armOperations = armOperations;
            this.logger = logger;
        }

        /// <summary>
        /// When token acquisition throws MicrosoftIdentityWebChallengeUserException, this attribute
        /// turns it into a sign-in or consent challenge for these scopes.
        /// </summary>
        [AuthorizeForScopes(Scopes = new[] { "https://management.core.windows.net/user_impersonation", "user.read", "directory.read.all" })]
        public async Task<IActionResult> Index()
        {
            try
            {
                var userAccessToken = await tokenAcquisition.GetAccessTokenForUserAsync(new[] { ArmOperations.ArmResource + "user_impersonation", "user.read", "directory.read.all" });
                // Graph supplies the user's id, which is passed to the ARM lookup below as userId.
                var userInfo = await this.graphApiOperations.GetUserInformation(userAccessToken);

                logger.LogInformation("Set user access token");

                // Get the token for the application
                var appAccessToken = await tokenAcquisition.GetAccessTokenForAppAsync(ArmOperations.ArmResource + ".default");
                logger.LogInformation("Set app access token");

                try
                {
                    // Any failure here is logged and renders the view without a model, so the page
                    // still loads once both tokens exist.
                    var userSessionHosts = await this.armOperations.GetSessionHostsVMListAcessibleByUser(userAccessToken, appAccessToken, userInfo.id);

                    return View(userSessionHosts);
                }
                catch (Exception e)
                {
                    logger.LogError(e, "Failed to get user session hosts.");
                    return View();
                }                
            }
            catch (Exception e) when (!(e is MicrosoftIdentityWebChallengeUserException))
            {
                // The filter lets the challenge exception reach AuthorizeForScopes; other token or
                // Graph errors are logged and render a model-less view.
                logger.LogError(e, "Failed to return token for user or app.");

                return View();               
            }
        }

        [AllowAnonymous]
        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult Error()
        {
            // Uses the current Activity id, falling back to the request's TraceIdentifier.
            return View(new ErrorViewModel { RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> StartSessionHostVM(string resourceId)
        {
            // Get the token for the application
            var acessToken = await tokenAcquisition.GetAccessTokenForAppAsync(ArmOperations.ArmResource + ".default");

            // Start only a session host that is listed for the signed-in user (the user token goes unused there)
            var userSessionHosts = await this.armOperations.GetSessionHostsVMListAcessibleByUser(null, acessToken, User.GetObjectId());
            // Walks subscriptions to application groups to session hosts and needs an exact,
            // case-sensitive match on properties.resourceId; a posted id that differs only in
            // letter case gets 403.
            if (!userSessionHosts.SelectMany(s => s.applicationGroups).SelectMany(g => g.sessionHosts).Any(h => h.properties.resourceId == resourceId))
            {
                return StatusCode(StatusCodes.Status403Forbidden);
            }

            await this.armOperations.PostStartSessionHostVM(acessToken, resourceId);

            return RedirectToAction("Index", "Home");
        }

    }
}
