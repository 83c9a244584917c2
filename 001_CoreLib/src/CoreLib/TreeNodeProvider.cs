/*
 * Records the outcome for one target address: the replying address, the latency and a status
 * message, all fixed at construction. JoinDisk compares the reply address with
 * ConnectionDesigner.source, and ToString picks one of two messages based on that test.
 */
using System.Net.NetworkInformation;
using System;
using System.Net;

namespace CoreLib
{
    public class TreeNodeProvider
    {
        private System.Net.IPAddress replyAddress;

        public System.Net.IPAddress ReplyAddress
        {
            get { return replyAddress; }
            private set { replyAddress = value; }
        }

        private System.Net.IPAddress targetAddress;

        public System.Net.IPAddress TargetAddress
        {
            get { return targetAddress; }
            private set { targetAddress = value; }
        }

        private System.TimeSpan latency;

        public System.TimeSpan Latency
        {
            get { return latency; }
            private set { latency = value; }
        }

        private string statusMessage;

        public string StatusMessage
        {
            get { return statusMessage; }
            private set { statusMessage = value; }
        }

        public TreeNodeProvider(System.Net.IPAddress targetAddress, System.Net.IPAddress replyAddress, System.TimeSpan latency, string statusMessage)
        {
            TargetAddress = targetAddress;
            ReplyAddress = replyAddress;
            Latency = latency;
            StatusMessage = statusMessage;
        }

        /// <summary>
        /// Leaves ReplyAddress null and Latency at TimeSpan.Zero, so only the target and the
        /// message are known.
        /// </summary>
        public TreeNodeProvider(System.Net.IPAddress targetAddress, string statusMessage)
        {
            TargetAddress = targetAddress;
            StatusMessage = statusMessage;
        }

        public bool JoinDisk
        {
            // IPAddress does not overload ==, so this is a reference comparison. It is true only
            // for the very object held in ConnectionDesigner.source, or when both are null.
            get { return ReplyAddress == ConnectionDesigner.source; }
        }

        public override string ToString()
        {
            // The first message carries only the target. The other adds the reply address, latency
            // in milliseconds and status.
            if (JoinDisk)
            {
                return string.Format(CoreLib.MenuItemInfo.JoinDisk(37660), TargetAddress);
            }
            return string.Format(CoreLib.MenuItemInfo.JoinDisk(37703), TargetAddress, ReplyAddress, Latency.TotalMilliseconds, StatusMessage);
        }
    }
}
