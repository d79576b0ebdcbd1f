/*
 * Plain data classes matching the JSON of a tenant list reply, with the tenants under "value" and
 * each tenant's IDs, name and domains.
 */
using System.Collections.Generic;

namespace WVD_SessionHostLauncher.Models
{    
    public class ArmTenantResult
    {
        /// <summary>
        /// A concrete List here, unlike the IList used by the other result wrappers.
        /// </summary>
        public List<ArmTenant> value { get; set; }
    }

    public class ArmTenant
    {
        public string id { get; set; }
        public string tenantId { get; set; }
        public string countryCode { get; set; }
        public string displayName { get; set; }
        public IList<string> domains { get; set; }
        public string tenantCategory { get; set; }
        public string defaultDomain { get; set; }
        public string tenantType { get; set; }
    }
}
