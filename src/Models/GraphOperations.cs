using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace WVD_SessionHostLauncher.Models
{
    /// <summary>
    /// Wraps Microsoft Graph REST calls against WebOptions.GraphApiUrl. Like ArmOperations, each
    /// call sets a new Bearer header on the shared HttpClient.
    /// </summary>
    public class GraphOperations : IGraphApiOperations
    {
        private readonly HttpClient httpClient;
        private readonly WebOptions webOptions;
        private readonly ILogger logger;

        public GraphOperations(HttpClient httpClient, IOptions<WebOptions> webOptionValue, ILogger<GraphOperations> logger)
        {
            this.httpClient = httpClient;
            this.webOptions = webOptionValue.Value;
            this.logger = logger;
        }

        /// <summary>
        /// Reads the signed-in user from /me. On a non-success status it returns an empty
        /// GraphUserInfo.
        /// </summary>
        public async Task<GraphUserInfo> GetUserInformation(string accessToken)
        {
            HttpResponseMessage httpResult = await GetAsync(accessToken, "/v1.0/me");
            logger.LogInformation("Calling Graph me endpoint");

            if (httpResult.IsSuccessStatusCode)
            {
                string json = await httpResult.Content.ReadAsStringAsync();
                logger.LogInformation("Successfully obtained user information");
                return JsonConvert.DeserializeObject<GraphUserInfo>(json);
            }

            logger.LogWarning("Graph me call returned unsuccessful response. {0} - {1}", httpResult.StatusCode, httpResult.ReasonPhrase);
            return new GraphUserInfo();
        }

        /// <summary>
        /// The user's photo as base64. On a non-success status (a user without a photo gets 404) it
        /// returns null.
        /// </summary>
        public async Task<string> GetPhotoAsBase64Async(string accessToken)
        {
            HttpResponseMessage httpResult = await GetAsync(accessToken, "/v1.0/me/photo/$value");
            logger.LogInformation("Calling Graph photo endpoint");

            if (httpResult.IsSuccessStatusCode)
            {
                byte[] photo = await httpResult.Content.ReadAsByteArrayAsync();
                logger.LogInformation("Successfully obtained user photo");
                return Convert.ToBase64String(photo);
            }

            logger.LogWarning("Graph photo call returned unsuccessful response. {0} - {1}", httpResult.StatusCode, httpResult.ReasonPhrase);
            return null;
        }

        /// <summary>
        /// Maps each tenant id to its organization display name, with a token per tenant from
        /// getTokenForTenant. A tenant whose call fails is left out.
        /// </summary>
        public async Task<IDictionary<string, string>> EnumerateTenantsIdAndNameAccessibleByUser(IEnumerable<string> tenantIds, Func<string, Task<string>> getTokenForTenant)
        {
            var tenantNames = new Dictionary<string, string>();
            foreach (var tenantId in tenantIds)
            {
                string accessToken = await getTokenForTenant(tenantId);
                HttpResponseMessage httpResult = await GetAsync(accessToken, "/v1.0/organization");
                logger.LogInformation("Calling Graph organization endpoint for tenant {0}", tenantId);

                if (httpResult.IsSuccessStatusCode)
                {
                    JObject organizations = JObject.Parse(await httpResult.Content.ReadAsStringAsync());
                    tenantNames[tenantId] = (string)organizations["value"]?[0]?["displayName"];
                    logger.LogInformation("Successfully obtained organization for tenant {0}", tenantId);
                    continue;
                }

                logger.LogWarning("Graph organization call for tenant {2} returned unsuccessful response. {0} - {1}", httpResult.StatusCode, httpResult.ReasonPhrase, tenantId);
            }
            return tenantNames;
        }

        private Task<HttpResponseMessage> GetAsync(string accessToken, string path)
        {
            httpClient.DefaultRequestHeaders.Clear();
            httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
            return httpClient.GetAsync(webOptions.GraphApiUrl + path);
        }
    }
}
