/*
 * Contract for the Azure Resource Manager calls the controller makes. Each method takes a bearer
 * token. GetSessionHostsVMListAcessibleByUser is the one the controller lists hosts with: it takes
 * separate user and app tokens plus a user id, and returns subscriptions whose application groups
 * carry session hosts.
 */
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace WVD_SessionHostLauncher.Models
{
    public interface IARMOperations
    {
        Task<bool> PostStartSessionHostVM(string accessToken, string resourceUri);

        Task<ArmVirtualMachine> GetSessionHostVMsAcessibleByUser(string accessToken, string resourceUri);

        Task<IList<ArmSubscription>> GetSubscriptionsAcessibleByUser(string accessToken);
        Task<IList<ArmSessionHost>> GetSessionHostsAcessibleByUser(string accessToken, string resourceUri);
        Task<IEnumerable<ArmSubscription>> GetSessionHostsVMListAcessibleByUser(string userAccessToken, string appAccessToken, string userId);
        Task<IList<ArmApplicationGroup>> GetApplicationGroupsAcessibleByUser(string accessToken, string subscriptionId);

        Task<IList<AuthRolesByScope> > GetAuthRoleAssignmentsByScope(string accessToken, string scope);
    }
}
