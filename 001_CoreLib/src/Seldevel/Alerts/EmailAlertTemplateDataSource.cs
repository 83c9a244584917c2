/*
 * Extends the template data source with the history section of alert emails, rendered as HTML or
 * plain text. The constructor reads the condition type and a quantity from the condition's JSON,
 * with 3600 as the default. Reading HistoryData builds a HistoryDataSet from the collector when it
 * is a FunctionFactory: the route hosts of the latest sample, past samples fetched under a lock on
 * the collector's entities, and one latency row per sample. For route-change conditions the
 * previous route is added as well. The text path and the HTML path format the same data into
 * tables whose column count follows the host count of the latest route.
 */
using CoreLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Utils;

namespace Seldevel.Alerts
{
    public class EmailAlertTemplateDataSource : AlertTemplateDataSource
    {
        public EmailAlertTemplateDataSource(AlertConditionConfig alertConditionConfig)
        {
            AlertConditionType = alertConditionConfig.ConditionType;
            // Default when the config has no entry under the looked-up key;
            // GetTraceDataFromCollector uses it either as a count of seconds back from now or
            // passes it unchanged to AllocateVector.
            int quantity = 3600; 
            // JObject's indexer returns null for a missing property, so a missing key keeps the
            // default; a value that is not an integer makes int.Parse throw FormatException, and a
            // null ConfigData throws as well.
            if (alertConditionConfig.ConfigData[MenuItemInfo.JoinDisk(71817)] != null)
            {
                quantity = int.Parse(alertConditionConfig.ConfigData[MenuItemInfo.JoinDisk(71817)].ToString());
            }
            AlertConditionQuantity = quantity;
        }

        public bool IsHtml { get; set; }

        public string AlertConditionType { get; }

        public int AlertConditionQuantity { get; }

        /// <summary>
        /// Built again on every read, which fetches collector data again each time; IsHtml picks
        /// the format.
        /// </summary>
        public string HistoryData
        {
            get
            {
                if (IsHtml)
                    return HtmlHistoryData();

                return TextHistoryData();
            }
        }

        /// <summary>
        /// Copies the four settable base properties from an existing source and sets HTML output;
        /// the condition config supplies the type and the quantity. The other base members are
        /// computed from Collector or the clock, so nothing else needs copying.
        /// </summary>
        public static EmailAlertTemplateDataSource Create(AlertTemplateDataSource defaultSource, AlertConditionConfig alertConditionConfig)
        {
            return new EmailAlertTemplateDataSource(alertConditionConfig)
            {

                AlertAction = defaultSource.AlertAction,
                Collector = defaultSource.Collector,
                Host = defaultSource.Host,
                AlertName = defaultSource.AlertName,
                IsHtml = true
            };
        }

        /// <summary>
        /// Order matters: table styles, then the header, then the current and previous route
        /// tables, then the trace table, all appended to one buffer.
        /// </summary>
        private string HtmlHistoryData()
        {
            var result = new StringBuilder();
            var dataSource = BuildDataSource();

            // HistoryDataSet is a struct passed by value, so PreviousRoute must be set on this
            // local copy before the Add calls. It is only set for route-change conditions;
            // otherwise AddHtmlRouteTable skips the previous-route table.
            var condition = AlertAction.Alert.Condition as Conditions.RouteChangedCondition;
            if (condition != null)
            {
                dataSource.PreviousRoute = condition.PreviousRoute;
            }

            AddHtmlTableStyles(ref result);
            AddHtmlHeader(ref result);
            AddHtmlRouteTable(ref result, dataSource);
            AddHtmlTraceData(ref result, dataSource);

            return result.ToString();
        }

