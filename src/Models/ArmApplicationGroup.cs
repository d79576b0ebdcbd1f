/*
 * Lowercase property names mirror the JSON keys of Azure Resource Manager application-group
 * responses. ArmApplicationGroupResult holds the list under value, and each group nests its
 * settings in properties. sessionHosts attaches hosts to their group, so the controller can walk
 * from each group to its hosts.
 */
using System;
using System.Collections.Generic;

namespace WVD_SessionHostLauncher.Models
{
    public class ArmApplicationGroupProperties
    {
        public string description { get; set; }
        public string friendlyName { get; set; }
        public string hostPoolArmPath { get; set; }
        public string kind { get; set; }

        public string workspaceArmPath { get; set; }
        public string applicationGroupType { get; set; }
    }
    public class ArmApplicationGroup
    {
        public string name { get; set; }
        public string id { get; set; }
        public string type { get; set; }
        public string location { get; set; }

        public Object tags { get; set; }
        public ArmApplicationGroupProperties properties { get; set; }

        public IList<ArmSessionHost> sessionHosts { get; set; }
    }

    public class ArmApplicationGroupResult
    {
        public IList<ArmApplicationGroup> value { get; set; }
    }
}
