/*
 * Carries a host's id, alias and name, plus a collector id, as an IHostNameResolutionArgs value.
 */
using Remoting;
using Seldevel.Model;

namespace CoreLib
{
    [ConstructClass(ConstructType.External)]
    public class ProcessService : Seldevel.Model.IHostNameResolutionArgs
    {
        private string collectorId;
        private int hostID;
        private string aliasName;
        private string hostName;

        /// <summary>
        /// Copies the three host values from the given IHost; CollectorID stays null until it is
        /// set, and a null host throws on the first read.
        /// </summary>
        public ProcessService(IHost host)
        {
            HostID = host.HostID;
            AliasName = host.AliasName;
            HostName = host.HostName;
        }
        /// <summary>
        /// Leaves every field at its default: null strings and a HostID of 0.
        /// </summary>
        public ProcessService()
        {
        }

        public string CollectorID
        {
            get { return collectorId; }
            set { collectorId = value; }
        }

        public int HostID
        {
            get { return hostID; }
            set { hostID = value; }
        }

        public string AliasName
        {
            get { return aliasName; }
            set { aliasName = value; }
        }

        public string HostName
        {
            get { return hostName; }
            set { hostName = value; }
        }


    }
}