        private string TextHistoryData()
        {
            var result = new StringBuilder();
            var dataSource = BuildDataSource();

            var condition = AlertAction.Alert.Condition as Conditions.RouteChangedCondition;

            result.AppendLine(MenuItemInfo.JoinDisk(71005));
            foreach (var host in dataSource.RouteHosts)
            {
                // Fixed widths keep the columns aligned: the hop number is padded to 4 characters
                // and the IP address to 16, then the host name follows; a longer value pushes the
                // rest of that line to the right.
                result.Append(host.Key.ToString().PadRight(4, ' ')); // hop number
                result.Append(host.Value.IPAddress.ToString().PadRight(16, ' '));
                result.AppendLine(host.Value.HostName);
            }
            if (condition != null)
            {
                result.AppendLine(MenuItemInfo.JoinDisk(71062));
                dataSource.PreviousRoute = condition.PreviousRoute;
                // The previous route uses the same three-column layout as the current route above.
                foreach (var host in dataSource.PreviousRoute.Hosts)
                {
                    result.Append(host.Key.ToString().PadRight(4, ' ')); // hop number
                    result.Append(host.Value.IPAddress.ToString().PadRight(16, ' '));
                    result.AppendLine(host.Value.HostName);
                }
            }
            // The header is built from the first row. Every row has one latency per host of the
            // latest route, so its column count fits all rows.
            if (dataSource.TracesForDisplay.Count > 0)
            {
                result.AppendLine();
                result.AppendLine(dataSource.TracesForDisplay.First().TracesTextHeader());
                foreach (var trace in dataSource.TracesForDisplay)
                {
                    result.AppendLine(trace.ToPrintString());
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Returns null when there is no collector, which BuildTracesForDisplay treats as no
        /// samples. For the condition type that matches the looked-up string, samples are requested
        /// for a time window: with quantity 3600, Start is now minus 3600 seconds and End is now,
        /// both in ticks. Any other type passes the quantity itself. ToArray is called inside the
        /// lock, so the array is built while collector.Entities is locked.
        /// </summary>
        private IEnumerable<QueueSet> GetTraceDataFromCollector(FunctionFactory collector)
        {
            if (collector == null)
                return null;
            lock (collector.Entities)
            {
                if (AlertConditionType.Equals(MenuItemInfo.JoinDisk(71091)))
                {
                    var now = DateTime.UtcNow;
                    var actionResolver = new ActionResolver
                    {
                        Start = now.AddSeconds(AlertConditionQuantity * -1).Ticks,
                        End = now.Ticks
                    };
                    return collector.AllocateVector(actionResolver, 500000).ToArray();
                }
                return collector.AllocateVector(AlertConditionQuantity).ToArray();
            }
        }

        /// <summary>
        /// Writes nothing when there are no rows, so an empty history adds no trace table.
        /// </summary>
        private static void AddHtmlTraceData(ref StringBuilder buffer, HistoryDataSet dataSource)
        {
            if (dataSource.TracesForDisplay == null || dataSource.TracesForDisplay.Count == 0)
                return;

            buffer.AppendLine(MenuItemInfo.JoinDisk(71140));
            buffer.AppendLine(dataSource.TracesForDisplay.First().TracesHtmlHeader());
            foreach (var trace in dataSource.TracesForDisplay)
            {
                buffer.AppendLine(trace.ToHtml());
            }
            buffer.AppendLine(MenuItemInfo.JoinDisk(71247));
        }

        /// <summary>
        /// RouteHosts is only non-null when LastSample exists, because both come from the same
        /// sample, so the loop over LastSample.Trace.Hosts is reached only when a sample exists.
        /// Each row gives the hop number, the address passed through
        /// OptionsSettingsConfigToken.UpdateFunction, and the preferred name.
        /// </summary>
        private static void AddHtmlRouteTable(ref StringBuilder buffer, HistoryDataSet dataSource)
        {
            if (dataSource.RouteHosts != null)
            {
                buffer.AppendLine(MenuItemInfo.JoinDisk(71264));
                buffer.AppendLine(MenuItemInfo.JoinDisk(71279));
                buffer.AppendLine(MenuItemInfo.JoinDisk(71288));
                buffer.AppendLine(MenuItemInfo.JoinDisk(71385));
                foreach (var host in dataSource.LastSample.Trace.Hosts)
                {
                    buffer.AppendLine(string.Format(MenuItemInfo.JoinDisk(71396), host.Key, OptionsSettingsConfigToken.UpdateFunction(host.Value.IPAddress), host.Value.PreferredName));
                }
            }
            buffer.AppendLine(MenuItemInfo.JoinDisk(71247));

            if (dataSource.PreviousRoute != null)
            {
                buffer.AppendLine(MenuItemInfo.JoinDisk(71264));
                buffer.AppendLine(MenuItemInfo.JoinDisk(71279));
                buffer.AppendLine(MenuItemInfo.JoinDisk(71288));
                buffer.AppendLine(MenuItemInfo.JoinDisk(71385));
                foreach (var host in dataSource.PreviousRoute.Hosts)
                {
                    buffer.AppendLine(string.Format(MenuItemInfo.JoinDisk(71396), host.Key, OptionsSettingsConfigToken.UpdateFunction(host.Value.IPAddress), host.Value.PreferredName));
                }
            }
            buffer.AppendLine(MenuItemInfo.JoinDisk(71247));
        }

        private static void AddHtmlHeader(ref StringBuilder buffer)
        {
            buffer.AppendLine(MenuItemInfo.JoinDisk(71487));
        }

        private static void AddHtmlTableStyles(ref StringBuilder buffer)
        {
            buffer.AppendLine(MenuItemInfo.JoinDisk(71530));
            buffer.AppendLine(MenuItemInfo.JoinDisk(71545));
            buffer.AppendLine(MenuItemInfo.JoinDisk(71642));
            buffer.AppendLine(MenuItemInfo.JoinDisk(71747));
            buffer.AppendLine(MenuItemInfo.JoinDisk(71800));
        }

        /// <summary>
        /// Produces one row per raw sample and one column per host of the latest route, so rows
        /// stay aligned with that route even when a sample's own route differed. A null rawTraces
        /// yields an empty list.
        /// </summary>
        private List<TraceForDisplay> BuildTracesForDisplay(Model.RouteHosts routeHosts, IEnumerable<QueueSet> rawTraces)
        {
            var results = new List<TraceForDisplay>();
            foreach (var entry in rawTraces ?? new QueueSet[0])
            {
                var row = new TraceForDisplay(entry.TraceDatime);
                foreach (var host in routeHosts)
                {
                    // Picks the sample's first hop for which the route host's Allocate returns
                    // true.
                    var data = entry.Trace.Hosts.FirstOrDefault(s => host.Value.Allocate(s.Value));
                    // No matching hop gives one placeholder string and a negative latency gives
                    // another. Otherwise the latency is rounded to a whole number in invariant
                    // culture, e.g. 12.6 becomes 13.
                    var latencyValue = data.Equals(default(KeyValuePair<ushort, WindowList>))
                        ? MenuItemInfo.JoinDisk(55915)
                        : entry.HostLatencies[data.Key] < 0 ? MenuItemInfo.JoinDisk(5220) : Math.Round(entry.HostLatencies[data.Key], 0).ToString(CultureInfo.InvariantCulture);
                    row.LatencyValues.Add(latencyValue);
                }
                results.Add(row);
            }
            return results;
        }

        /// <summary>
        /// Takes the last entry of DeployBitmap as the latest sample by reversing the set and
        /// taking the first. If Collector is not a FunctionFactory, every field stays null except
        /// an empty row list.
        /// </summary>
        HistoryDataSet BuildDataSource()
        {
            var collector = Collector as FunctionFactory;

            var sample = collector?.Entities.SampleSets.DeployBitmap.Reverse<QueueSet>().FirstOrDefault();
            var hosts = sample?.Trace.Hosts;
            var traces = GetTraceDataFromCollector(collector);

            return new HistoryDataSet
            {
                Collector = collector,
                LastSample = sample,
                RouteHosts = hosts,
                TracesForDisplay = BuildTracesForDisplay(hosts, traces)
            };
        }

        /// <summary>
        /// One row of the trace table: the sample time and one latency string per route host, with
        /// text and HTML renderings and the matching headers.
        /// </summary>
        class TraceForDisplay
        {
            public TraceForDisplay(DateTime timeStamp)
            {
                TimeStamp = timeStamp;
                LatencyValues = new List<string>();
            }

            DateTime TimeStamp { get; }
            public List<string> LatencyValues { get; }

            public string ToPrintString()
            {
                var result = new StringBuilder();
                // The time is converted to local time and padded to 21 characters, and each
                // latency to 4, matching the widths that TracesTextHeader uses.
                result.Append(TimeStamp.ToLocalTime().ToString(CultureInfo.InvariantCulture).PadRight(21, ' ')); // time

                foreach (var latencyValue in LatencyValues)
                {
                    result.Append(latencyValue.PadRight(4, ' '));
                }

                return result.ToString();
            }

            public string ToHtml()
            {
                var result = new StringBuilder();
                result.AppendLine(MenuItemInfo.JoinDisk(71279));

                result.AppendLine(string.Format(MenuItemInfo.JoinDisk(113184), TimeStamp.ToLocalTime().ToString(CultureInfo.InvariantCulture))); // time

                foreach (var latencyValue in LatencyValues)
                {
                    result.AppendLine(string.Format(MenuItemInfo.JoinDisk(113184), latencyValue));
                }

                result.AppendLine(MenuItemInfo.JoinDisk(71385));
                return result.ToString();
            }

            /// <summary>
            /// Numbers the hop columns from 1 to this row's latency count, so a row with three
            /// values gives the headers 1, 2 and 3, each padded to 4 characters.
            /// </summary>
            public string TracesTextHeader()
            {
                var hopheader = new StringBuilder();
                hopheader.Append(MenuItemInfo.JoinDisk(113209).PadRight(21, ' ')); // time
                for (var i = 1; i <= LatencyValues.Count; i++)
                {
                    hopheader.Append(i.ToString().PadRight(4, ' '));
                }

                return hopheader.ToString();
            }

            /// <summary>
            /// Same numbering as TracesTextHeader, with one formatted header cell per hop.
            /// </summary>
            public string TracesHtmlHeader()
            {
                var header = new StringBuilder();
                header.AppendLine(MenuItemInfo.JoinDisk(71279));
                header.Append(MenuItemInfo.JoinDisk(113228));
                for (var i = 1; i <= LatencyValues.Count; i++)
                {
                    header.Append(string.Format(MenuItemInfo.JoinDisk(113265), i));
                }
                header.AppendLine(MenuItemInfo.JoinDisk(71385));
                return header.ToString();
            }
        }

        /// <summary>
        /// Value type, so a copy is passed to each Add method; fields must be set before a call,
        /// because changes made inside a callee are not seen by the caller.
        /// </summary>
        struct HistoryDataSet
        {
            public WindowTable PreviousRoute;
            public FunctionFactory Collector;
            public QueueSet LastSample;
            public Model.RouteHosts RouteHosts;
            public List<TraceForDisplay> TracesForDisplay;
        }
    }
}
