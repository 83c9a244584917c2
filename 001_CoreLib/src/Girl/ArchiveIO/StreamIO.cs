namespace Girl.ArchiveIO
{
    /// <summary>Text pieces of the exception report's display message.</summary>
    public static class StreamIO
    {
        public const string NewLine = "\n";
        public const string COLON = ":";
        public const string WHITESPACE = " ";
    }
}
