/*
 * Adds the alert's host to, or removes it from, a server summary found by SummaryID, depending on
 * AddToSummary. PerformAction sets a description and then makes the change. Configuration problems
 * raised as ModifySummaryException replace that description, while any other error goes to
 * TriggerContextException. The test path makes the same change but lets every exception propagate.
 */
using System;

using Seldevel;
using Seldevel.Settings;
using Seldevel.Model;
using Seldevel.Common;

using Newtonsoft.Json.Linq;

namespace Seldevel.Alerts.Actions
{
    /// <summary>
    /// Marks a configuration problem whose message becomes the action's result description instead
    /// of being reported as an error.
    /// </summary>
    public class ModifySummaryException : Exception 
    {
        public ModifySummaryException() : base()
        {
        }
        public ModifySummaryException(string message) : base(message)
        {
        }
        public ModifySummaryException(string message, Exception innerException) :
            base(message, innerException)
        {
        }
    }

    public class ModifySummary : AlertAction
    {
        public ModifySummary() { }

        public override string TypeID
        {
            get { return "ModifySummary"; }
        }

        public override string TypeName
        {
            get { return "Modify Summary"; }
        }

        [SettingAttribute("true", ProductOS.NotSpecified)]
        public bool AddToSummary { get; set; }
        [SettingAttribute]
        public string SummaryID { get; set; }

        public override void PerformAction(CoreLib.DatabaseFactory state, bool didChange, ITraceEventArgs traceEventArgs)
        {
            // Set before the change so that it stands when the change succeeds. With AddToSummary
            // false and ID S1, it reads "Remove : Summary: S1".
            LastPerformResultDescription = $"{(!AddToSummary ? "Remove" : "Add")} : Summary: {SummaryID}";
            try
            {
                DoAddOrRemove(Collector.CollectorID, Host.HostID);
            }
            catch (ModifySummaryException textException)
            {
                LastPerformResultDescription = textException.Message;
            }
            catch (Exception err)
            {
                this.TriggerContextException(err);
            }
        }

        private void DoAddOrRemove(string collectorID, int hostID)
        {
            // Checks run in order, first an empty ID and then an ID the server cannot find. Either
            // one stops before any host is changed.
            if(string.IsNullOrEmpty(SummaryID))
            {
                throw new ModifySummaryException("Summary must be selected.");
            }

            var summary = this.PingServer.FindSummaryByUniqueID(SummaryID);
            if(summary == null)
                throw new ModifySummaryException($"Service Point {SummaryID} cannot be found on the Server.");

            if(AddToSummary)
            {
                summary.AddHost(collectorID, hostID);
            }
            else
            {
                summary.RemoveHost(collectorID, hostID);
            }
        }

        public override string PerformTestAlert()
        {
            // Really adds or removes the host; exceptions are not caught, and a successful test
            // returns null.
            DoAddOrRemove(Collector.CollectorID, Host.HostID);

            return null;
        }

        protected override void PerformStart() { }

        protected override void PerformStop() { }
    }
}
