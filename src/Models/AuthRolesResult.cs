/*
 * Plain data classes matching the JSON of a role assignment list at one scope, with the
 * assignments under "value" and the key fields under "properties".
 */
using System.Collections.Generic;

namespace WVD_SessionHostLauncher.Models
{
    public class AuthRolesByScopeProperties
    {
        public string roleDefinitionId { get; set; }
        /// <summary>
        /// Compared with the signed-in user's ID to decide whether an application group is shown.
        /// </summary>
        public string principalId { get; set; }
        public string scope { get; set; }
    }

    public class AuthRolesByScope
    {
        public string id { get; set; }
        public AuthRolesByScopeProperties properties { get; set; }
        public string type { get; set; }
        public string name { get; set; }
    }    

    public class AuthRolesByScopeResult
    {
        public IList<AuthRolesByScope> value { get; set; }
    }
    
}
