/*
 * Plain data classes matching the JSON of the subscription list call. ArmSubscriptionResult holds
 * the list under "value" plus a count, and ArmSubscription carries the fields ARM returns. Its
 * last two lists are not filled by that call: applicationGroups is filled by
 * GetSessionHostsVMListAcessibleByUser, which hangs the user's groups, hosts and VMs off each
 * subscription.
 */
using System.Collections.Generic;

namespace WVD_SessionHostLauncher.Models
{
    public class ArmSubscriptionPolicies
    {
        public string locationPlacementId { get; set; }
        public string quotaId { get; set; }
        public string spendingLimit { get; set; }
    }

    public class ArmSubscription
    {
        public string id { get; set; }
        public string authorizationSource { get; set; }
        public IList<object> managedByTenants { get; set; }
        public string subscriptionId { get; set; }
        public string tenantId { get; set; }
        public string displayName { get; set; }
        public string state { get; set; }
        public ArmSubscriptionPolicies subscriptionPolicies { get; set; }

        /// <summary>
        /// Not part of the ARM reply for a subscription; these lists hold data gathered by later
        /// calls.
        /// </summary>
        public IList<ArmHostpool> hostPools { get; set; }
        public IList<ArmApplicationGroup> applicationGroups { get; set; }
    }

    /// <summary>
    /// Count object that may come with the subscription list; value holds the number and type its
    /// kind.
    /// </summary>
    public class ArmSubscriptionCount
    {
        public string type { get; set; }
        public int value { get; set; }
    }

    public class ArmSubscriptionResult
    {
        public IList<ArmSubscription> value { get; set; }
        public ArmSubscriptionCount count { get; set; }
    }
}
