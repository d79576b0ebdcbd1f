/*
 * Models for session host entries in Azure Resource Manager form, with lowercase names matching
 * the JSON keys. ArmSessionHostResult carries a list in value, and each ArmSessionHost pairs its
 * host record with a virtualMachine object.
 */
using System;
using System.Collections.Generic;

namespace WVD_SessionHostLauncher.Models
{
    public class ArmSessionHostProperties
    {
        public DateTime lastHeartBeat { get; set; }
        public int sessions { get; set; }
        public string agentVersion { get; set; }
        public bool allowNewSession { get; set; }
        public object assignedUser { get; set; }
        public string status { get; set; }
        public DateTime statusTimestamp { get; set; }
        public string osVersion { get; set; }
        public string sxSStackVersion { get; set; }
        public string updateState { get; set; }
        public DateTime lastUpdateTime { get; set; }
        public string updateErrorMessage { get; set; }
        public string sessionHostHealthCheckResult { get; set; }
        /// <summary>
        /// StartSessionHostVM compares this value with the posted id before it allows a start.
        /// </summary>
        public string resourceId { get; set; }
        public string virtualMachineId { get; set; }
    }

    public class ArmSessionHost
    {
        public string name { get; set; }
        public string id { get; set; }
        public string type { get; set; }
        public ArmSessionHostProperties properties { get; set; }
        public ArmVirtualMachine virtualMachine { get; set; }
    }    

    public class ArmSessionHostResult
    {
        public IList<ArmSessionHost> value { get; set; }
        /// <summary>
        /// Declared as object, so a paging link is kept as whatever value the deserializer
        /// produced.
        /// </summary>
        public Object nextLink { get; set; }
    }
}
