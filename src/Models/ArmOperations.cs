/*
 * Calls the Azure Resource Manager REST API over one shared HttpClient to find the session hosts a
 * user may launch, and to start one of them. Each request method clears the client's default
 * headers, sets a bearer token, sends one request and either maps the JSON reply onto the model
 * classes or logs a warning and returns an empty result. GetSessionHostsVMListAcessibleByUser
 * chains these calls: subscriptions, then application groups kept only where a role assignment
 * names the user, then each group's session hosts, minus any whose VM is tagged as in maintenance.
 * PostStartSessionHostVM starts a VM, then rewrites its tags to record that a user asked to
 * connect.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;


namespace WVD_SessionHostLauncher.Models
{
    /// <summary>
    /// Each request sets the Authorization header on DefaultRequestHeaders, which is state shared
    /// by every call on this instance, so two requests on one instance must not overlap.
    /// </summary>
    public class ArmOperations : IARMOperations
    {
        /// <summary>
        /// Exposed as static so other code can ask for a token for this resource without an
        /// instance.
        /// </summary>
        public static string ArmResource { get; } = "https://management.core.windows.net/";
        protected string ArmBaseEndpointUrl { get; } = "https://management.azure.com/";
        protected string ArmListSubscriptionUrl { get; } = "https://management.azure.com/subscriptions?api-version=2020-01-01";
        /// <summary>
        /// The "{subscription-id}" placeholder is replaced by plain text substitution before the
        /// request is sent.
        /// </summary>
        protected string ArmListApplicationGroupUrl { get; } = "https://management.azure.com/subscriptions/{subscription-id}/providers/Microsoft.DesktopVirtualization/applicationGroups?api-version=2019-12-10-preview";
        /// <summary>
        /// Suffixes such as this one are appended after a resource path, so the path must not
        /// already carry a query string.
        /// </summary>
        protected string ArmListSessionHostEndpointUrl { get; } = "/sessionHosts?api-version=2019-12-10-preview";
        protected string ArmStartVirtualMachineEndpointUrl { get; } = "/start?api-version=2019-12-01";
        /// <summary>
        /// Asking ARM to expand instanceView adds the VM's runtime state to the normal resource
        /// reply.
        /// </summary>
        protected string ArmVirtualMachineInstanceViewEndpointUrl { get; } = "?$expand=instanceView&api-version=2019-12-01";
        /// <summary>
        /// "{scope}" is replaced with a resource ID to list the role assignments at that resource.
        /// </summary>
        protected string AuthRoleAssignmentByScopeUrl { get; } = "https://management.azure.com/{scope}/providers/Microsoft.Authorization/roleAssignments?api-version=2015-07-01";
        protected string ArmLatestApiVersion { get; } = "?api-version=2020-06-01";
        private readonly HttpClient httpClient;
        private readonly ILogger logger;

        public ArmOperations(HttpClient httpClient, IOptions<WebOptions> webOptionValue, ILogger<ArmOperations> logger)
        {
            this.httpClient = httpClient;
            this.logger = logger;
        }
                

        public async Task<IList<ArmSubscription>> GetSubscriptionsAcessibleByUser(string accessToken)
        {
            // Clearing first stops a token from an earlier call being sent twice or alongside the
            // new one.
            httpClient.DefaultRequestHeaders.Clear();
            httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
            HttpResponseMessage httpResult = await httpClient.GetAsync(ArmListSubscriptionUrl);
            logger.LogInformation("Calling subscription list endpoint");

            if (httpResult.IsSuccessStatusCode)
            {
                string json = await httpResult.Content.ReadAsStringAsync();
                ArmSubscriptionResult deserializedJson = JsonConvert.DeserializeObject<ArmSubscriptionResult>(json);
                logger.LogInformation("Successfully obtained subscription list");
                // The value list is serialized and read back, which yields a list built from the
                // same JSON; if the reply had no "value", this returns null.
                return JsonConvert.DeserializeObject<IList<ArmSubscription>>(JsonConvert.SerializeObject(deserializedJson.value));
            }

            logger.LogWarning("Subscription list call returned unsuccessful response. {0} - {1}", httpResult.StatusCode, httpResult.ReasonPhrase);
            // An empty list on failure lets callers loop over nothing instead of testing for null.
            return new List<ArmSubscription>();
        }
        public async Task<IList<ArmApplicationGroup>> GetApplicationGroupsAcessibleByUser(string accessToken, string subscriptionId)
        {
            httpClient.DefaultRequestHeaders.Clear();
            httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
            HttpResponseMessage httpResult = await httpClient.GetAsync(ArmListApplicationGroupUrl.Replace("{subscription-id}", subscriptionId));
            logger.LogInformation("Calling application groups list endpoint");

            if (httpResult.IsSuccessStatusCode)
            {
                string json = await httpResult.Content.ReadAsStringAsync();
                ArmApplicationGroupResult deserializedJson = JsonConvert.DeserializeObject<ArmApplicationGroupResult>(json);
                logger.LogInformation("Successfully obtained application groups list");
                return JsonConvert.DeserializeObject<IList<ArmApplicationGroup>>(JsonConvert.SerializeObject(deserializedJson.value));
            }

            logger.LogWarning("Application groups list call returned unsuccessful response. {0} - {1}", httpResult.StatusCode, httpResult.ReasonPhrase);
            return new List<ArmApplicationGroup>();
        }
        public async Task<IList<ArmSessionHost>> GetSessionHostsAcessibleByUser(string accessToken, string resourceUri)
        {
            httpClient.DefaultRequestHeaders.Clear();
            httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
            // The resource path sits between the base URL and the sessionHosts suffix to form the
            // list URL.
            HttpResponseMessage httpResult = await httpClient.GetAsync(ArmBaseEndpointUrl + resourceUri + ArmListSessionHostEndpointUrl);
            logger.LogInformation("Calling session hosts list endpoint");

            if (httpResult.IsSuccessStatusCode)
            {
                string json = await httpResult.Content.ReadAsStringAsync();
                ArmSessionHostResult deserializedJson = JsonConvert.DeserializeObject<ArmSessionHostResult>(json);
                logger.LogInformation("Successfully obtained session hosts list");
                // Hosts are sorted by their status text, so hosts with the same status end up next
                // to each other.
                return JsonConvert.DeserializeObject<IList<ArmSessionHost>>(JsonConvert.SerializeObject(deserializedJson.value)).OrderBy(t => t.properties.status).ToList();
            }

            logger.LogWarning("Session hosts list call returned unsuccessful response. {0} - {1}", httpResult.StatusCode, httpResult.ReasonPhrase);
            return new List<ArmSessionHost>();
        }
        public async Task<ArmVirtualMachine> GetSessionHostVMsAcessibleByUser(string accessToken, string resourceUri)
        {
            httpClient.DefaultRequestHeaders.Clear();
            httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
            HttpResponseMessage httpResult = await httpClient.GetAsync(ArmBaseEndpointUrl + resourceUri + ArmVirtualMachineInstanceViewEndpointUrl);
            logger.LogInformation("Calling virtual machines list endpoint");

            if (httpResult.IsSuccessStatusCode)
            {
                string json = await httpResult.Content.ReadAsStringAsync();
                logger.LogInformation("Successfully obtained virtual machines list");
                return JsonConvert.DeserializeObject<ArmVirtualMachine>(json);
            }

            logger.LogWarning("Virtual machines list call returned unsuccessful response. {0} - {1}", httpResult.StatusCode, httpResult.ReasonPhrase);
            // A failed read gives an object whose fields are all null; PostStartSessionHostVM
            // checks id for null to detect this.
            return new ArmVirtualMachine();
        }
        public async Task<IList<AuthRolesByScope>> GetAuthRoleAssignmentsByScope(string accessToken, string scope)
        {
            httpClient.DefaultRequestHeaders.Clear();
            httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
            HttpResponseMessage httpResult = await httpClient.GetAsync(AuthRoleAssignmentByScopeUrl.Replace("{scope}", scope));
            logger.LogInformation("Calling role assignments endpoint for scope {0}", scope);

            if (httpResult.IsSuccessStatusCode)
            {
                string json = await httpResult.Content.ReadAsStringAsync();
                AuthRolesByScopeResult deserializedJson = JsonConvert.DeserializeObject<AuthRolesByScopeResult>(json);
                logger.LogInformation("Successfully obtained role assignments");
                return JsonConvert.DeserializeObject<IList<AuthRolesByScope>>(JsonConvert.SerializeObject(deserializedJson.value));
            }

            logger.LogWarning("Role assignemnts call for scope {2} returned unsuccessful response. {0} - {1}", httpResult.StatusCode, httpResult.ReasonPhrase, scope);
            return new List<AuthRolesByScope>();
        }

        /// <summary>
        /// Every lookup here uses appAccessToken, and the user is matched only by comparing userId
        /// with role assignment principal IDs. Requests run one after another, so the number of
        /// calls grows with subscriptions × groups × hosts. The returned subscriptions are the same
        /// objects the first call produced, filled in with groups, hosts and VMs.
        /// </summary>
        public async Task<IEnumerable<ArmSubscription>> GetSessionHostsVMListAcessibleByUser(string userAccessToken, string appAccessToken, string userId)
        {
            // Get user subscriptions
            IList<ArmSubscription> userSubscriptions = await GetSubscriptionsAcessibleByUser(appAccessToken);
            foreach (var subscription in userSubscriptions)
            {                
                // Get user application groups per subscription
                logger.LogInformation("Getting data for subscription {0}", subscription.subscriptionId);
                
                // Freshly read subscriptions hold null here unless the JSON had this field, so a
                // list is needed before Add.
                subscription.applicationGroups = new List<ArmApplicationGroup>();
                var applicationGroupList = await GetApplicationGroupsAcessibleByUser(appAccessToken, subscription.subscriptionId); 
                foreach (var applicationGroup in applicationGroupList)
                {
                    logger.LogInformation("Getting data for application group {0}", applicationGroup.name);

                    // Each application group has a role assignment with the user id, we filter on user role assignments to keep the list of authorized app groups 
                    var roleAssignmentList = await GetAuthRoleAssignmentsByScope(appAccessToken, applicationGroup.id);
                    foreach (var roleAssignment in roleAssignmentList)
                    {
                        // The break adds a group only once, even when several assignments name the
                        // same user.
                        if (roleAssignment.properties.principalId == userId)
                        {
                            logger.LogInformation("Found matching role for current user");
                            subscription.applicationGroups.Add(applicationGroup);
                            break;
                        }
                    }
                }
                // Only groups that passed the role check above have their hosts fetched.
                foreach (var subscriptionApplicationGroup in subscription.applicationGroups)
                {
                    // Get session host
                    logger.LogInformation("Getting data for application group with user access {0}", subscriptionApplicationGroup.name);

                    subscriptionApplicationGroup.sessionHosts = new List<ArmSessionHost>();
                    // The group's hostPoolArmPath is the resource path that the session host list
                    // is read under.
                    var sessionHostArmList = await GetSessionHostsAcessibleByUser(appAccessToken, subscriptionApplicationGroup.properties.hostPoolArmPath);
                    foreach (var sessionHostArm in sessionHostArmList)
                    {
                        // Filter out the session host that are in maintenance mode (marked by an appropriately configured tag on teh VM) and get instance state for other VMs
                        logger.LogInformation("Getting data for session host {0}", sessionHostArm.name);

                        // Each host's resourceId points to its VM, which is read with its instance
                        // view.
                        var sessionHostVm = await GetSessionHostVMsAcessibleByUser(appAccessToken, sessionHostArm.properties.resourceId);
                        // If the VM call failed, or the VM has no tags, this is a null value
                        // and not an object.
                        JToken sessionHostVmTags = JObject.FromObject(sessionHostVm)["tags"];
                        // A host is shown when it has no tags, when the MaintenanceMode tag is absent
                        // or has exactly the text "false". Any other value, including "False", hides it.
                        if (sessionHostVmTags.Type != JTokenType.Object || sessionHostVmTags["MaintenanceMode"] == null || sessionHostVmTags["MaintenanceMode"].ToString() == "false")
                        {         
                            // The VM is attached only to hosts that are kept, so the caller can
                            // show their state.
                            sessionHostArm.virtualMachine = sessionHostVm;
                            subscriptionApplicationGroup.sessionHosts.Add(sessionHostArm);
                            logger.LogInformation("Added {0} session host to list", sessionHostArm.name);
                        }
                        else
                        {
                            logger.LogInformation("Session host {0} in maintenance mode", sessionHostArm.name);
                        }
                        
                    }
                }
            }
            return userSubscriptions;
        }

        /// <summary>
        /// Returns true only when the start POST and the tag PATCH both succeed; a start that works
        /// but a tag update that fails still returns false.
        /// </summary>
        public async Task<bool> PostStartSessionHostVM(string accessToken, string resourceUri)
        {
            httpClient.DefaultRequestHeaders.Clear();
            httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
            // The start action needs no body, so null content is posted.
            HttpResponseMessage httpPostResult = await httpClient.PostAsync(ArmBaseEndpointUrl + resourceUri + ArmStartVirtualMachineEndpointUrl, null);
            logger.LogInformation("Starting virtual machine {0}", resourceUri);

            if (httpPostResult.IsSuccessStatusCode)
            {
                logger.LogInformation("Successfully sent Start command to Virtual Machine");

                // Set virtual machine tags
                var sessionHostVm = await GetSessionHostVMsAcessibleByUser(accessToken, resourceUri);                
                // A null id matches the empty object returned when the VM read fails.
                if (sessionHostVm.id == null)
                {
                    // The read failed: tags sent now would replace the VM's own.
                    return false;
                }
                // Turning the model into a JObject keeps only the properties the model class
                // carries, tags included.
                var sessionHostVmJson = JObject.FromObject(sessionHostVm);
                // A VM without tags gets a new tags object.
                if (sessionHostVmJson["tags"].Type != JTokenType.Object)
                {
                    sessionHostVmJson["tags"] = new JObject();
                }
                // The flag is written as a JSON boolean and the time as a UTC DateTime, added
                // beside any tags already present.
                sessionHostVmJson["tags"]["UserConnectionRequested"] = true;
                sessionHostVmJson["tags"]["UserConnectionRequestDate"] = System.DateTime.Now.ToUniversalTime();
                // The PATCH body holds only "tags", so the other VM properties in the read object
                // are not sent back.
                dynamic virtualMachineTags = new JObject();
                virtualMachineTags.tags = sessionHostVmJson["tags"];                
                string jsonString = JsonConvert.SerializeObject(virtualMachineTags);               

                HttpContent httpContent = new StringContent(jsonString, Encoding.UTF8, "application/json");
                // PATCH goes to the VM's own resource URL with a newer api-version than the start
                // and read calls.
                HttpResponseMessage httpPatchResult = await httpClient.PatchAsync(ArmBaseEndpointUrl + resourceUri + ArmLatestApiVersion, httpContent);
                logger.LogInformation("Setting tags for Virtual Machine {0}", resourceUri);

                if (httpPatchResult.IsSuccessStatusCode)
                {
                    logger.LogInformation("Successfully updated tags for Virtual Machine");
                    return true;
                }                               
                
                logger.LogWarning("Failed to update tags for Virtual Machine {2}. {0} - {1}", httpPatchResult.StatusCode, httpPatchResult.ReasonPhrase, resourceUri);                
                
            }
            else
            {
                logger.LogWarning("Failed to start Virtual Machine {2}. {0} - {1}", httpPostResult.StatusCode, httpPostResult.ReasonPhrase, resourceUri);
            }
            // Reached after a failed start or a failed tag update.
            return false;
        }
    }
}
