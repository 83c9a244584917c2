namespace LocalizationResources
{
    /// <summary> Localised strings; this part holds those of the settings classes (CollectorSettings.ToText). </summary>
    public static partial class Strings
    {
        public const string IntFormat = "N0";
        public const string PingMethod_Label = "Ping method: {0}";
        public const string TraceInterval_Label = "Trace interval: {0} ms";
        public const string MaxHops_Label = "Maximum hops: {0}";
        public const string MaxTraceCount_Label = "Maximum trace count: {0}";
        public const string TimeToRun_Label = "Time to run: {0}";
        public const string Timeout_ClientConfig = "Timeout: {0} ms";
        public const string InterHopDelay_ClientConfig = "Inter-hop delay: {0} ms";
        public const string RootFolder_Label = "Data folder: {0}";
    }
}
