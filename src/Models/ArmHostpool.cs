/*
 * Plain data classes with the same shape as the JSON that describes a host pool resource;
 * Newtonsoft maps JSON keys onto the lowercase property names as they stand. ArmHostpoolResult
 * holds a list response under its "value" array, and ArmHostpool nests its settings and
 * registration details under "properties".
 */
using System.Collections.Generic;

namespace WVD_SessionHostLauncher.Models
{
    public class ArmHostpoolTags
    {
        public string key1 { get; set; }
        public string key2 { get; set; }
    }

    public class ArmHostpoolRegistrationInfo
    {
        public string expirationTime { get; set; }
        public string token { get; set; }
        public string registrationTokenOperation { get; set; }
    }

    public class ArmHostpoolProperties
    {
        public string friendlyName { get; set; }
        public string description { get; set; }
        public string hostPoolType { get; set; }
        public string personalDesktopAssignmentType { get; set; }
        /// <summary>
        /// Typed as object, so Newtonsoft keeps whatever JSON value arrives here: a primitive, or a
        /// JToken for an object or array.
        /// </summary>
        public object customRdpProperty { get; set; }
        public int maxSessionLimit { get; set; }
        public string loadBalancerType { get; set; }
        public object validationEnvironment { get; set; }
        public object ring { get; set; }
        public ArmHostpoolRegistrationInfo registrationInfo { get; set; }
        public string ssoContext { get; set; }
        public string preferredAppGroupType { get; set; }
    }

    public class ArmHostpool
    {
        public string name { get; set; }
        public string id { get; set; }
        public string type { get; set; }
        public string location { get; set; }
        /// <summary>
        /// Left as object so any set of tag names can be held without a fixed class.
        /// </summary>
        public object tags { get; set; }
        public ArmHostpoolProperties properties { get; set; }

        // Additional properties to serve as container of data when serializing the object
        public IList<ArmSessionHost> sessionHosts { get; set; }        
    }


    /// <summary>
    /// Wrapper for a list response, whose items sit under the JSON "value" array.
    /// </summary>
    public class ArmHostpoolResult
    {
        public IList<ArmHostpool> value { get; set; }
    }
}
