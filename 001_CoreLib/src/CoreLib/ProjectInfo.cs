/*
 * Reads workspace XML into a tree of targets, summaries, time graphs and target references, mapped
 * by XmlSerializer attributes. ProjectInfo.JoinDisk strips and wraps the raw text and parses it
 * once into an XDocument. It deserializes that document into the model, then walks the same
 * XDocument a second time to decide which targets and summaries are visible. Visibility is
 * recomputed from IDs found deeper in the document, and a document without the required element is
 * rejected with ComponentStack.
 */
namespace CoreLib
{
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Xml.Linq;
    using System.Xml.Serialization;
    using Seldevel.Persistence;

    /// <summary>
    /// The serializer requires the root element to be named Workspace; any other root makes
    /// Deserialize throw InvalidOperationException, so the template used in JoinDisk must produce
    /// it.
    /// </summary>
    [XmlRoot("Workspace")]
    public class ProjectInfo
    {
        private List<BitmapService> targets;

        private List<TextFileInfo> summaries;

        public ProjectInfo()
        {
        }

        public static ProjectInfo JoinDisk(string xml)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ProjectInfo));
            // Every occurrence of the MenuItemInfo.JoinDisk(4457) string is removed before
            // parsing.
            string content = xml.Replace(MenuItemInfo.JoinDisk(4457), "");
            // The cleaned text fills argument 0 of the MenuItemInfo.JoinDisk(4534) format, and the
            // result must be well-formed XML or XDocument.Parse throws.
            XDocument document = XDocument.Parse(string.Format(MenuItemInfo.JoinDisk(4534), content));

            // The serializer reads from the parsed XDocument rather than the string;
            // StreamLayout.JoinDisk turns its untyped result into a ProjectInfo.
            ProjectInfo project = StreamLayout.JoinDisk(serializer.Deserialize(document.CreateReader()));
            // Targets with a null or empty TargetName are dropped before visibility is assigned,
            // so they never reach the result.
            project.Targets.RemoveAll(target => string.IsNullOrEmpty(target.TargetName));

            // The root must carry the name from 4587 and contain a child named by 4606, otherwise
            // the import stops with ComponentStack; XDocument.Element matches only the root
            // itself.
            if ((document.Element(PcitureAttribute.JoinDisk(MenuItemInfo.JoinDisk(4587)))?.Element(PcitureAttribute.JoinDisk(MenuItemInfo.JoinDisk(4606)))) == null)
            {
                throw new ComponentStack();
            }

            // Under that child, the path descends through 4623 and then two nested levels both
            // named 4632; only the inner level is inspected. It keeps elements whose 76217
            // attribute passes SelectionContext.JoinDisk against the 42845 string, then takes
            // their non-empty 76232 values. If nothing matches, the array is empty and everything
            // ends up hidden.
            string[] visibleIDs = document.Element(PcitureAttribute.JoinDisk(MenuItemInfo.JoinDisk(4587)))?.Element(PcitureAttribute.JoinDisk(MenuItemInfo.JoinDisk(4606)))?.Elements(PcitureAttribute.JoinDisk(MenuItemInfo.JoinDisk(4623))).Elements(PcitureAttribute.JoinDisk(MenuItemInfo.JoinDisk(4632))).Elements(PcitureAttribute.JoinDisk(MenuItemInfo.JoinDisk(4632))).Where(element => SelectionContext.JoinDisk(element.Attribute(PcitureAttribute.JoinDisk(MenuItemInfo.JoinDisk(76217)))?.Value, MenuItemInfo.JoinDisk(42845))).Select(element => element.Attribute(PcitureAttribute.JoinDisk(MenuItemInfo.JoinDisk(76232)))?.Value).Where(id => !string.IsNullOrEmpty(id)).ToArray() ?? Activity.propStoreLength;

            // IsVisible is overwritten for every remaining target using exact, case-sensitive
            // matching; a null UniqueID never matches because nulls were filtered out.
            foreach (BitmapService target in project.Targets)
            {
                target.IsVisible = visibleIDs.Contains(target.UniqueID);
            }

            // Summaries get the same treatment, but none are removed, so a summary without an ID
            // is kept and hidden.
            foreach (TextFileInfo summary in project.Summaries)
            {
                summary.IsVisible = visibleIDs.Contains(summary.UniqueID);
            }

            return project;
        }

        /// <summary>
        /// Each Target child inside a Targets element becomes a BitmapService; the order of the two
        /// attributes does not matter.
        /// </summary>
        [XmlArrayItem("Target")]
        [XmlArray("Targets")]
        public List<BitmapService> Targets
        {
            get
            {
                return targets;
            }

            set
            {
                targets = value;
            }
        }

        [XmlArrayItem("Summary")]
        [XmlArray("Summaries")]
        public List<TextFileInfo> Summaries
        {
            get
            {
                return summaries;
            }

            set
            {
                summaries = value;
            }
        }
    }

    /// <summary>
    /// One summary entry: scalar values come from XML attributes, while its time graphs and target
    /// references are nested lists.
    /// </summary>
    public class TextFileInfo
    {
        private int timeGraphTime;

        private string summaryCaption;

        private int allTargets;

        private string uniqueID;

        private bool isVisible;

        private List<ConfigStack> timeGraphs;

        private List<FunctionDictionary> targets;

        public TextFileInfo()
        {
        }

        /// <summary>
        /// Integer attributes must hold numeric text; a non-numeric value makes the whole
        /// Deserialize call fail.
        /// </summary>
        [XmlAttribute("TimeGraphTime")]
        public int TimeGraphTime
        {
            get
            {
                return timeGraphTime;
            }

            set
            {
                timeGraphTime = value;
            }
        }

        [XmlAttribute("SummaryCaption")]
        public string SummaryCaption
        {
            get
            {
                return summaryCaption;
            }

            set
            {
                summaryCaption = value;
            }
        }

        [XmlAttribute("AllTargets")]
        public int AllTargets
        {
            get
            {
                return allTargets;
            }

            set
            {
                allTargets = value;
            }
        }

        [XmlAttribute("UniqueID")]
        public string UniqueID
        {
            get
            {
                return uniqueID;
            }

            set
            {
                uniqueID = value;
            }
        }

        /// <summary>
        /// Has no Xml attribute, so the serializer maps it to a child element of the same name, but
        /// JoinDisk replaces whatever was read.
        /// </summary>
        public bool IsVisible
        {
            get
            {
                return isVisible;
            }

            set
            {
                isVisible = value;
            }
        }

        [XmlArray("TimeGraphs")]
        [XmlArrayItem("TimeGraph")]
        public List<ConfigStack> TimeGraphs
        {
            get
            {
                return timeGraphs;
            }

            set
            {
                timeGraphs = value;
            }
        }

        /// <summary>
        /// These are FunctionDictionary references, not full BitmapService definitions, even though
        /// the element names match the root's Targets.
        /// </summary>
        [XmlArrayItem("Target")]
        [XmlArray("Targets")]
        public List<FunctionDictionary> Targets
        {
            get
            {
                return targets;
            }

            set
            {
                targets = value;
            }
        }
    }

    /// <summary>
    /// Time-graph entry used by both summaries and targets; Visible is an integer attribute that
    /// JoinDisk does not change.
    /// </summary>
    public class ConfigStack
    {
        private string hostID;

        private string ipAddress;

        private int visible;

        public ConfigStack()
        {
        }

        [XmlAttribute("HostID")]
        public string HostID
        {
            get
            {
                return hostID;
            }

            set
            {
                hostID = value;
            }
        }

        [XmlAttribute("IPAddress")]
        public string IPAddress
        {
            get
            {
                return ipAddress;
            }

            set
            {
                ipAddress = value;
            }
        }

        [XmlAttribute("Visible")]
        public int Visible
        {
            get
            {
                return visible;
            }

            set
            {
                visible = value;
            }
        }
    }

    public class FunctionDictionary
    {
        private string targetID;

        private string hostID;

        private string ip;

        public FunctionDictionary()
        {
        }

        [XmlAttribute("TargetID")]
        public string TargetID
        {
            get
            {
                return targetID;
            }

            set
            {
                targetID = value;
            }
        }

        [XmlAttribute("HostID")]
        public string HostID
        {
            get
            {
                return hostID;
            }

            set
            {
                hostID = value;
            }
        }

        [XmlAttribute("IP")]
        public string IP
        {
            get
            {
                return ip;
            }

            set
            {
                ip = value;
            }
        }
    }

    /// <summary>
    /// Full target definition from the root Targets list; ProjectInfo.JoinDisk removes entries that
    /// lack TargetName.
    /// </summary>
    public class BitmapService
    {
        private string targetName;

        private string ip;

        private string dns;

        private int traceCount;

        private string focusPeriod;

        private int traceInterval;

        private string uniqueSaveName;

        private string config;

        private string uniqueID;

        private bool isVisible;

        private bool targetPaused;

        private string workspaceDataFile;

        private string targetSpecificAlerts;

        private List<ConfigStack> timeGraphs;

        public BitmapService()
        {
        }

        [XmlAttribute("TargetName")]
        public string TargetName
        {
            get
            {
                return targetName;
            }

            set
            {
                targetName = value;
            }
        }

        [XmlAttribute("IP")]
        public string IP
        {
            get
            {
                return ip;
            }

            set
            {
                ip = value;
            }
        }

        [XmlAttribute("DNS")]
        public string Dns
        {
            get
            {
                return dns;
            }

            set
            {
                dns = value;
            }
        }

        [XmlAttribute("TraceCount")]
        public int TraceCount
        {
            get
            {
                return traceCount;
            }

            set
            {
                traceCount = value;
            }
        }

        [XmlAttribute("FocusPeriod")]
        public string FocusPeriod
        {
            get
            {
                return focusPeriod;
            }

            set
            {
                focusPeriod = value;
            }
        }

        [XmlAttribute("TraceInterval")]
        public int TraceInterval
        {
            get
            {
                return traceInterval;
            }

            set
            {
                traceInterval = value;
            }
        }

        [XmlAttribute("UniqueSaveName")]
        public string UniqueSaveName
        {
            get
            {
                return uniqueSaveName;
            }

            set
            {
                uniqueSaveName = value;
            }
        }

        [XmlAttribute("Config")]
        public string Config
        {
            get
            {
                return config;
            }

            set
            {
                config = value;
            }
        }

        [XmlAttribute("UniqueID")]
        public string UniqueID
        {
            get
            {
                return uniqueID;
            }

            set
            {
                uniqueID = value;
            }
        }

        /// <summary>
        /// Like TextFileInfo.IsVisible, it is not an attribute and is recomputed for every kept
        /// target by ProjectInfo.JoinDisk.
        /// </summary>
        public bool IsVisible
        {
            get
            {
                return isVisible;
            }

            set
            {
                isVisible = value;
            }
        }

        /// <summary>
        /// Read as an xs:boolean attribute, so only true, false, 1 or 0 are accepted; any other
        /// text fails deserialization.
        /// </summary>
        [XmlAttribute("TargetPaused")]
        public bool TargetPaused
        {
            get
            {
                return targetPaused;
            }

            set
            {
                targetPaused = value;
            }
        }

        [XmlAttribute("WorkspaceDataFile")]
        public string WorkspaceDataFile
        {
            get
            {
                return workspaceDataFile;
            }

            set
            {
                workspaceDataFile = value;
            }
        }

        [XmlAttribute("TargetSpecificAlerts")]
        public string TargetSpecificAlerts
        {
            get
            {
                return targetSpecificAlerts;
            }

            set
            {
                targetSpecificAlerts = value;
            }
        }

        [XmlArrayItem("TimeGraph")]
        [XmlArray("TimeGraphs")]
        public List<ConfigStack> TimeGraphs
        {
            get
            {
                return timeGraphs;
            }

            set
            {
                timeGraphs = value;
            }
        }

        /// <summary>
        /// Returns the string form of what PackageTableConfigToken.SelectDockingPane gives for this
        /// target's UniqueID.
        /// </summary>
        public string JoinDisk()
        {
            return global::Utils.PackageTableConfigToken.SelectDockingPane(UniqueID).ToString();
        }
    }
}
