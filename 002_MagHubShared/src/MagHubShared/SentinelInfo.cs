namespace MagHubShared
{
    /// <summary> A sentinel (remote agent) as the hub keeps it. </summary>
    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    public class SentinelInfo
    {
        /// <summary> The hub's numeric ID of the sentinel (messages address it by this). </summary>
        public long ID { get; set; }
        public string UniqueID { get; set; }
        public string Name { get; set; }
        public bool IsOnline { get; set; }
        /// <summary> The key a sentinel client proves itself with. </summary>
        public string SecurityKey { get; set; }
    }
}
