namespace CoreLib
{
    /// <summary>
    /// The user-visible texts of the shared helpers (millisecond formatting, time ranges, sorted-list search).
    /// </summary>
    internal static class Messages
    {
        /// <summary> A latency that is not a time (a lost or failed sample). </summary>
        internal const string MILLISECOND_FORMAT_INVALID = "*";

        /// <summary> No latency to show. </summary>
        internal const string MILLISECOND_FORMAT_NONE = "-";

        /// <summary> {0}: the latency rounded to whole milliseconds. </summary>
        internal const string MILLISECOND_FORMAT_SIMPLE = "{0} ms";

        /// <summary> {0}: start, {1}: end. </summary>
        internal const string ACTION_RESOLVER_TOSTRING = "{0} - {1}";

        /// <summary> {0}: date, {1}: time. </summary>
        internal const string ACTION_RESOLVER_TOLONGLOCALSTRING = "{0} {1}";

        /// <summary> {0}: date, {1}: start time, {2}: end time. </summary>
        internal const string ACTION_RESOLVER_TOLONGLOCALSTRING_WITH_END_TIME = "{0} {1} - {2}";

        /// <summary> {0}: start date, {1}: start time, {2}: end date, {3}: end time. </summary>
        internal const string ACTION_RESOLVER_TOLONGLOCALSTRING_WITH_END_DATE_TIME = "{0} {1} - {2} {3}";

        internal const string CONDITION_LIST_LIST_NULL = "list";

        internal const string CONDITION_LIST_COMPARER_NULL = "comparer";
    }
}
