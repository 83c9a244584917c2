/*
 * Property-change-notifying details of a summary: all-targets flag, unique ID, name, database ID,
 * configuration ID and host list, ordered 1 to 6, plus a read-only untagged Deletable flag.
 */
using Remoting;
using System.Collections.Generic;
using System.ComponentModel;

namespace Seldevel.Model
{
    [Contract(1)]
    public interface ISummaryDetails : INotifyPropertyChanged
    {
        [Member(order: 1)]
        bool IsAllTargets { get; set; }

        [Member(order: 2)]
        string UniqueID { get; set; }

        [Member(order: 3)]
        string Name { get; set; }

        [Member(order: 4)]
        int DbID { get; set; }

        [Member(order: 5)]
        string ConfigurationID { get; set; }

        [Member(order: 6)]
        List<ISummaryItem> Hosts { get; set; }

        bool Deletable { get; }
    }
}
