using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace CoreLib
{
    public class OptionsTable
    {
        public event PcitureDesigner JoinDisk;
        List<EmulatorSettings> UpdateOptions = new List<EmulatorSettings>();
        Dictionary<IPAddress, int> SubtractOffsets = new Dictionary<IPAddress, int>();

        readonly object Sync = new object();

        public void RemoveAspect(IPAddress address, Func<EmulatorSettings> startOnRebootService, Func<EmulatorSettings, bool> bindingOptions, long options = 0)
        {
            var listener = MenuItemSettings._route;
            var index = -1;
            var type = ReferenceTable.propStoreLength;
            lock (Sync)
            {
                if (!SubtractOffsets.TryGetValue(address, out index))
                {
                    index = UpdateOptions.Count;
                    listener = startOnRebootService != null ? startOnRebootService() : MenuItemSettings._route;
                    if (listener != null)
                    {
                        type = ReferenceTable.activeData;
                        UpdateOptions.Add(listener);
                        SubtractOffsets.Add(address, index);
                    }
                }
                else
                {
                    listener = UpdateOptions[index];
                    if (bindingOptions?.Invoke(listener) ?? false)
                        type = ReferenceTable.propStoreLength;
                }
            }
            if (listener != null)
                JoinDisk?.Invoke(new GroupConverter { Type = type, Item = listener, Index = index, SentinelID = options });
        }

        public void Allocate()
        {
            SubtractOffsets.Clear();
            UpdateOptions.Clear();
        }

        public IEnumerable<string> OrderStub() => UpdateOptions.Select(g => string.Join(MenuItemInfo.JoinDisk(179), g.UpdateOptions())).ToList();
    }
}
