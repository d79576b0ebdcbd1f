namespace WVD_SessionHostLauncher.Models
{
    /// <summary>
    /// Holds the settings one level down, nested under a member named properties.
    /// </summary>
    public class PatchArmSessionHost
    {
        public PatchArmSessionHostProperties properties { get; set; }
    }

    public class PatchArmSessionHostProperties
    {
        /// <summary>
        /// A bool defaults to false unless set, while assignedUser starts as null.
        /// </summary>
        public bool allowNewSession { get; set; }
        public string assignedUser { get; set; }
    }
}
