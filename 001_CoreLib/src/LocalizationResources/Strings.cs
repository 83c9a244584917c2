namespace LocalizationResources
{
    /// <summary>The texts of the user interface.</summary>
    public static class Strings
    {
        public static string EditionNameFree => "Free";
        public static string EditionNameStandard => "Standard";
        public static string EditionNamePro => "Professional";
        public static string ScreenShotFooterText => "Seldevel {0}, {1} edition";
        public static string ScreenShotHeaderTargetLabel => "Target:";
        public static string ScreenShotHeaderIPLabel => "IP:";
        public static string ScreenShotHeaderSamplesTimed => "Samples from";
        public static string TimeGraphHopLabel => "hop";
        public static string TimeGraphLatencyAxisLabel => "Latency (ms)";
        public static string TimeGraphLatencyAxisLabelShort => "ms";
        public static string TimeGraphPacketLossLabel => "Packet loss %";
        public static string TimeGraphPacketLossLabelShort => "PL%";
        public static string TraceGraphRoundTrip => "Round trip (ms)";

        public static string PingMethod_Label => "Ping method: {0}";
        public static string IntFormat => "N0";
        public static string TraceInterval_Label => "Trace interval: {0} ms";
        public static string MaxHops_Label => "Maximum hops: {0}";
        public static string MaxTraceCount_Label => "Maximum traces: {0}";
        public static string TimeToRun_Label => "Time to run: {0}";
        public static string Timeout_ClientConfig => "Timeout: {0} ms";
        public static string InterHopDelay_ClientConfig => "Delay between hops: {0} ms";
        public static string RootFolder_Label => "Data folder: {0}";
        public static string RequiresImportToStart => "This session must be imported before it can start.";
    }
}
