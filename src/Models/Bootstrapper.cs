/*
 * Extension that binds WebOptions to the given configuration and registers GraphOperations as the
 * typed HttpClient implementation of IGraphApiOperations.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace WVD_SessionHostLauncher.Models
{
    public static class Bootstrapper
    {
        public static void AddGraphService(this IServiceCollection services, IConfiguration configuration)
        {
            services.Configure<WebOptions>(configuration);
            services.AddHttpClient<IGraphApiOperations, GraphOperations>();
        }

    }
}
