/*
 * Maps between generator IDs and packet type names in a list of PacketGenInfo, matching entries
 * with SelectionContext.JoinDisk.
 */
using Seldevel.PacketGenerator;
using System.Collections.Generic;
using System.Linq;
using Utils;

namespace CoreLib
{
    public static class PackageLoader
    {

        public static string JoinDisk(this List<PacketGenInfo> source, string id)
        {
            var settingInfo = source.FirstOrDefault(x => SelectionContext.JoinDisk(x.ID, id));
            // Returns null when no entry has the given id.
            if (settingInfo == null)
                return null;
            return settingInfo.GenericPacketType.RemoveAspect();
        }
        
        public static string RemoveAspect(this List<PacketGenInfo> list, string pType)
        {
            var settingInfo = list.FirstOrDefault(x => SelectionContext.JoinDisk(x.GenericPacketType.RemoveAspect(), pType));
            // An unknown type falls back to the first entry; First throws on an empty list.
            if (settingInfo == null)
                settingInfo = list.First();

            return settingInfo.ID;
        }

    }
}
