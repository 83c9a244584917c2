using Seldevel.Persistence;

namespace CoreLib
{
    public static class DeploymentLoader
    {
        /// <summary>
        /// True only when the state is Pause or Unknown and OriginalTarget yields a non-empty host
        /// name.
        /// </summary>
        public static bool JoinDisk(this ISessionSnapshot session)
        {
            RemoveAspect(session, out bool activeData);
            return activeData;
        }

        public static string RemoveAspect(this ISessionSnapshot session)
        {
            return RemoveAspect(session, out bool activeData);
        }

        /// <summary>
        /// Pause and Unknown parse OriginalTarget. Any other state returns the processing text with
        /// activeData false.
        /// </summary>
        public static string RemoveAspect(this ISessionSnapshot session, out bool activeData)
        {
            if (session.State == SessionState.Pause || session.State == SessionState.Unknown)
            {
                var connOpts = StubOptions.UpdateFunction(session.OriginalTarget);
                if (!string.IsNullOrEmpty(connOpts.Hostname))
                {
                    activeData = true;
                    return "Pause";
                } else
                {
                    activeData = false;
                    return "Unable to determine connection information";
                }
            } else
            {
                activeData = false;
                return "Processing, please wait...";
            }
        }
    }
}
