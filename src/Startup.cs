using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpsPolicy;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Web;
using Microsoft.Identity.Web.TokenCacheProviders.InMemory;
using Microsoft.Identity.Web.UI;
using WVD_SessionHostLauncher.Models;

namespace WVD_SessionHostLauncher
{
    /// <summary>
    /// Registers sign-in, the ARM client and the MVC and Razor Pages stack, then builds the request
    /// pipeline.
    /// </summary>
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }        
        
        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            services.Configure<CookiePolicyOptions>(options =>
            {
                // This lambda determines whether user consent for non-essential cookies is needed for a given request.
                // Handling SameSite cookie according to https://docs.microsoft.com/en-us/aspnet/core/security/samesite?view=aspnetcore-3.1
                options.CheckConsentNeeded = context => true;

                // Setting this option to Unspecified means you will not send the SameSite attribute at all and it will
                // fallback to the browsers default behavior.
                options.MinimumSameSitePolicy = SameSiteMode.Unspecified;

                // Utilitary method from Microsoft.Identity.Web allowing us to take care of
                // the "non conformist" user agents that are disallowed to receive samesite = none cookies.
                options.HandleSameSiteCookieCompatibility();
            });

            // Add Azure Active Directory (AAD) v2.0 authentication, based on the configuration provided in the "AzureAd" section of the appsettings.json file.
            services.AddOptions();
            // Sign-in uses the "AzureAd" configuration section with the "OpenIdConnect" and
            // "Cookies" schemes. The token cache is held in memory, so cached tokens are lost when
            // the process restarts.
            services.AddMicrosoftIdentityWebAppAuthentication(Configuration, "AzureAd", "OpenIdConnect", "Cookies", false).
                     EnableTokenAcquisitionToCallDownstreamApi(new[] { Infrastructure.Constants.ScopeUserRead }).
                     AddInMemoryTokenCaches();


            //Add wvd rest client
            services.AddHttpClient<IARMOperations, ArmOperations>();
            // AddGraphService is an extension method on this project's service collection and
            // reads its settings from Configuration.
            services.AddGraphService(Configuration);

            // Add the Microsoft Identity UI pages for signin/out and ManageProfile.
            services.AddControllersWithViews(options =>
            {
                // The policy requires an authenticated user. Registering it as a global filter
                // protects every controller action unless the action opts out.
                var policy = new AuthorizationPolicyBuilder()
                    .RequireAuthenticatedUser()
                    .Build();
                options.Filters.Add(new AuthorizeFilter(policy));
            }).AddMicrosoftIdentityUI();
            // Razor Pages are registered here and mapped to endpoints in Configure.
            services.AddRazorPages();
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env, ILogger<Startup> logger)
        {
            // Only the development environment shows full exception details. Other environments
            // redirect errors to /Home/Error and send HSTS headers.
            if (env.IsDevelopment())
            {
                logger.LogInformation("In Development.");
                app.UseDeveloperExceptionPage();
            }
            else
            {
                logger.LogInformation("Not Development.");
                app.UseExceptionHandler("/Home/Error");
                app.UseHsts();
            }
            app.UseHttpsRedirection();
            app.UseStaticFiles();
            // This is a second static file provider, which serves the "Images" folder under the
            // working directory at /Images. The default provider above serves wwwroot.
            app.UseStaticFiles(new StaticFileOptions()
            {
                FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(
                Path.Combine(Directory.GetCurrentDirectory(), "Images")),
                RequestPath = "/Images"
            });

            // The cookie policy has to run before authentication so that the SameSite settings
            // apply to the sign-in cookies.
            app.UseCookiePolicy();

            // UseAuthentication and UseAuthorization must sit between UseRouting and UseEndpoints
            // so that endpoint metadata is available to authorization.
            app.UseRouting();

            app.UseAuthentication();
            app.UseAuthorization();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllerRoute(
                  name: "default",
                  pattern: "{controller=Home}/{action=Index}/{id?}");
                endpoints.MapRazorPages();
            });
        }
    }
}
