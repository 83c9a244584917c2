using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using Remoting;
using Seldevel.Model;

namespace CoreLib
{
    /// <summary>A summary as the summary list shows it.</summary>
    [ConstructClass(ConstructType.All)]
    public class SummaryDetails : ISummaryDetails
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsAllTargets { get; set; }
        public string UniqueID { get; set; }
        public string Name { get; set; }
        public int DbID { get; set; }
        public string ConfigurationID { get; set; }
        public List<ISummaryItem> Hosts { get; set; }

        public bool Deletable => !IsAllTargets;

        /// <summary>The number of an automatically named summary ("Summary 3" → 3); 0 for any other name.</summary>
        public int CollectorNumber
        {
            get
            {
                var match = Regex.Match(Name ?? string.Empty, "^" + Regex.Escape(MenuItemInfo.JoinDisk(68261)).Replace(@"\{0}", "([0-9]+)") + "$");
                return match.Success && int.TryParse(match.Groups[1].Value, out int number) ? number : 0;
            }
        }

        public static SummaryDetails FromSummary(ISummary summary)
        {
            return new SummaryDetails
            {
                IsAllTargets = summary.IsAllTargets,
                UniqueID = summary.UniqueID,
                Name = summary.Name,
                DbID = summary.DbID,
                ConfigurationID = summary.ConfigurationID,
                Hosts = summary.Hosts,
            };
        }
    }
}
