/*
 * Turns local records (hosts, exception bundles, routes, sample sets and comments) into
 * message-data objects through extension methods that share the name JoinDisk, so the overload is
 * chosen by the receiver's type. Each method builds a new object from its argument alone, with no
 * shared state and no required call order. Dates pass through
 * PluginListConfigToken.SelectDockingPane before they are stored, and sample-set latencies are
 * packed into a raw byte array.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

using MagHubShared.Messaging.Messages.SentinelMessages;
using Seldevel.Controller;
using Seldevel.ExceptionManagement;
using Newtonsoft.Json.Serialization;
using Utils;

namespace CoreLib
{
    /// <summary>
    ///   <para>Converts local records to hub message data.</para>
    /// </summary>
    public static class RegistryProvider
    {
        /// <summary>
        ///   <para>Converts a host record to MagHubShared.Messaging.Messages.SentinelMessages.HostMessageData.</para>
        /// </summary>
        public static HostMessageData JoinDisk(this WindowList toConvert)
        {
            // ObjectID comes from UpdateNumber rather than HostID, so the message carries both
            // values separately.
            return new HostMessageData
            {
                ObjectID = toConvert.UpdateNumber,
                HostID = toConvert.HostID,
                IPAddress = toConvert.IPAddress.ToString(),
                Hostname = toConvert.HostName,
                Alias = toConvert.AliasName
            };
        }

        /// <summary>
        ///   <para>Converts Seldevel.ExceptionManagement.ExceptionBundle to MagHubShared.Messaging.Messages.SentinelMessages.ExceptionBundleMessageData.</para>
        /// </summary>
        public static ExceptionBundleMessageData JoinDisk(this ExceptionBundle toConvert)
        {
            return new ExceptionBundleMessageData
            {
                ObjectID = toConvert.CloudID,
                ExceptionBundleJson = toConvert.ToJson(Formatting.None)
            };
        }

        /// <summary>
        ///   <para>Converts a route record to MagHubShared.Messaging.Messages.SentinelMessages.RouteMessageData.</para>
        /// </summary>
        public static RouteMessageData JoinDisk(this WindowTable toConvert)
        {
            return new RouteMessageData
            {
                ObjectID = toConvert.RouteID,
                HostIDs = toConvert.Hosts.GetHostIDs()
            };
        }

        /// <summary>
        ///   <para>Converts a sample set to MagHubShared.Messaging.Messages.SentinelMessages.SampleSetMessageData.</para>
        /// </summary>
        public static SampleSetMessageData JoinDisk(this QueueSet toConvert)
        {
            // Latencies are sent in the order that Values enumerates them, with no host keys
            // alongside.
            var latenciesAsFloats = toConvert.HostLatencies.Values.ToArray();
            // The array is sized at four bytes per element, so 3 latencies give a 12-byte array
            // and an empty set gives a zero-length one.
            var latenciesAsBytes = new byte[latenciesAsFloats.Length * 4];

            // BlockCopy copies the raw memory in the machine's byte order, so the reader must
            // decode the bytes with the same layout.
            Buffer.BlockCopy(latenciesAsFloats, 0, latenciesAsBytes, 0, latenciesAsBytes.Length);

            return new SampleSetMessageData
            {
                ObjectID = toConvert.DbID,
                SampleSetDateTime = PluginListConfigToken.SelectDockingPane(toConvert.TraceDatime),
                IsStartTrace = toConvert.IsStartTrace,
                Latencies = latenciesAsBytes,
                RouteID = toConvert.Trace.RouteID,
                TraceInterval = (uint)Math.Ceiling(toConvert.TraceInterval.TotalMilliseconds)
            };
        }
        
        /// <summary>
        ///   <para>Converts a comment to MagHubShared.Messaging.Messages.SentinelMessages.CommentMessageData.</para>
        /// </summary>
        public static CommentMessageData JoinDisk(this SelectionHelper toConvert)
        {
            // CommentID holds the comment's own ID, while ObjectID takes UpdateNumber, the same as
            // for host records.
            return new CommentMessageData
            {
                CommentID = toConvert.CommentID,
                CommentValue = toConvert.Contents,
                DateTime = PluginListConfigToken.SelectDockingPane(toConvert.Date),
                ObjectID = toConvert.UpdateNumber
            };
        }
    }
}
