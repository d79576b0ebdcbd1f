/*
 * Contract for Microsoft Graph calls; the tenant enumeration takes a callback that supplies an
 * access token for each tenant id and returns a string-to-string dictionary.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WVD_SessionHostLauncher.Models
{
    public interface IGraphApiOperations
    {
        Task<GraphUserInfo> GetUserInformation(string accessToken);

        Task<string> GetPhotoAsBase64Async(string accessToken);

        Task<IDictionary<string, string>> EnumerateTenantsIdAndNameAccessibleByUser(IEnumerable<string> tenantIds, Func<string, Task<string>> getTokenForTenant);
    }
}
