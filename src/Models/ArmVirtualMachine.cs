/*
 * Models for an Azure virtual machine and its instance view, with names matching ARM JSON keys. An
 * ArmVirtualMachine nests properties, which nest an instanceView holding disk and VM status lists.
 * Each status is a code, a level, display text and a time. ArmSessionHost reaches this type
 * through its virtualMachine property.
 */
using System;
using System.Collections.Generic;

namespace WVD_SessionHostLauncher.Models
{
    /// <summary>
    /// ArmVirtualMachine.tags is declared as object, not as this type, so deserializing that
    /// property does not fill these fields.
    /// </summary>
    public class ArmVirtualMachineTags
    {
        public string Company { get; set; }
        public string Product { get; set; }
        public bool MaintenanceMode { get; set; }
        public bool UserConnectionRequested { get; set; }
        /// <summary>
        /// DateTime and bool are value types, so a missing tag reads as DateTime.MinValue or false
        /// rather than null.
        /// </summary>
        public DateTime UserConnectionRequestDate { get; set; }
    }

    public class ArmVirtualMachineDisk
    {
        public string name { get; set; }
        public IList<ArmVirtualMachineStatus> statuses { get; set; }
    }

    public class ArmVirtualMachineStatus
    {
        public string code { get; set; }
        public string level { get; set; }
        public string displayStatus { get; set; }
        public DateTime time { get; set; }
    }

    public class ArmVirtualMachineInstanceView
    {
        public int platformUpdateDomain { get; set; }
        public int platformFaultDomain { get; set; }
        public IList<ArmVirtualMachineDisk> disks { get; set; }
        public string hyperVGeneration { get; set; }
        public IList<ArmVirtualMachineStatus> statuses { get; set; }
    }

    public class ArmVirtualMachineProperties
    {
        public string vmId { get; set; }
        public string licenseType { get; set; }
        public string provisioningState { get; set; }
        public ArmVirtualMachineInstanceView instanceView { get; set; }
    }

    public class ArmVirtualMachine
    {
        public string name { get; set; }
        public string id { get; set; }
        public string type { get; set; }
        public string location { get; set; }
        public Object tags { get; set; }
        public ArmVirtualMachineProperties properties { get; set; }
    }
}
